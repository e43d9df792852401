// Stand-in for Rg.Plugins.Popup: a page shown above the current one, closed by its own code or a background tap.
using System;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
            BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        public event EventHandler BackgroundClicked;

        public bool CloseWhenBackgroundIsClicked
        {
            get => (bool)GetValue(CloseWhenBackgroundIsClickedProperty);
            set => SetValue(CloseWhenBackgroundIsClickedProperty, value);
        }

        public ScaleAnimation Animation { get; set; }

        /// <summary>
        /// What the platform calls on a tap beside the popup; the popup closes itself only where allowed.
        /// </summary>
        public void SendBackgroundClick()
        {
            BackgroundClicked?.Invoke(this, EventArgs.Empty);
            if (CloseWhenBackgroundIsClicked)
                PopupNavigation.Instance.RemovePageAsync(this);
        }
    }
}
