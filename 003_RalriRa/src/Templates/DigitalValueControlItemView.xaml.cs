using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    [XamlFilePath("Templates\\DigitalValueControlItemView.xaml")]
    public partial class DigitalValueControlItemView
    {
        /// <summary>
        /// Needs a binding context with IsWritable, IsReadonly, BoolValue, StringValue and
        /// TextColor.
        /// </summary>
        public DigitalValueControlItemView()
        {
            InitializeComponent();
        }
    }
}
