/*
 * Shows an enumerated setting as a picker and writes a new choice at once through the fallback
 * package write. SelectedItem is derived from Value by matching an entry's Number. _selectedItem
 * remembers the last choice, or the selection derived from the latest model value, so repeats and
 * nulls are ignored. Model PresentValue changes move Value and refresh the text, icon and
 * selection unless StopUpdateValues is set.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using CommonLib.Helper;
using CommonLib.Helper.NinjectHelper;
using Model.ControlItems;
using RalriRa.Colors;
using RalriRa.Icons;
using RalriRa.Templates;
using Services.Base.Interfaces;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace RalriRa.ViewModels.ViewModelItems
{
	public class FbMultistateViewModelItem : FallbackControlViewModelItemBase
	{ 
		private EnumNumberText _selectedItem;


		#region properties

		public Color PickerTextColor => Device.RuntimePlatform == Device.iOS ? Color.Black : ItemColors.GetListItemTextColor(ControlItemsModel?.Color);

		public EnumNumberText SelectedItem
		{
			get => ControlItemsModel.MyEnum.Value.FirstOrDefault(x => x.Number == Value);
			set
			{
				// A null or the remembered choice is ignored, so no write is sent for it.
				if (_selectedItem == value || value == null)
				{
					return;
				}
				_selectedItem = value;
				Value = _selectedItem.Number;
				ControlItemsModel.PresentValue = Value;
				WriteAll();
			}
		}
		public List<EnumNumberText> EnumValues { get; }
		/// <summary>
		/// Uses the per-state icon at the selection's position in MyEnum.Value when that icon
		/// exists, else the single icon. For example, with three state icons, a selection at index
		/// 3 or no matching selection falls back to the single icon.
		/// </summary>
		public FileImageSource ImageSource => IconNames.GetMultipleFileImageSources(ControlItemsModel.IconName, ControlItemsModel.Color) == null || !ControlItemsModel.MyEnum.Value.Contains(SelectedItem) || IconNames.GetMultipleFileImageSources(ControlItemsModel.IconName, ControlItemsModel.Color).Count <= ControlItemsModel.MyEnum.Value.IndexOf(SelectedItem) ? IconNames.GetSingleFileImageSource(ControlItemsModel.IconName, ControlItemsModel.Color) : IconNames.GetMultipleFileImageSources(ControlItemsModel.IconName, ControlItemsModel.Color)[ControlItemsModel.MyEnum.Value.IndexOf(SelectedItem)];
		#endregion

		#region constructor

		//Needed for Previewing in IDE
		public FbMultistateViewModelItem() : this(null,-1)
		{

		}

		public FbMultistateViewModelItem(ControlItemModel controlItem, int index = -1) : base(controlItem, index)
		{
			ContentView = new MultistateItemView();

			if (ControlItemsModel.MyEnum.Value != null)
			{
				
				// If the entry count is above Value, the entry whose Number equals Value is taken
				// (null if none); otherwise the first entry is taken. For example, 4 entries and
				// Value 6 pick the first entry.
				_selectedItem = ControlItemsModel.MyEnum.Value.Count > Value ? ControlItemsModel.MyEnum.Value.FirstOrDefault(x => x.Number == Value) : ControlItemsModel.MyEnum.Value.FirstOrDefault();
			}

			EnumValues = ControlItemsModel.MyEnum.Value;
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
				// The selection follows, so picking the state shown before is a change again.
				_selectedItem = SelectedItem;
				NotifyPropertyChanged(() => StringValue);
				NotifyPropertyChanged(() => ImageSource);
				NotifyPropertyChanged(() => SelectedItem);
			}
		}
	}
}
