/*
 * Theme contract that sets and reads the color theme by name, returns its Xamarin.Forms colors and
 * raises ChangeTheme.
 */
using System;
using Xamarin.Forms;

namespace Services.Base.Interfaces
{
    public interface IThemeChanger
    {
        event EventHandler ChangeTheme;

        void SetColorTheme(string name);
        string GetColorTheme();
        Color GetPrimaryColor();
        Color GetPrimaryColorDark();
        Color GetColorAccent();
    }
}
