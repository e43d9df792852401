using System;
using RalriRa.Colors;
using Services.Base.Interfaces;
using Xamarin.Forms;

namespace RalriRa.Droid.Theme
{
    /// <summary>
    /// The colours come from ColorThemes, which calls SetColorTheme when the theme changes; the
    /// accent is the theme's main colour.
    /// </summary>
    public class ThemeChanger : IThemeChanger
    {
        private string _name;

        public event EventHandler ChangeTheme;

        public void SetColorTheme(string name)
        {
            _name = name;
            ChangeTheme?.Invoke(this, EventArgs.Empty);
        }

        public string GetColorTheme()
        {
            return _name ?? ColorThemes.Current.GetTheme();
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
