/*
 * Code-behind that builds this template view from its paired XAML.
 */
using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    public partial class ControlItemView
    {
        public ControlItemView()
        {
            // Named XAML elements exist only after this call.
            InitializeComponent();
        }
    }
}
