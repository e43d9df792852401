using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Localization.Helper
{
    /// <summary>
    /// XAML markup extension: {resources:Translate Text=Key} gives the resource text for Key.
    /// </summary>
    public class TranslateExtension : IMarkupExtension<string>
    {
        public string Text { get; set; }

        /// <summary>
        /// The phone's culture on iOS and Android (as App applies it), else the current UI culture.
        /// </summary>
        public CultureInfo Ci { get; }

        public TranslateExtension()
        {
            Ci = Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android
                ? DependencyService.Get<ILocalize>().GetCurrentCultureInfo()
                : CultureInfo.CurrentUICulture;
        }

        /// <summary>
        /// A key the resources do not hold is shown as it is.
        /// </summary>
        public string ProvideValue(IServiceProvider serviceProvider) =>
            Resources.Resources.ResourceManager.GetString(Text, Ci) ?? Text;

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }
}
