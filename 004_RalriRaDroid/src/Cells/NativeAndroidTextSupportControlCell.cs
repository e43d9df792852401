/*
 * Binds a reusable Android row to a SupportSpecialViewModelItem whose SupportValue list holds two
 * strings: index 0 for the device name and index 1 for the XML name. UpdateCell attaches the cell
 * to an item and fills both edit texts, and the PropertyChanged handler pushes model changes into
 * them. When either edit text loses focus, a new two-entry list is written back to the item. Both
 * directions exchange SupportValue as a whole list rather than single entries.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Android.Views;
using Android.Widget;
using RalriRa.ViewModels.ViewModelItems;
using View = Android.Views.View;

namespace RalriRa.Droid.Cells
{
    internal class NativeAndroidTextSupportControlCell : INativeCell
    {
        TextView LabelTextDeviceName { get; }
        TextView LabelTextXmlName { get; }
        EditText EditTextDeviceName { get; }
        EditText EditTextXmlName { get; }
        public View ViewItem { get; }
        SupportSpecialViewModelItem Item { get; set; }


        public NativeAndroidTextSupportControlCell(View viewItem, SupportSpecialViewModelItem item)
        {
            ViewItem = viewItem;
            Item = item;
            // Subscribed here for the first item; UpdateCell moves the subscription when the row
            // is reused.
            item.PropertyChanged += ItemOnPropertyChanged;

            LabelTextDeviceName = ViewItem?.FindViewById<TextView>(Resource.Id.textview_device_name);
            EditTextDeviceName = ViewItem?.FindViewById<EditText>(Resource.Id.edit_text_device_name);
            if (EditTextDeviceName != null)
            {
                EditTextDeviceName.FocusChange += EditTextOnFocusChange;
            }

            LabelTextXmlName = ViewItem?.FindViewById<TextView>(Resource.Id.textview_xml_name);
            EditTextXmlName = ViewItem?.FindViewById<EditText>(Resource.Id.edit_text_xml_name);
            if (EditTextXmlName != null)
            {
                EditTextXmlName.FocusChange += EditTextOnFocusChange;
            }
        }


        private void ItemOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (!(sender is SupportSpecialViewModelItem changedItem))
                return;

            if (propertyChangedEventArgs.PropertyName == nameof(SupportSpecialViewModelItem.SupportValue))
            {
                // Both posts run through the views' message queues and read entries 0 and 1, so
                // SupportValue must hold at least two entries when this property changes.
                EditTextDeviceName.Post(new Java.Lang.Runnable(() => { EditTextDeviceName.Text = changedItem.SupportValue[0]; }));
                EditTextXmlName.Post(new Java.Lang.Runnable(() => { EditTextXmlName.Text = changedItem.SupportValue[1]; }));
            }
        }

        private void EditTextOnFocusChange(object sender, View.FocusChangeEventArgs focusChangeEventArgs)
        {
            // Only losing focus commits text, so typing does not touch the item until the user
            // leaves the field.
            if (!focusChangeEventArgs.HasFocus)
            {
                var editText = (EditText)sender;
                if (editText.Id == Resource.Id.edit_text_device_name)
                {
                    // A fresh list is built and assigned instead of editing the current one, so
                    // the update goes through the SupportValue setter. For example, typing A with
                    // SupportValue [X, Y] gives [A, Y], and with [X] it gives [A, ""].
                    var newSupportValue = new List<string>(new string[2]);
                    newSupportValue[0] = editText.Text;
                    if (Item.SupportValue.Count >= 2)
                    {
                        newSupportValue[1] = Item.SupportValue[1];
                    }
                    else
                    {
                        newSupportValue[1] = string.Empty;
                    }

                    Item.SupportValue = newSupportValue;
                }

                if (editText.Id == Resource.Id.edit_text_xml_name)
                {
                    var newSupportValue = new List<string>(new string[2]);
                    newSupportValue[1] = editText.Text;
                    // With an empty SupportValue, typing B gives ["", B]; with a single entry X it
                    // gives [X, B].
                    if (Item.SupportValue.Count >= 1)
                    {
                        newSupportValue[0] = Item.SupportValue[0];
                    }
                    else
                    {
                        newSupportValue[0] = string.Empty;
                    }

                    Item.SupportValue = newSupportValue;
                }
            }
        }

        public void UpdateCell(ControlViewModelItemBase item)
        {
            if (!(item is SupportSpecialViewModelItem supportTextItem))
                return;
            if (Item != null)
            {
                Item.PropertyChanged -= ItemOnPropertyChanged;
            }
            Item = supportTextItem;
            Item.PropertyChanged += ItemOnPropertyChanged;
            // The label texts are fixed strings and are not taken from the item.
            LabelTextDeviceName.Text = "Device Name";
            LabelTextXmlName.Text = "XML Name";

            // The edit texts are refilled only when both entries exist; with fewer entries they
            // keep their current text.
            if (Item.SupportValue.Count >= 2)
            {
                EditTextDeviceName.Text = Item.SupportValue[0];
                EditTextXmlName.Text = Item.SupportValue[1];
            }
        }
    }
}
