/*
 * Code-behind that builds the digital value template view from XAML.
 */
using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    public partial class DigitalValueControlItemView
    {
        public DigitalValueControlItemView()
        {
            // Creates the XAML-declared elements before the view is used.
            InitializeComponent();
        }
    }
}
