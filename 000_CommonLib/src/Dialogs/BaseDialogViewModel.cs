using System.Threading.Tasks;
using System.Windows.Input;
using CommonLib.NotifyPropertyChanged;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace CommonLib.Dialogs
{
    /// <summary>
    /// Binds itself to a popup page. Show pushes the page and answers true on OkCommand, false on
    /// CancelCommand or, where allowed, a tap beside the popup.
    /// </summary>
    public abstract class BaseDialogViewModel : NotifyPropertyChangedBase
    {
        private readonly PopupPage _page;
        private TaskCompletionSource<bool> _result;

        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        protected BaseDialogViewModel(PopupPage page, bool closeWhenBackgroundIsClicked)
        {
            _page = page;
            _page.CloseWhenBackgroundIsClicked = closeWhenBackgroundIsClicked;
            // The page closes itself on such a tap, so only the answer is left to give.
            _page.BackgroundClicked += (sender, args) =>
            {
                if (closeWhenBackgroundIsClicked)
                    _result?.TrySetResult(false);
            };
            OkCommand = new Command(() => Close(true));
            CancelCommand = new Command(() => Close(false));
            // Bound last, so the page's bindings find the commands.
            _page.BindingContext = this;
        }

        public async Task<bool> Show()
        {
            _result = new TaskCompletionSource<bool>();
            await Application.Current.MainPage.Navigation.PushPopupAsync(_page);
            return await _result.Task;
        }

        private async void Close(bool result)
        {
            if (_result == null || _result.Task.IsCompleted)
                return;

            await Application.Current.MainPage.Navigation.PopPopupAsync();
            _result.TrySetResult(result);
        }
    }
}
