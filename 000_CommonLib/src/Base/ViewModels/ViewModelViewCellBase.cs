using CommonLib.NotifyPropertyChanged;

namespace CommonLib.Base.ViewModels
{
    /// <summary>
    /// Base of the view models behind list rows and menu entries.
    /// </summary>
    public abstract class ViewModelViewCellBase : NotifyPropertyChangedBase
    {
        private bool _isEnabled = true;

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                NotifyPropertyChanged();
            }
        }

        public virtual void DisposeViewModel()
        {
        }
    }
}
