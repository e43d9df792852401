using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SliderControlItemtemView : ContentView
    {
        /// <summary>
        /// Binding context supplies MinValue, MaxValue and SliderValue.
        /// </summary>
        public SliderControlItemtemView()
        {
            InitializeComponent();
        }
    }
}
