/*
 * Backs the sidebar entry that picks a color theme. The view binds Items for the choices and
 * SelectedItem for the pick, and each pick is applied to ColorThemes.Current and closes the
 * navigation bar. The remaining navigation members describe a leaf entry: no children, no parent,
 * and never expanded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CommonLib.Base.ViewModels;
using CommonLib.Enums;
using CommonLib.Helper.NinjectHelper;
using RalriRa.Colors;
using RalriRa.ViewModels.Interfaces;
using Localization.Resources;
using Services.Navigation.Interfaces;
using Xamarin.Forms;

namespace RalriRa.ViewModels.ViewModelItems
{
	/// <inheritdoc cref="ViewModelViewCellBase"/>
	/// <summary>
	/// ViewModel of the color theme dropdown on sidebar
	/// </summary>
	public class DropdownNavigationItemViewModel : ViewModelViewCellBase, INavigationViewModelItem
	{
		private readonly INavigationService _navigationService;

		private readonly List<string> _themes;
		private string _selectedItem;

		public List<string> Items => _themes;
		public List<ControlViewModelItemBase> Headlines => new List<ControlViewModelItemBase>();
		public string Label => Resources.ColorTheme;
		public string Name => Label;
		public bool IsExpanded => false;
		public ICommand Command { get; }

		public string SelectedItem
		{
			get => _selectedItem;
			// There is no equality check, so every assignment applies the theme again and closes
			// the navigation bar, even when the same name is chosen again.
			set
			{
				_selectedItem = value;
				ColorThemes.Current.SetTheme(_selectedItem);
				_navigationService.CloseNavBar();
			}
		}

		/// <inheritdoc />
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="navigationType"></param>
		public DropdownNavigationItemViewModel(NavigationItemTypes navigationType)
		{
			_navigationService = NinjectHelper.Get<INavigationService>();
			NavigationType = navigationType;
			_themes = new List<string> { "Red", "Blue", "Grey", "Yellow" };
			// This sets the field, not the property, so building the item applies no theme and
			// leaves the navigation bar alone. If the current theme is not one of the four names,
			// the selection starts as null.
			_selectedItem = _themes.FirstOrDefault(x => x.Equals(ColorThemes.Current.GetTheme()));
			Command = new Command(DoNothing);
		}

		private void DoNothing(object obj)
		{
		}

		public NavigationItemTypes NavigationType { get; }
		public bool HasChildren => false;
		public List<INavigationViewModelItem> ChildrenViewModels => new List<INavigationViewModelItem>();
		public INavigationViewModelItem ParentViewModel => null;

		/// <inheritdoc />
		public override void DisposeViewModel()
		{
		}
		/// <inheritdoc />
		      /// <summary>
		      /// Update view.
		      /// </summary>
		      public void UpdateView()
		      {
		      }
	}
}
