/*
 * Hosts the master-detail shell: it hands itself to the navigation service before loading its
 * XAML, and lets the master pane's NavigationViewModel handle the back button when one is bound.
 */
using CommonLib.Helper.NinjectHelper;
using Ninject.Parameters;
using Services.Navigation.Interfaces;
using RalriRa.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainView : MasterDetailPage
	{
		public MainView()
		{
			NinjectHelper.GetWithArgs<INavigationService>(new ConstructorArgument("masterDetailPage", this));
			InitializeComponent();
		}
		protected override bool OnBackButtonPressed()
		{
			// Falls through to the default back handling when Master's binding context is null or
			// not a NavigationViewModel.
			if (Master.BindingContext is NavigationViewModel navigationViewModel)
				return navigationViewModel.OnBackButtonPressed();

			return base.OnBackButtonPressed();
		}
	}
}
