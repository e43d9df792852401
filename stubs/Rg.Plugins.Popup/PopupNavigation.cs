// Stand-in for Rg.Plugins.Popup: the stack of popups above the app's pages.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        private readonly List<PopupPage> _popupStack = new List<PopupPage>();

        public static PopupNavigation Instance { get; } = new PopupNavigation();

        public event EventHandler<PopupPage> Pushed;
        public event EventHandler<PopupPage> Popped;

        public IReadOnlyList<PopupPage> PopupStack => _popupStack;

        /// <summary>
        /// Ignores animate and returns a completed task; the library plays the popup's animation
        /// and completes the task only once it ends.
        /// </summary>
        public Task PushAsync(PopupPage page, bool animate = true)
        {
            page.Parent = Application.Current;
            _popupStack.Add(page);
            page.SendAppearing();
            Pushed?.Invoke(this, page);
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            return _popupStack.Count == 0 ? Task.CompletedTask : RemovePageAsync(_popupStack[_popupStack.Count - 1], animate);
        }

        public Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            if (_popupStack.Remove(page))
            {
                page.SendDisappearing();
                Popped?.Invoke(this, page);
            }

            return Task.CompletedTask;
        }
    }
}
