using System;
using CommonLib.Base.ViewModels;
using CommonLib.Base.ViewModels.Interfaces;
using CommonLib.Enums;
using Xamarin.Forms;

namespace Services.Navigation.Interfaces
{
    /// <summary>
    /// Defines a navigation service
    /// </summary>
    public interface INavigationService
    {
        /// <summary>
        /// Gets the requested type.
        /// </summary>
        /// <value>The type of the requested.</value>
        Type RequestedType { get; }

        /// <summary>
        /// Gets the active detail page.
        /// </summary>
        /// <value>The active detail page.</value>
        Page ActiveDetailPage { get; }

        /// <summary>
        /// Gets the active detail page view model.
        /// </summary>
        /// <value>The active detail page view model.</value>
        ViewModelBase ActiveDetailPageViewModel { get; }

        /// <summary>
        /// Gets the master page view.
        /// </summary>
        /// <value>The master page view.</value>
        Page MasterPageView { get; }

        /// <summary>
        /// Gets the master page view model.
        /// </summary>
        /// <value>The master page view model.</value>
        INavigationViewModelBase MasterPageViewModel { get; }

        /// <summary>
        /// Navigates to specific the page.
        /// </summary>
        /// <param name="targetType">The target type.</param>
        /// <param name="args">The arguments needed for some pages</param>
        void NavigateTo(Type targetType, object[] args = null);

        /// <summary>
        /// Navigates to specific the page.
        /// </summary>
        /// <param name="navigationType">The target type.</param>
        /// <param name="args">The arguments needed for some pages</param>
        void NavigateTo(NavigationTypes navigationType, object[] args);

        /// <summary>
        /// Closes the nav bar.
        /// </summary>
        void CloseNavBar();
    }
}
