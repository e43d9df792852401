using System;
using System.Globalization;
using System.Threading;
using Localization.Helper;

namespace RalriRa.Droid.Localization
{
    public class Localize : ILocalize
    {
        public void SetLocale(CultureInfo ci)
        {
            // Sets both formatting and resource lookup, for the calling thread only.
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }

        public CultureInfo GetCurrentCultureInfo()
        {
            var androidLocale = Java.Util.Locale.Default;

            // Java reports tags with underscores, e.g. "de_CH" becomes "de-CH".
            var netLanguage = AndroidToDotnetLanguage(androidLocale.ToString().Replace("_", "-"));

            try
            {
                // A tag that .NET knows is used directly. Only a CultureNotFoundException leads to
                // the fallbacks.
                return new CultureInfo(netLanguage);
            }
            catch (System.Globalization.CultureNotFoundException)
            {
                // Android locale not valid .NET culture (eg. "en-ES" : English in Spain)
                // fallback to first characters, in this case "en"
                try
                {
                    var fallback = ToDotnetFallbackLanguage(new PlatformCulture(netLanguage));
                    return new CultureInfo(fallback);
                }
                catch (System.Globalization.CultureNotFoundException)
                {
                    return new CultureInfo("en"); // final fallback. Should never happen.
                }
            }
        }

        /// <summary>
        /// Remaps only Android tags that .NET lacks or spells differently. All other tags pass
        /// through unchanged.
        /// </summary>
        private string AndroidToDotnetLanguage(string androidLanguage)
        {
            var netLanguage = androidLanguage;

            //certain languages need to be converted to CultureInfo equivalent
            switch (androidLanguage)
            {
                case "ms-BN":   // "Malaysian (Brunei)" not supported .NET culture
                case "ms-MY":   // "Malaysian (Malaysia)" not supported .NET culture
                case "ms-SG":   // "Malaysian (Singapore)" not supported .NET culture
                    netLanguage = "ms"; // closest supported
                    break;
                case "in-ID":  // "Indonesian (Indonesia)" has different code in  .NET
                    netLanguage = "id-ID"; // correct code for .NET
                    break;
                case "gsw-CH":  // "Schwiizertüütsch (Swiss German)" not supported .NET culture
                    netLanguage = "de-CH"; // closest supported
                    break;
            }
            return netLanguage;
        }

        /// <summary>
        /// Used only after the full tag was rejected. It maps just the language part, so "fr-XY"
        /// becomes "fr".
        /// </summary>
        string ToDotnetFallbackLanguage(PlatformCulture platCulture)
        {
            var netLanguage = platCulture.LanguageCode; // use the first part of the identifier (two chars, usually);
            switch (platCulture.LanguageCode)
            {
                case "gsw":
                    netLanguage = "de-CH";  // equivalent to German (Switzerland) for this app
                    break;
            }
            return netLanguage;
        }
    }
}
