namespace Localization.Helper
{
    /// <summary>
    /// A platform culture string such as "de-CH" or "de_CH", split into its parts.
    /// </summary>
    public class PlatformCulture
    {
        /// <summary>
        /// The part before the first separator, e.g. "de"; the whole string when there is none.
        /// </summary>
        public string LanguageCode { get; }

        public PlatformCulture(string platformCultureString)
        {
            LanguageCode = platformCultureString.Replace("_", "-").Split('-')[0];
        }
    }
}
