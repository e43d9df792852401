using System;
using System.Collections.Generic;
using System.Linq;
using RalriRa.ViewModels.ViewModelItems;
using Xamarin.Forms;

namespace RalriRa.CustomListView
{
    /// <summary>
    /// List of support items that the platform renders with native cells from Items.
    /// </summary>
    public class NativeListView : ListView
    {
        public static readonly BindableProperty ItemsProperty =
            BindableProperty.Create(nameof(Items), typeof(IEnumerable<ControlViewModelItemBase>), typeof(NativeListView), Enumerable.Empty<ControlViewModelItemBase>());

        public event EventHandler<ControlViewModelItemBase> ScrollToItemCalled;

        public IEnumerable<ControlViewModelItemBase> Items
        {
            get => (IEnumerable<ControlViewModelItemBase>)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        public void ScrollToItem(ControlViewModelItemBase item)
        {
            ScrollToItemCalled?.Invoke(this, item);
        }

        /// <summary>
        /// A tap on a native row; selecting raises ItemSelected.
        /// </summary>
        public void NotifyItemSelected(ControlViewModelItemBase item)
        {
            SelectedItem = item;
        }
    }
}
