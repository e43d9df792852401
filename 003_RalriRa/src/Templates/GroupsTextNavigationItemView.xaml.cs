/*
 * Code-behind for a second ViewCell row template whose layout also comes from compiled XAML.
 */
using RalriRa.Colors;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace RalriRa.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupsTextNavigationItemView : ViewCell
    {
        public GroupsTextNavigationItemView()
        {
            // Creates the views declared in the paired markup.
            InitializeComponent();
        }
    }
}
