using Xamarin.Forms;

namespace CommonLib.Helper
{
    /// <summary>
    /// Values kept across app runs, in the application's properties.
    /// </summary>
    public static class SettingsHelper
    {
        /// <summary>
        /// Gives null for a key that was never set.
        /// </summary>
        public static object GetProperty(string key)
        {
            return key != null && Application.Current.Properties.TryGetValue(key, out var value) ? value : null;
        }

        public static void SetProperty(string key, object value)
        {
            Application.Current.Properties[key] = value;
            Application.Current.SavePropertiesAsync();
        }
    }
}
