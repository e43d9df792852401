using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpDownStopControlItemView : ContentView
    {
        /// <summary>
        /// Binding context supplies the up, down and stop commands and their visibility.
        /// </summary>
        public UpDownStopControlItemView()
        {
            InitializeComponent();
        }
    }
}
