/*
 * Shows a Xamarin.Forms NativeListView as a native Android ListView backed by
 * NativeAndroidListViewAdapter. When the element changes, handlers are moved from the old element
 * to the new one, and the adapter is built from an array snapshot of Items. Each later change of
 * the Items property replaces the adapter. Scroll requests from the element become a native row
 * selection by the item's index, and row clicks are reported back to the element as the matching
 * item.
 */
using System.ComponentModel;
using System.Linq;
using Android.Content;
using Android.Widget;
using RalriRa.CustomListView;
using RalriRa.Droid.ListViews;
using RalriRa.ViewModels.ViewModelItems;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ListView = Xamarin.Forms.ListView;

[assembly: ExportRenderer(typeof(NativeListView), typeof(NativeAndroidListViewRenderer))]

namespace RalriRa.Droid.ListViews
{
    /// <summary>
    /// Android ListView render into a native Android ListView View
    /// </summary>
    public class NativeAndroidListViewRenderer : ListViewRenderer
    {
        private readonly Context _context;

        public NativeAndroidListViewRenderer(Context context) : base(context)
        {
            _context = context;
        }
        
        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);
            
            if (e.OldElement != null)
            {
                // Unhooked before the new element hooks them again, so a reused native control
                // does not run the click or scroll handler twice for one event.
                Control.ItemClick -= OnItemClick;
                ((NativeListView)e.OldElement).ScrollToItemCalled -= ListView_ScrollToRequested;
            }

            if (e.NewElement != null)
            {
                // The adapter holds a copy of Items, so later edits reach the list only through
                // the Items property change below.
                Control.Adapter = new NativeAndroidListViewAdapter((Context as Android.App.Activity), (Element as NativeListView)?.Items.ToArray());
                Control.ItemClick += OnItemClick;
            }

            //to jump acting with Items
            if (Element is NativeListView listView)
            {
                listView.ScrollToItemCalled += ListView_ScrollToRequested;
            }

        }

        private void ListView_ScrollToRequested(object? sender, ControlViewModelItemBase controlViewModelItemBase)
        {
            // The list is moved to the requested item's row on the UI thread; an item not in the
            // list leaves it where it is.
            var pos = ((NativeListView)Element).Items.ToList().IndexOf(controlViewModelItemBase);
            if (pos < 0)
            {
                pos = Control.FirstVisiblePosition;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                Control.SetSelection(pos);
            });

        }

        /// <summary>
        /// The clicked row's position, less one, picks the item reported back to the element.
        /// </summary>
        private void OnItemClick(object? sender, AdapterView.ItemClickEventArgs e)
        {
            ((NativeListView)Element).NotifyItemSelected(((NativeListView)Element).Items.ToList()[e.Position-1]);
        }

        protected override void OnElementPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == NativeListView.ItemsProperty.PropertyName)
            {
                if (!(Element is NativeListView nativeListView))
                {
                    return;
                }
                // A fresh adapter starts with an empty cell cache, so every visible row is
                // inflated again.
                Control.Adapter = new NativeAndroidListViewAdapter(_context as Android.App.Activity, nativeListView.Items.ToArray());
            }
        }
    }
}
