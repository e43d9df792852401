/*
 * Shows a read-only value with no commands that only follows the model. It copies PresentValue
 * into Value and refreshes StringValue whenever the model reports that property changed, unless
 * StopUpdateValues is set. The icon comes from the model's icon name and color.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Model.ControlItems;
using RalriRa.Colors;
using RalriRa.Icons;
using RalriRa.Templates;
using Xamarin.Forms;
using Strings = Localization.Resources.Resources;
using Device = Xamarin.Forms.Device;

namespace RalriRa.ViewModels.ViewModelItems
{
	public class InputRegisterViewModelItem : ControlViewModelItemBase
	{

		public FileImageSource ImageSource => IconNames.GetSingleFileImageSource(ControlItemsModel.IconName, ControlItemsModel.Color);

		//Needed for Previewing in IDE
		public InputRegisterViewModelItem() : this(null, -1)
		{

		}

		public InputRegisterViewModelItem(ControlItemModel controlItem, int index = -1) : base(controlItem, index)
		{
			ContentView = new InputRegisterItemView();
		}

		protected override void ControlItemsModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			// Other model property changes are ignored, so only the present value drives the
			// display.
			if (propertyChangedEventArgs.PropertyName.Equals(nameof(ControlItemsModel.PresentValue)))
			{
				if (StopUpdateValues)
				{
					return;
				}
				Value = ControlItemsModel.PresentValue;
				NotifyPropertyChanged(() => StringValue);
			}
		}

		public override void UpdateViewValues()
		{
			
		}
	}
}
