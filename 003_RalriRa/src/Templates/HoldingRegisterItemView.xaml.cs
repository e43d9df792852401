/*
 * Code-behind for a reusable ContentView, not a list cell, whose layout comes from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HoldingRegisterItemView : ContentView
    {
        public HoldingRegisterItemView()
        {
            // Loads the content defined in the markup.
            InitializeComponent();
        }
    }
}
