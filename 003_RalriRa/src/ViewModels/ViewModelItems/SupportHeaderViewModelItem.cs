/*
 * Represents a collapsible group header in the support list, showing the model's object name on
 * the theme's dark main color with white text.
 */
using RalriRa.Colors;
using Xamarin.Forms;

namespace RalriRa.ViewModels.ViewModelItems
{
    public class SupportHeaderViewModelItem : ControlViewModelItemBase
    {
        #region Life

        public SupportHeaderViewModelItem()
            : this(true, null)
        {
        }

        public SupportHeaderViewModelItem(bool isVisible, Model.ControlItems.ControlItemModel controlItem)
            : base(controlItem, -1)
        {
            // Name comes from the model; without one the header has no name.
            Name = controlItem?.ObjectName;
            // Headers start expanded.
            _expanded = true;
            IsVisible = isVisible;
        }

        #endregion

        #region View Binding

        private bool _expanded;
        public bool Expanded
        {
            get { return _expanded; }
            // Every assignment, even of the same value, passes Name to
            // ModulesService.InvokeHeaderClicked and then notifies. When ModulesService is null,
            // only the notification is raised.
            set
            {
                _expanded = value;
                if (ModulesService != null)
                    ModulesService.InvokeHeaderClicked(Name);
                NotifyPropertyChanged("Expanded");
            }
        }
        public string Name { get; }

        public bool IsVisible { get; }

        public Color BackGroundColor
        {
            get
            {
                // Read from the current color theme on each access.
                return ColorThemes.Current.MainColorDark;
            }
        }

        public Color TextColor
        {
            get
            {
                return Color.White;
            }
        }

        #endregion
    }
}
