/*
 * Shows an enumerated setting as a picker that writes a new choice to the control item straight
 * away and then watches for the device disagreeing. A user pick writes its number and restarts a
 * timer initialised with 3000. On each tick, if the remembered choice differs from the model's
 * PresentValue, the item announces SelectedItem again, whose getter reflects Value. It marks that
 * change as a callback so its echo is not written again. The timer is stopped once it has
 * corrected the view or its Counter reaches 3, and it is closed on disposal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using CommonLib.Helper;
using Model.ControlItems;
using RalriRa.Colors;
using RalriRa.Icons;
using RalriRa.Templates;
using Services.Base.Interfaces;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using Switch = Xamarin.Forms.Switch;

namespace RalriRa.ViewModels.ViewModelItems
{
	public class MultistateViewModelItem : ControlViewModelItemBase
	{
		private readonly IAdvancedTimer _timer;

		private EnumNumberText _selectedItem;
		/// <summary>
		/// Set by the timer handler just before it announces SelectedItem again; the next accepted
		/// assignment consumes it instead of writing.
		/// </summary>
		private bool _isChangedByCallback = false;

		#region properties
		public Color PickerTextColor => Device.RuntimePlatform == Device.iOS ? Color.Black : ItemColors.GetListItemTextColor(ControlItemsModel?.Color);

		public EnumNumberText SelectedItem
		{
			// Derived from Value, not from _selectedItem, so a pick shows through the getter only
			// after the model reports the new PresentValue. Returns null when no entry has that
			// number.
			get => ControlItemsModel.MyEnum.Value.FirstOrDefault(x => x.Number == Value);
			set
			{
				if (_selectedItem == value || value == null)
				{
					return;
				}
				_selectedItem = value;

				if (_isChangedByCallback)
				{
					_isChangedByCallback = false;
					return;
				}

				// Stop then Start restarts the timer, so the check runs relative to the latest
				// pick.
				ModulesService.Write(ControlItemsModel, _selectedItem.Number);
				_timer.Stop();
				_timer.Start();
			}

		}

		public List<EnumNumberText> EnumValues { get; }
		public FileImageSource ImageSource => IconNames.GetMultipleFileImageSources(ControlItemsModel.IconName, ControlItemsModel.Color) == null || !ControlItemsModel.MyEnum.Value.Contains(SelectedItem) || IconNames.GetMultipleFileImageSources(ControlItemsModel.IconName, ControlItemsModel.Color).Count <= ControlItemsModel.MyEnum.Value.IndexOf(SelectedItem) ? IconNames.GetSingleFileImageSource(ControlItemsModel.IconName, ControlItemsModel.Color) : IconNames.GetMultipleFileImageSources(ControlItemsModel.IconName, ControlItemsModel.Color)[ControlItemsModel.MyEnum.Value.IndexOf(SelectedItem)];

		#endregion

		#region constructor

		//Needed for Previewing in IDE
		public MultistateViewModelItem() : this(null,-1)
		{

		}

		public MultistateViewModelItem(ControlItemModel controlItem, int index = -1) : base(controlItem, index)
		{
			ContentView = new MultistateItemView();
			ControlItemsModel.RestartUpdate += ControlItemOnRestartUpdate;
			// Takes the entry matching Value when the entry count exceeds Value, otherwise the
			// first entry. For example, 3 entries and Value 1 pick the entry numbered 1.
			_selectedItem = ControlItemsModel.MyEnum.Value.Count > Value ? ControlItemsModel.MyEnum.Value.FirstOrDefault(x => x.Number == Value) : ControlItemsModel.MyEnum.Value.FirstOrDefault();
			EnumValues = ControlItemsModel.MyEnum.Value;
			_timer = DependencyService.Get<IAdvancedTimerHelper>().GetTimer();
			_timer.Init(3000, true);
			_timer.TimerElapsed += TimerOnTimerElapsed;
		}

		private void TimerOnTimerElapsed(object sender, EventArgs eventArgs)
		{
			//device may have send new data update item in order not to overwrite anything
			if (_selectedItem?.Number != ControlItemsModel.PresentValue)
			{
				_isChangedByCallback = true;
				NotifyPropertyChanged(() => SelectedItem);
				_timer?.Stop();
			}

			if (_timer != null && _timer.Counter >= 3)
			{
				_timer.Stop();
			}
		}

		#endregion
		protected override void ControlItemsModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			if (propertyChangedEventArgs.PropertyName.Equals(nameof(ControlItemsModel.PresentValue)))
			{
				if (StopUpdateValues)
				{
					return;
				}


				Value = ControlItemsModel.PresentValue;
				// The selection follows, so the view's echo of it is not written back and picking
				// the state shown before is a change again.
				_selectedItem = SelectedItem;
				NotifyPropertyChanged(() => StringValue);
				NotifyPropertyChanged(() => ImageSource);
				NotifyPropertyChanged(() => SelectedItem);
			}
		}

		public override void UpdateViewValues()
		{
			
		}

		private void ControlItemOnRestartUpdate(object sender, EventArgs eventArgs)
		{
			StopUpdateValues = false;
		}

		public override void DisposeViewModel()
		{
			base.DisposeViewModel();
			_timer.Close();
		}
	}
}
