using System.Collections.Generic;
using System.Windows.Input;
using RalriRa.ViewModels.ViewModelItems;

namespace RalriRa.ViewModels.Interfaces
{
    /// <summary>
    /// One entry of the side menu: a plain, switch or dropdown entry, or a function group of the
    /// support mode with its sub groups.
    /// </summary>
    public interface INavigationViewModelItem
    {
        string Label { get; }
        string Name { get; }
        NavigationItemTypes NavigationType { get; }
        bool HasChildren { get; }
        List<INavigationViewModelItem> ChildrenViewModels { get; }
        INavigationViewModelItem ParentViewModel { get; }

        /// <summary>
        /// Runs when the entry is selected; null for entries that do nothing then.
        /// </summary>
        ICommand Command { get; }

        bool IsExpanded { get; }

        /// <summary>
        /// The headers that a sub group's items are shown under.
        /// </summary>
        List<ControlViewModelItemBase> Headlines { get; }

        void UpdateView();
    }
}
