/*
 * Code-behind for a Xamarin.Forms content view; the constructor loads its layout from XAML
 * compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace RalriRa.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TemperatureItemView : ContentView
    {
        public TemperatureItemView()
        {
            InitializeComponent();
        }
    }
}
