/*
 * Holds the privacy policy address as one shared string constant.
 */
namespace CommonLib.Helper
{
    public static class StringHelper
    {
        public const string PrivacyPolicy = "https://example.com/privacy-policy";
    }
}
