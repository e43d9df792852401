using System;
using RalriRa.Colors;
using Services.Base.Interfaces;
using Xamarin.Forms;

namespace RalriRa.Droid.Theme
{
    /// <summary>
    /// The theme and its colours come from ColorThemes, which calls SetColorTheme once it has
    /// changed the theme; the accent is the theme's main colour.
    /// </summary>
    public class ThemeChanger : IThemeChanger
    {
        public event EventHandler ChangeTheme;

        public void SetColorTheme(string name)
        {
            ChangeTheme?.Invoke(this, EventArgs.Empty);
        }

        public string GetColorTheme()
        {
            return ColorThemes.Current.GetTheme();
        }

        public Color GetPrimaryColor()
        {
            return ColorThemes.Current.MainColor;
        }

        public Color GetPrimaryColorDark()
        {
            return ColorThemes.Current.MainColorDark;
        }

        public Color GetColorAccent()
        {
            return ColorThemes.Current.MainColor;
        }
    }
}
