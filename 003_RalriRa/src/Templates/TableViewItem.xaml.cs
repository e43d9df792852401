/*
 * A Xamarin.Forms content view whose layout is loaded from XAML that is compiled ahead of time.
 */
namespace RalriRa.Templates {
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class TableViewItem : global::Xamarin.Forms.ContentView {
        
        public TableViewItem() {
            // Builds the XAML-declared children; code that uses them must run after this call.
            this.InitializeComponent();
        }
    }
}
