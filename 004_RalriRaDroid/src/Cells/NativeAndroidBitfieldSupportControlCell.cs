/*
 * Binds one native Android row to a SupportAnalogViewModelItem. It shows the item's label and its
 * SupportValue as the button text. A tap is passed on to the item, and a change of SupportValue
 * rewrites the button text. UpdateCell lets a recycled row switch to another item: it drops the
 * old subscription before taking the new one, so only the shown item can change the text.
 */
using System;
using System.ComponentModel;
using Android.Widget;
using RalriRa.ViewModels.ViewModelItems;
using View = Android.Views.View;

namespace RalriRa.Droid.Cells
{
    /// <summary>
    /// A label and a button with the value of one bit field support item; the button opens the bit
    /// field dialog.
    /// </summary>
    internal class NativeAndroidBitfieldSupportControlCell : INativeCell
    {
        public TextView LabelText { get; set; }
        public Button BitfieldButton { get; set; }
        public View ViewItem { get; }
        public SupportAnalogViewModelItem Item { get; private set; }

        public NativeAndroidBitfieldSupportControlCell(View viewItem, SupportAnalogViewModelItem item)
        {
            ViewItem = viewItem;
            Item = item;
            // Subscribed even when the view is null and the controls below stay null.
            item.PropertyChanged += ItemOnPropertyChanged;
            LabelText = ViewItem?.FindViewById<TextView>(Resource.Id.textview_label);
            BitfieldButton = ViewItem?.FindViewById<Button>(Resource.Id.button_bitfield);
            if (BitfieldButton != null)
            {
                // The handler reads Item on each tap, so after UpdateCell a tap goes to the newly
                // shown item.
                BitfieldButton.Click += BitfieldButtonOnClick;
            }
        }

        private void BitfieldButtonOnClick(object sender, EventArgs eventArgs)
        {
            Item.CallBitfieldButtonClicked();
        }

        private void ItemOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (!(sender is SupportAnalogViewModelItem changedItem))
                return;
            // Only SupportValue changes the button; other property changes are ignored.
            if (propertyChangedEventArgs.PropertyName == nameof(SupportAnalogViewModelItem.SupportValue))
            {
                // PropertyChanged may be raised on any thread; Post runs the update on the view's
                // UI thread.
                BitfieldButton.Post(new Java.Lang.Runnable(() => { BitfieldButton.Text = changedItem.SupportValue; }));
            }
        }

        public void UpdateCell(ControlViewModelItemBase item)
        {
            // Items of any other type leave the cell as it is.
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
            // Set directly here, since this call comes from the list adapter and a change notice
            // may never follow.
            BitfieldButton.Text = Item.SupportValue;
        }
    }
}
