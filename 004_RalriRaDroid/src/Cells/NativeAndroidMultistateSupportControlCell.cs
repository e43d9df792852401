/*
 * Binds a reusable Android row to a SupportMultistateViewModelItem: a label, a spinner listing the
 * Text of each EnumValues entry, and a read-only text field. UpdateCell attaches the cell to a new
 * item and redraws it. The PropertyChanged handler pushes selection changes made on the model side
 * onto the views, and the spinner handler writes the user's picks back into Item.SelectedItem. The
 * spinner is shown when the item is enabled and the text field when it is not, so exactly one of
 * them displays the current value.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using CommonLib.Helper;
using RalriRa.ViewModels.ViewModelItems;
using View = Android.Views.View;

namespace RalriRa.Droid.Cells
{
    internal class NativeAndroidMultistateSupportControlCell : INativeCell
    {
        public TextView LabelText { get; set; }
        public EditText ValueText { get; set; }
        public Spinner Spinner { get; set; }
        public View ViewItem { get; }
        public SupportMultistateViewModelItem Item { get; private set; }

        public NativeAndroidMultistateSupportControlCell(View viewItem, SupportMultistateViewModelItem item)
        {
            ViewItem = viewItem;
            Item = item;
            // The constructor subscribes to the first item, and UpdateCell later moves that
            // subscription so only the current item updates the views.
            item.PropertyChanged += ItemOnPropertyChanged;
            LabelText = ViewItem?.FindViewById<TextView>(Resource.Id.textview_label);
            Spinner = ViewItem?.FindViewById<Spinner>(Resource.Id.spinner_single_selection);
            ValueText = ViewItem?.FindViewById<EditText>(Resource.Id.editText_value);
            if (Spinner != null)
            {
                Spinner.ItemSelected += SpinnerItemSelected;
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
            if (!(sender is SupportMultistateViewModelItem changedItem))
                return;
            if (propertyChangedEventArgs.PropertyName == nameof(SupportMultistateViewModelItem.SelectedItem))
            {
                // Post runs each update through the view's own message queue rather than on
                // whichever thread raised PropertyChanged. The handler is unhooked around
                // SetSelection so a selection set from the model is not routed through
                // SpinnerItemSelected, which writes to the model.
                Spinner.Post(new Java.Lang.Runnable(() =>
                {
                    Spinner.ItemSelected -= SpinnerItemSelected;
                    Spinner.SetSelection(changedItem.EnumValues.IndexOf(changedItem.SelectedItem));
                    Spinner.ItemSelected += SpinnerItemSelected;
                }));
                ValueText.Post(new Java.Lang.Runnable(() =>
                {
                    ValueText.Text = changedItem.SelectedItem?.Text;
                }));
            }
        }

        public void UpdateCell(ControlViewModelItemBase item)
        {
            if (!(item is SupportMultistateViewModelItem realItem))
                return;
            if (Item != null)
            {
                Item.PropertyChanged -= ItemOnPropertyChanged;
            }
            Item = realItem;
            Item.PropertyChanged += ItemOnPropertyChanged;
            LabelText.Text = Item.Label;
            // Adapter rows are the Text of each EnumValues entry in the same order, so a spinner
            // position equals the index in EnumValues.
            var adapter = new ArrayAdapter<string>(ViewItem.Context,
                Android.Resource.Layout.SimpleSelectableListItem,
                Item.EnumValues.Select(x => x.Text).ToList());
            adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSelectableListItem);
            Spinner.Adapter = adapter;
            Spinner.Visibility = Item.Enabled ? ViewStates.Visible : ViewStates.Gone;
            Spinner.ItemSelected -= SpinnerItemSelected;
            Spinner.SetSelection(Item.EnumValues.IndexOf(Item.SelectedItem));
            Spinner.ItemSelected += SpinnerItemSelected;
            // ValueText is visible only when the item is disabled, so it then appears as a
            // non-editable light-gray field.
            ValueText.Visibility = Item.Enabled ? ViewStates.Gone : ViewStates.Visible;
            ValueText.Text = Item.SelectedItem?.Text;
            ValueText.Enabled = Item.Enabled;
            ValueText.SetBackgroundColor(Item.Enabled ? Color.White : Color.LightGray);
        }

        /// <summary>
        /// Maps the picked position back into the list; for example, position 2 sets SelectedItem
        /// to EnumValues[2].
        /// </summary>
        private void SpinnerItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            Item.SelectedItem = Item.EnumValues[e.Position];
        }
    }
}
