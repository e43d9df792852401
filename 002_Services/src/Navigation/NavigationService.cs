/*
 * Replaces the detail page of a master-detail layout and exposes the current detail page, its view
 * model and the menu view model. NavigateTo by enum asks the menu view model for a page type and
 * passes it to NavigateTo by type. That method builds the page, disposes the old stack's view
 * models, makes the new page the stack root, hands over arguments and has the menu refresh. Its
 * only state is the injected MasterDetailPage and RequestedType.
 */
using CommonLib.Base.ViewModels;
using CommonLib.Base.ViewModels.Interfaces;
using CommonLib.Enums;
using Services.Base;
using Services.Navigation.Interfaces;
using Services.ServiceHelper.Navigation;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Services.Navigation {
    public class NavigationService : 
        ServiceBase, 
        INavigationService
    {
        public Type RequestedType { get; private set; }

        private readonly MasterDetailPage _masterDetailPage;
        public Page ActiveDetailPage => (_masterDetailPage.Detail as NavigationPage)?.CurrentPage;
        public ViewModelBase ActiveDetailPageViewModel => (ActiveDetailPage as ContentPage)?.BindingContext as ViewModelBase;
        public INavigationViewModelBase MasterPageViewModel => (_masterDetailPage.Master as ContentPage)?.BindingContext as INavigationViewModelBase;
        public Page MasterPageView => _masterDetailPage.Master;
        
        public NavigationService(MasterDetailPage masterDetailPage) {
            _masterDetailPage = masterDetailPage;
        }

        public async void NavigateTo(Type targetType, object[] args) {
            NavigationPage oldNavigationPage = _masterDetailPage.Detail as NavigationPage;
            RequestedType = targetType;
            _masterDetailPage.IsPresented = false;
            // Choosing the page type already shown only closes the drawer, though RequestedType is
            // still updated; if Detail is not a NavigationPage this test is false and navigation
            // goes on.
            if(oldNavigationPage?.CurrentPage.GetType() == targetType)
                return;
            
            await Task.Delay(300);
            // Activator needs a public parameterless constructor on targetType and throws
            // otherwise.
            var page = (Page)Activator.CreateInstance(targetType);
            // Every old view model is disposed before the swap; without a NavigationPage the loop
            // runs over an empty array.
            foreach (var oldPage in oldNavigationPage?.Navigation.NavigationStack ?? Array.Empty<Page>())
            {
                (oldPage.BindingContext as ViewModelBase)?.DisposeViewModel();
            }
            var newNavigationPage = new NavigationPage(page);
            var newViewModel = newNavigationPage.CurrentPage.BindingContext as ViewModelBase;
            // Inserting the new page beneath the current root and popping to root leaves it the
            // only page; if the stack is empty nothing is inserted.
            var firstPage = _masterDetailPage.Detail.Navigation.NavigationStack.FirstOrDefault();
            if (firstPage != null)
            {
                _masterDetailPage.Detail.Navigation.InsertPageBefore(page, firstPage);
                await _masterDetailPage.Detail.Navigation.PopToRootAsync();
            }
            
            // PostInit runs after the swap and only when args is not null.
            if(args != null)
                newViewModel?.PostInit(args);
            (_masterDetailPage.Master.BindingContext as INavigationViewModelBase)?.UpdateView();
        }

        public void NavigateTo(NavigationTypes navigationType, object[] args)
        {
            // Does nothing when the menu has no such view model or it maps the value to no type.
            var targetType = (_masterDetailPage.Master.BindingContext as INavigationViewModelBase)?.GetViewTypeByEnumValue(navigationType);
            if(targetType != null)
                NavigateTo(targetType, args);
        }

        public void CloseNavBar()
        {
            _masterDetailPage.IsPresented = false;
        }
    }
}
