using System;
using System.ComponentModel;
using Android.Graphics;
using Android.Widget;
using RalriRa.ViewModels.ViewModelItems;
using View = Android.Views.View;

namespace RalriRa.Droid.Cells
{
    /// <summary>
    /// Binds a label and an edit field to one analog support item; the text is written to the model
    /// when the field loses focus.
    /// </summary>
    internal class NativeAndroidAnalogSupportControlCell : INativeCell
    {
        public TextView LabelText { get; set; }
        public EditText ValueText { get; set; }
        public View ViewItem { get; }
        public SupportAnalogViewModelItem Item { get; private set; }

        public NativeAndroidAnalogSupportControlCell(View viewItem, SupportAnalogViewModelItem item)
        {
            ViewItem = viewItem;
            Item = item;
            item.PropertyChanged += ItemOnPropertyChanged;
            LabelText = ViewItem?.FindViewById<TextView>(Resource.Id.textview_label);
            ValueText = ViewItem?.FindViewById<EditText>(Resource.Id.editText_value);
            if (ValueText != null)
            {
                ValueText.FocusChange += ValueTextOnFocusChange;
            }

            if (LabelText != null)
            {
                LabelText.Click += LabelTextOnClick;
            }
        }

        private void LabelTextOnClick(object sender, EventArgs eventArgs)
        {
            Item.CallItemClicked();
        }

        private void ItemOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (!(sender is SupportAnalogViewModelItem changedItem))
                return;
            if (propertyChangedEventArgs.PropertyName == nameof(SupportAnalogViewModelItem.SupportValue))
            {
                // Also raised for a rejected entry, so the field shows the model's value again.
                ValueText.Post(new Java.Lang.Runnable(() => { ValueText.Text = changedItem.SupportValue; }));
            }
        }

        private void ValueTextOnFocusChange(object sender, View.FocusChangeEventArgs focusChangeEventArgs)
        {
            if (!focusChangeEventArgs.HasFocus)
            {
                Item.SupportValue = ValueText.Text;
            }
        }

        public void UpdateCell(ControlViewModelItemBase item)
        {
            if (!(item is SupportAnalogViewModelItem realItem))
                return;
            // A reused cell drops the subscription of the item it showed before.
            if (Item != null)
            {
                Item.PropertyChanged -= ItemOnPropertyChanged;
            }
            Item = realItem;
            Item.PropertyChanged += ItemOnPropertyChanged;
            LabelText.Text = Item.Label;
            ValueText.Text = Item.SupportValue;
            // Only holding registers can be edited; read-only values are greyed out.
            ValueText.Enabled = Item.Enabled;
            ValueText.SetBackgroundColor(Item.Enabled ? Color.White : Color.LightGray);
        }
    }
}
