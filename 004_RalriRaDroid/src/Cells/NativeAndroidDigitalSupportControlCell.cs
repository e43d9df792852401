using System.ComponentModel;
using Android.Widget;
using RalriRa.ViewModels.ViewModelItems;
using View = Android.Views.View;

namespace RalriRa.Droid.Cells
{
    /// <summary>
    /// Binds a label and a switch to one toggle support item, in both directions; only coils can
    /// be switched.
    /// </summary>
    internal class NativeAndroidDigitalSupportControlCell : INativeCell
    {
        public TextView LabelText { get; set; }
        public Switch Switch { get; set; }
        public View ViewItem { get; }
        public SupportToggleViewModelItem Item { get; private set; }

        public NativeAndroidDigitalSupportControlCell(View viewItem, SupportToggleViewModelItem item)
        {
            ViewItem = viewItem;
            Item = item;
            item.PropertyChanged += ItemOnPropertyChanged;
            LabelText = ViewItem?.FindViewById<TextView>(Resource.Id.textview_label);
            Switch = ViewItem?.FindViewById<Switch>(Resource.Id.switch_value);
            if (Switch != null)
            {
                Switch.CheckedChange += SwitchOnCheckedChange;
            }
        }

        private void ItemOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (!(sender is SupportToggleViewModelItem changedItem))
                return;
            if (propertyChangedEventArgs.PropertyName == nameof(SupportToggleViewModelItem.BoolValue))
            {
                // Posted to the view's thread; the handler is detached so the model's value is not
                // written back as a user change.
                Switch.Post(new Java.Lang.Runnable(() => SetChecked(changedItem.BoolValue)));
            }
        }

        public void UpdateCell(ControlViewModelItemBase item)
        {
            if (!(item is SupportToggleViewModelItem realItem))
                return;
            // A reused cell drops the subscription of the item it showed before.
            if (Item != null)
            {
                Item.PropertyChanged -= ItemOnPropertyChanged;
            }
            Item = realItem;
            Item.PropertyChanged += ItemOnPropertyChanged;
            LabelText.Text = Item.Label;
            Switch.Enabled = Item.Enabled;
            SetChecked(Item.BoolValue);
        }

        private void SetChecked(bool value)
        {
            Switch.CheckedChange -= SwitchOnCheckedChange;
            Switch.Checked = value;
            Switch.CheckedChange += SwitchOnCheckedChange;
        }

        private void SwitchOnCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            Item.BoolValue = e.IsChecked;
        }
    }
}
