using System.Globalization;

namespace Localization.Helper
{
    /// <summary>
    /// The phone's culture, implemented per platform and handed out by DependencyService.
    /// </summary>
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();

        void SetLocale(CultureInfo ci);
    }
}
