using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InputRegisterItemView : ContentView
    {
        /// <summary>
        /// Read-only value; binding context supplies StringValue and TextColor.
        /// </summary>
        public InputRegisterItemView()
        {
            InitializeComponent();
        }
    }
}
