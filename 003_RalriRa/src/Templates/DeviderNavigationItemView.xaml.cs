/*
 * Code-behind that builds this divider template view from its XAML.
 */
using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    public partial class DeviderNavigationItemView
    {
        public DeviderNavigationItemView()
        {
            // Loads the XAML layout when the view is constructed.
            InitializeComponent();
        }
    }
}
