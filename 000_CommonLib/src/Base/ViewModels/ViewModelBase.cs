using System.Threading.Tasks;
using CommonLib.NotifyPropertyChanged;

namespace CommonLib.Base.ViewModels
{
    /// <summary>
    /// Base of the page view models. IsReady is the inverse of IsActivityRunning and is raised with
    /// it, so a page shows its content only while no activity runs.
    /// </summary>
    public abstract class ViewModelBase : NotifyPropertyChangedBase
    {
        private string _title;
        private bool _isActivityRunning;

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsActivityRunning
        {
            get => _isActivityRunning;
            set
            {
                _isActivityRunning = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(IsReady));
            }
        }

        public bool IsReady => !IsActivityRunning;

        /// <summary>
        /// Receives the arguments a navigation hands to the new page.
        /// </summary>
        public virtual void PostInit(object[] args)
        {
        }

        public virtual Task OnSleep()
        {
            return Task.CompletedTask;
        }

        public virtual void OnResume()
        {
        }

        /// <summary>
        /// Re-raises the properties that depend on app-wide settings, such as the link in use or
        /// the colour theme.
        /// </summary>
        public virtual void UpdateProperties()
        {
        }

        public virtual void DisposeViewModel()
        {
        }
    }
}
