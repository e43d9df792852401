using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    [XamlFilePath("Templates\\ControlItemView.xaml")]
    public partial class ControlItemView
    {
        /// <summary>
        /// Shows only the hand image declared in ControlItemView.xaml.
        /// </summary>
        public ControlItemView()
        {
            InitializeComponent();
        }
    }
}
