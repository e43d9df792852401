/*
 * Holds the chosen colour theme as one shared instance, which starts from the name saved in the
 * settings. Bindings read its colours from a fixed table of named pairs. SetTheme accepts only
 * names from that table. It then saves the choice, tells the platform theme changer, raises change
 * notices for both colours and asks the active page to refresh.
 */
using System.Collections.Generic;
using CommonLib.Helper;
using CommonLib.Helper.NinjectHelper;
using CommonLib.NotifyPropertyChanged;
using Services.Base.Interfaces;
using Services.Navigation.Interfaces;
using Xamarin.Forms;

namespace RalriRa.Colors
{
    /// <summary>
    /// The app's colour theme, chosen by name in the side menu and kept across runs.
    /// </summary>
    public class ColorThemes : NotifyPropertyChangedBase
    {
        private const string ThemeKey = "ColorTheme";
        private const string DefaultTheme = "Blue";

        /// <summary>
        /// Main and dark colour of each theme.
        /// </summary>
        private static readonly Dictionary<string, (Color Main, Color Dark)> Themes = new Dictionary<string, (Color, Color)>
        {
            { "Red", (Color.FromHex("#E53935"), Color.FromHex("#B71C1C")) },
            { "Blue", (Color.FromHex("#1E88E5"), Color.FromHex("#0D47A1")) },
            { "Grey", (Color.FromHex("#757575"), Color.FromHex("#424242")) },
            { "Yellow", (Color.FromHex("#FBC02D"), Color.FromHex("#F57F17")) }
        };

        private string _theme;

        /// <summary>
        /// Created on first use; its constructor reads the saved theme.
        /// </summary>
        public static ColorThemes Current { get; } = new ColorThemes();

        private ColorThemes()
        {
            var theme = SettingsHelper.GetProperty(ThemeKey) as string;
            // A saved name that is missing or not in the table falls back to "Blue".
            _theme = theme != null && Themes.ContainsKey(theme) ? theme : DefaultTheme;
        }

        public Color MainColor => Themes[_theme].Main;
        public Color MainColorDark => Themes[_theme].Dark;

        public string GetTheme()
        {
            return _theme;
        }

        /// <summary>
        /// An unknown name is ignored.
        /// </summary>
        public void SetTheme(string name)
        {
            if (name == null || !Themes.ContainsKey(name))
                return;

            _theme = name;
            // Saved before anyone is notified, so a listener that reads the settings already sees
            // the new name.
            SettingsHelper.SetProperty(ThemeKey, name);
            // Does nothing when no IThemeChanger is registered.
            DependencyService.Get<IThemeChanger>()?.SetColorTheme(name);
            NotifyPropertyChanged(nameof(MainColor));
            NotifyPropertyChanged(nameof(MainColorDark));
            // Refreshes the open page, whose bindings may not follow these two notices alone.
            NinjectHelper.Get<INavigationService>()?.ActiveDetailPageViewModel?.UpdateProperties();
        }
    }
}
