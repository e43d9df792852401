using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MultistateItemView : ContentView
    {
        /// <summary>
        /// Binding context supplies EnumValues, SelectedItem and PickerTextColor.
        /// </summary>
        public MultistateItemView()
        {
            InitializeComponent();
        }
    }
}
