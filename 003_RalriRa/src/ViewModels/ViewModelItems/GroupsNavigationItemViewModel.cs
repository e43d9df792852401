/*
 * Backs one entry of the sidebar's group list, either a group header or a child subgroup, chosen
 * by the navigation type passed in. A header's Command toggles IsExpanded and asks the master page
 * view model to redraw with this entry. A child's Command closes the navigation bar and then hands
 * itself to the active SupportControlViewModel as the selected subgroup. IsEnabled depends on the
 * active detail page and is announced again on every connection state change, and DisposeViewModel
 * removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using CommonLib.Base.ViewModels;
using CommonLib.Enums;
using CommonLib.Helper.NinjectHelper;
using Model.ControlItems;
using Plugin.BLE.Abstractions;
using RalriRa.Colors;
using RalriRa.Icons;
using RalriRa.ViewModels.Interfaces;
using Services.Base.Enums;
using Services.Connection.Interfaces;
using Services.Devices.Interfaces;
using Services.Modules.Interfaces;
using Services.Navigation.Interfaces;
using Xamarin.Forms;

namespace RalriRa.ViewModels.ViewModelItems
{
	/// <inheritdoc cref="ViewModelViewCellBase"/>
	/// <summary>
	/// ViewModel of the groups dropdown on sidebar
	/// </summary>
	public class GroupsNavigationItemViewModel : ViewModelViewCellBase, INavigationViewModelItem
	{
		private readonly IConnectionService _connectionService;
		private readonly IModulesService _modulesService;
		private readonly INavigationService _navigationService;
		private readonly IDeviceService _deviceService;

		private string _displayName;
		private string _name;
		
		public bool IsEnabled => _navigationService.ActiveDetailPageViewModel as SupportControlViewModel != null;

		public bool IsExpanded { get; private set; } = false;

		public List<ControlViewModelItemBase> Headlines { get; }
		/// <summary>
		/// Child entries get six leading spaces so they appear indented under their group; Name
		/// keeps the plain text.
		/// </summary>
		public string Label => NavigationType == NavigationItemTypes.Child ? "      " + _displayName : _displayName;
		public string Name => _displayName;

		public void UpdateView()
		{
	
		}

		/// <inheritdoc />
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="navigationService"></param>
		/// <param name="connectionService"></param>
		/// <param name="modulesService"></param>
		/// <param name="navigationType"></param>
		/// <param name="displayName"></param>
		/// <param name="name"></param>
		/// <param name="children"></param>
		/// <param name="parent"></param>
		public GroupsNavigationItemViewModel(INavigationService navigationService, IConnectionService connectionService, IModulesService modulesService, NavigationItemTypes navigationType, string displayName = null, string name = null, List<INavigationViewModelItem> children = null, INavigationViewModelItem parent = null)
		{
			NavigationType = navigationType;
			ChildrenViewModels = children ?? new List<INavigationViewModelItem>();
			Headlines = new List<ControlViewModelItemBase>();
			ParentViewModel = parent;
			_displayName = displayName;
			_name = name;

			// Any other navigation type leaves Command null.
			switch (NavigationType)
			{
				case NavigationItemTypes.Group:
					Command = new Command(ShowSubGroups);
					break;
				case NavigationItemTypes.Child:
					Command = new Command(SetActiveSubGroup);
					break;
			}

			_connectionService = connectionService;
			_modulesService = modulesService;
			_navigationService = navigationService;
			_deviceService = NinjectHelper.Get<IDeviceService>();

			// Without a connection service the item never subscribes. The services are assigned
			// above this return, so navigation still works.
			if (_connectionService == null)
			{
				return;
			}

			_connectionService.ConnectionServiceStateChanged += OnConnectionServiceStateChanged;
		}

		private void OnConnectionServiceStateChanged(ConnectionServiceStates connectionServiceState)
		{
			NotifyPropertyChanged(() => IsEnabled);
		}

		private async void SetActiveSubGroup()
		{
			var supportControlViewModel = _navigationService.ActiveDetailPageViewModel as SupportControlViewModel;
			// The page is captured before the delay, so that instance receives the selection even
			// if the active page changes during the 300 ms wait.
			if (supportControlViewModel == null)
			{
				return;
			}

			_navigationService.CloseNavBar();
			await Task.Delay(300);
			supportControlViewModel.SelectedSubGroup = this;
		}

		#region properties

		public NavigationItemTypes NavigationType { get; }

		/// <summary>
		/// False for an empty list as well as for a null one.
		/// </summary>
		public bool HasChildren => ChildrenViewModels?.Any() == true;

		public List<INavigationViewModelItem> ChildrenViewModels { get; }
		public INavigationViewModelItem ParentViewModel { get; }
		public ICommand Command { get; }
		#endregion

		/// <inheritdoc />
		/// <summary>
		/// Deleting all Subscribers
		/// </summary>
		public override void DisposeViewModel()
		{
			// Matches the constructor's null check, so disposing an item built without a
			// connection service does nothing.
			if (_connectionService != null)
			{
				_connectionService.ConnectionServiceStateChanged -= OnConnectionServiceStateChanged;
			}
		}

		private void ShowSubGroups()
		{
			// Each press flips the flag, so a second press collapses the group again.
			IsExpanded = !IsExpanded;

			_navigationService.MasterPageViewModel.UpdateView(this);
		}

		
	}
}
