using System.Linq;
using Android.App;
using Android.Views;
using Android.Widget;
using RalriRa.Droid.Cells;
using RalriRa.ViewModels.ViewModelItems;

namespace RalriRa.Droid.ListViews
{
    /// <summary>
    /// Custom adapter with efficient scrolling and caching
    /// </summary>
    public class NativeAndroidListViewAdapter : BaseAdapter<ControlViewModelItemBase>
    {
        /// <summary>
        /// List with items
        /// </summary>
        private readonly System.Collections.Generic.List<ControlViewModelItemBase> _items; 
        
        /// <summary>
        /// List with all cells
        /// </summary>
        private readonly System.Collections.Generic.List<INativeCell> _cells; 

        /// <summary>
        /// Android Activity
        /// </summary>
        private readonly Activity _context;

        /// <summary>
        /// Items are copied. Later changes to the source array do not reach this adapter.
        /// </summary>
        public NativeAndroidListViewAdapter(Activity context, ControlViewModelItemBase[]? items)
        {
            _context = context;
            _items = items.ToList();
            // Holds one wrapper per inflated view. A recycled view is mapped back to its wrapper
            // by reference through ViewItem.
            _cells = new System.Collections.Generic.List<INativeCell>();
        }

        /// <summary>
        /// Return the id of the selected item
        /// </summary>
        /// <param name="position">Position in list</param>
        /// <returns>Position in list as long</returns>
        public override long GetItemId(int position)
        {
            // The id is just the position, so it does not follow an item when the list contents
            // change.
            return position;
        }

        /// <summary>
        /// Returns a item by position
        /// </summary>
        /// <param name="position">Position in list</param>
        /// <returns>Item in list</returns>
        public override ControlViewModelItemBase this[int position] => _items[position];
        
        /// <summary>
        /// Return count of items
        /// </summary>
        public override int Count => _items.Count;

        /// <summary>
        /// One view type for each cell layout, so the list hands a row back only a view of its own
        /// layout and no view is dropped with its cell.
        /// </summary>
        public override int ViewTypeCount => 6;

        public override int GetItemViewType(int position)
        {
            switch (_items[position])
            {
                case SupportToggleViewModelItem _:
                    return 0;
                case SupportAnalogViewModelItem analog:
                    return analog.IsBitfield ? 1 : 2;
                case SupportMultistateViewModelItem _:
                    return 3;
                case SupportHeaderViewModelItem _:
                    return 4;
                default:
                    return 5;
            }
        }

        /// <summary>
        /// Returns a cell for the selected position
        /// </summary>
        /// <param name="position">selected position</param>
        /// <param name="convertView">view to update</param>
        /// <param name="parent">parent view</param>
        /// <returns>selected cell</returns>
        public override View GetView(int position, View? convertView, ViewGroup parent)
        {
            if (parent is ListView {FastScrollEnabled: false} listView)
            {
                listView.FastScrollEnabled = false;
            }

            if (parent is ListView androidListView)
            {
                // Set on every call so focusable widgets inside a row, such as toggles, can take
                // focus and input.
                androidListView.ItemsCanFocus = true;
                androidListView.Enabled = true;
            }
                        
            //
            // Digital Support Control Cell
            //
            var item = _items[position];
            // In each branch, convertView is reused only if its root id matches this item type's
            // layout. Otherwise a fresh view is inflated, so a row never shows another type's
            // layout.
            if (item is SupportToggleViewModelItem digitalSupportControlViewModelItem)
            {
                View digitalSupportControlCell;
                
                //reuse if possible
                if (convertView != null && convertView.Id == Resource.Id.NativeAndroidDigitalSupportControlCell)
                {
                    digitalSupportControlCell = convertView;
                    // Rebinds the wrapper of the recycled view to the item now at this position.
                    // If no wrapper is found, the view keeps its old contents.
                    _cells.FirstOrDefault(x => x.ViewItem == digitalSupportControlCell)?.UpdateCell(digitalSupportControlViewModelItem);
                }
                else //create a new one if item is not in list
                {
                    // Inflated without a parent, so the list view attaches it and sets its layout.
                    digitalSupportControlCell = _context.LayoutInflater.Inflate(Resource.Layout.NativeAndroidDigitalSupportControlCell, null);
                    // Every inflation adds a wrapper; as the list hands back only views of the row's
                    // type, each view it keeps is inflated once.
                    _cells.Add(new NativeAndroidDigitalSupportControlCell(digitalSupportControlCell, digitalSupportControlViewModelItem));
                    // Bound right after creation so a new row shows the item's current values.
                    _cells.FirstOrDefault(x => x.ViewItem == digitalSupportControlCell)?.UpdateCell(digitalSupportControlViewModelItem);
                }
                return digitalSupportControlCell;
            }

            //
            // Analog Support Control Cell
            //
            if (item is SupportAnalogViewModelItem analogSupportControlViewModelItem)
            {
                View analogSupportControlCell;

                //reuse if possible
                if (analogSupportControlViewModelItem.IsBitfield)
                {
                    if (convertView != null && convertView.Id == Resource.Id.NativeAndroidBitfieldSupportControlCell)
                    {
                        analogSupportControlCell = convertView;
                        _cells.FirstOrDefault(x => x.ViewItem == analogSupportControlCell)?.UpdateCell(analogSupportControlViewModelItem);
                    }
                    else //create a new one if item is not in list
                    {
                        analogSupportControlCell = _context.LayoutInflater.Inflate(Resource.Layout.NativeAndroidBitfieldSupportControlCell, null);
                        _cells.Add(new NativeAndroidBitfieldSupportControlCell(analogSupportControlCell, analogSupportControlViewModelItem));
                        // Same lookup-then-update as the other branches, finding the wrapper just
                        // added.
                        _cells.FirstOrDefault(x => x.ViewItem == analogSupportControlCell)?.UpdateCell(analogSupportControlViewModelItem);
                    }
                }
                else
                {
                
                    //reuse if possible
                    if (convertView != null && convertView.Id == Resource.Id.NativeAndroidAnalogSupportControlCell)
                    {
                        analogSupportControlCell = convertView;
                        _cells.FirstOrDefault(x => x.ViewItem == analogSupportControlCell)?.UpdateCell(analogSupportControlViewModelItem);
                    }
                    else //create a new one if item is not in list
                    {
                        analogSupportControlCell = _context.LayoutInflater.Inflate(Resource.Layout.NativeAndroidAnalogSupportControlCell, null);
                        _cells.Add(new NativeAndroidAnalogSupportControlCell(analogSupportControlCell, analogSupportControlViewModelItem));
                        _cells.FirstOrDefault(x => x.ViewItem == analogSupportControlCell)?.UpdateCell(analogSupportControlViewModelItem);
                    }
                }
                return analogSupportControlCell;
            }
            
            //
            // Multistate Support Control Cell
            //
            if (item is SupportMultistateViewModelItem multistateSupportControlViewModelItem)
            {
                View multistateSupportControlCell;

                //reuse if possible
                if (convertView != null && convertView.Id == Resource.Id.NativeAndroidMultistateSupportControlCell)
                {
                    multistateSupportControlCell = convertView;
                    _cells.FirstOrDefault(x => x.ViewItem == multistateSupportControlCell)?.UpdateCell(multistateSupportControlViewModelItem);
                }
                else //create a new one if item is not in list
                {
                    multistateSupportControlCell = _context.LayoutInflater.Inflate(Resource.Layout.NativeAndroidMultistateSupportControlCell, null);
                    _cells.Add(new NativeAndroidMultistateSupportControlCell(multistateSupportControlCell, multistateSupportControlViewModelItem));
                    _cells.FirstOrDefault(x => x.ViewItem == multistateSupportControlCell)?.UpdateCell(multistateSupportControlViewModelItem);
                }
                return multistateSupportControlCell;
            }
            
            //
            // Header Support Control Cell
            //
            if (item is SupportHeaderViewModelItem headerSupportControlViewModelItem)
            {
                View headerSupportControlCell;

                //reuse if possible
                if (convertView != null && convertView.Id == Resource.Id.NativeAndroidHeaderSupportControlCell)
                {
                    headerSupportControlCell = convertView;
                    _cells.FirstOrDefault(x => x.ViewItem == headerSupportControlCell)?.UpdateCell(headerSupportControlViewModelItem);
                }
                else //create a new one if item is not in list
                {
                    headerSupportControlCell = _context.LayoutInflater.Inflate(Resource.Layout.NativeAndroidHeaderSupportControlCell, null);
                    _cells.Add(new NativeAndroidHeaderSupportControlCell(headerSupportControlCell, headerSupportControlViewModelItem));
                    _cells.FirstOrDefault(x => x.ViewItem == headerSupportControlCell)?.UpdateCell(headerSupportControlViewModelItem);
                }
                return headerSupportControlCell;
            }

            //
            // Special Support Control Cell
            //
            if (item is SupportSpecialViewModelItem specialSupportControlViewModelItem)
            {
                View specialSupportControlCell;

                //reuse if possible
                if (convertView != null && convertView.Id == Resource.Id.NativeAndroidTextSupportControlCell)
                {
                    specialSupportControlCell = convertView;
                    _cells.FirstOrDefault(x => x.ViewItem == specialSupportControlCell)?.UpdateCell(specialSupportControlViewModelItem);
                }
                else //create a new one if item is not in list
                {
                    // Special items are rendered with the text cell layout and wrapper.
                    specialSupportControlCell = _context.LayoutInflater.Inflate(Resource.Layout.NativeAndroidTextSupportControlCell, null);
                    _cells.Add(new NativeAndroidTextSupportControlCell(specialSupportControlCell, specialSupportControlViewModelItem));
                    _cells.FirstOrDefault(x => x.ViewItem == specialSupportControlCell)?.UpdateCell(specialSupportControlViewModelItem);
                }
                return specialSupportControlCell;
            }

            return null;
        }
    }
}
