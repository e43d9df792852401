using System;
using CommonLib.Enums;

namespace CommonLib.Base.ViewModels.Interfaces
{
    /// <summary>
    /// The side menu's view model, as the navigation service sees it.
    /// </summary>
    public interface INavigationViewModelBase
    {
        /// <summary>
        /// Rebuilds the menu; clickedItem is the entry that asked for it, if any.
        /// </summary>
        void UpdateView(object clickedItem = null);

        Type GetViewTypeByEnumValue(NavigationTypes type);
    }
}
