using System;
using Android.Views;
using Android.Widget;
using RalriRa.ViewModels.ViewModelItems;
using View = Android.Views.View;

namespace RalriRa.Droid.Cells
{
    /// <summary>
    /// A group header; a tap folds or unfolds the rows under it. Hidden headers take no row.
    /// </summary>
    internal class NativeAndroidHeaderSupportControlCell : INativeCell
    {
        public TextView HeaderText { get; set; }
        public View ViewItem { get; }
        public SupportHeaderViewModelItem Item { get; private set; }

        public NativeAndroidHeaderSupportControlCell(View viewItem, SupportHeaderViewModelItem item)
        {
            ViewItem = viewItem;
            Item = item;
            HeaderText = ViewItem?.FindViewById<TextView>(Resource.Id.textview_header);
            if (HeaderText != null)
            {
                HeaderText.Click += HeaderTextOnClick;
            }
        }

        private void HeaderTextOnClick(object sender, EventArgs eventArgs)
        {
            // The modules service is told and the list is built again with or without the rows.
            Item.Expanded = !Item.Expanded;
        }

        public void UpdateCell(ControlViewModelItemBase item)
        {
            if (!(item is SupportHeaderViewModelItem realItem))
                return;
            Item = realItem;
            HeaderText.Text = Item.Name;
            ViewItem.Visibility = Item.IsVisible ? ViewStates.Visible : ViewStates.Gone;
        }
    }
}
