// Stand-in for Android (Android.Widget): text, buttons, switches, spinners, list views with adapters, and toasts (logged).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;
using AndroidPlatform = Xamarin.Forms.Platform.Android.Platform;

namespace Android.Widget
{
    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; } = string.Empty;
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class CompoundButton : Button
    {
        private bool _checked;

        public CompoundButton(Context context) : base(context)
        {
        }

        /// <summary>
        /// A change raises CheckedChange, whether set by code or by a tap.
        /// </summary>
        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value)
                {
                    return;
                }
                _checked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        /// <summary>
        /// A tap toggles the button, then raises Click.
        /// </summary>
        public override bool PerformClick()
        {
            Checked = !Checked;
            return base.PerformClick();
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public abstract class BaseAdapter
    {
        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);

        /// <summary>
        /// A list hands a row only a view made for a row of the same type.
        /// </summary>
        public virtual int ViewTypeCount => 1;

        public virtual int GetItemViewType(int position) => 0;
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    /// <summary>
    /// Shows each item's text in a TextView; the layout resources are not used.
    /// </summary>
    public class ArrayAdapter<T> : BaseAdapter<T>
    {
        private readonly Context _context;
        private readonly List<T> _objects;

        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects)
        {
            _context = context;
            _objects = objects.ToList();
        }

        public override int Count => _objects.Count;

        public override T this[int position] => _objects[position];

        public T GetItem(int position) => _objects[position];

        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView as TextView ?? new TextView(_context);
            view.Text = _objects[position]?.ToString();
            return view;
        }

        public void SetDropDownViewResource(int resource)
        {
        }
    }

    public class AdapterView : ViewGroup
    {
        public AdapterView(Context context) : base(context)
        {
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        /// <summary>
        /// A tap on a row: raises ItemClick. In a ListView the position counts the header views.
        /// </summary>
        public bool PerformItemClick(View view, int position, long id)
        {
            ItemClick?.Invoke(this, new ItemClickEventArgs(this, view, position, id));
            return ItemClick != null;
        }

        protected void OnItemSelected(int position, long id)
        {
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, null, position, id));
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemSelectedEventArgs : ItemClickEventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) : base(parent, view, position, id)
            {
            }
        }
    }

    /// <summary>
    /// As on Android, a selection is told (ItemSelected) at the next layout on the main thread, not
    /// within the call that made it, and only when it differs from the one last told of.
    /// </summary>
    public class Spinner : AdapterView
    {
        private BaseAdapter _adapter;
        private int _toldPosition = -1;

        public Spinner(Context context) : base(context)
        {
        }

        /// <summary>
        /// A new adapter selects its first item, which the next layout tells of.
        /// </summary>
        public BaseAdapter Adapter
        {
            get => _adapter;
            set
            {
                _adapter = value;
                SelectedItemPosition = value?.Count > 0 ? 0 : -1;
                _toldPosition = -1;
                RequestLayout();
            }
        }

        public int SelectedItemPosition { get; private set; } = -1;

        /// <summary>
        /// A pick, by code or by the user.
        /// </summary>
        public void SetSelection(int position)
        {
            if (position < 0 || position >= (_adapter?.Count ?? 0))
            {
                return;
            }
            SelectedItemPosition = position;
            RequestLayout();
        }

        private void RequestLayout()
        {
            Post(new Java.Lang.Runnable(() =>
            {
                if (SelectedItemPosition >= 0 && SelectedItemPosition != _toldPosition)
                {
                    _toldPosition = SelectedItemPosition;
                    OnItemSelected(SelectedItemPosition, _adapter.GetItemId(SelectedItemPosition));
                }
            }));
        }
    }

    /// <summary>
    /// Rows are laid out on the main thread after an adapter is set or the list is scrolled
    /// (SetSelection): the VisibleRows rows from FirstVisiblePosition on are asked from the adapter,
    /// and the views of rows laid out before are kept and handed back as convertView to rows of
    /// their view type.
    /// </summary>
    public class ListView : AdapterView
    {
        public const int VisibleRows = 8;
        private readonly List<View> _scrap = new List<View>();
        private readonly Dictionary<View, int> _viewTypes = new Dictionary<View, int>();
        private BaseAdapter _adapter;
        private bool _layoutPending;

        public ListView(Context context) : base(context)
        {
        }

        public BaseAdapter Adapter
        {
            get => _adapter;
            set
            {
                // Views of another adapter are not reused.
                RemoveAllViews();
                _scrap.Clear();
                _viewTypes.Clear();
                _adapter = value;
                RequestLayout();
            }
        }

        public bool FastScrollEnabled { get; set; }
        public bool ItemsCanFocus { get; set; }
        public int FirstVisiblePosition { get; private set; }
        public int HeaderViewsCount { get; private set; }

        // Header views are counted in the positions of ItemClick, and not drawn.
        public void AddHeaderView(View view) => HeaderViewsCount++;

        public void SetSelection(int position)
        {
            FirstVisiblePosition = Math.Max(0, position);
            RequestLayout();
        }

        private void RequestLayout()
        {
            if (!_layoutPending)
            {
                _layoutPending = true;
                Post(new Java.Lang.Runnable(LayoutRows));
            }
        }

        private void LayoutRows()
        {
            _layoutPending = false;
            _scrap.AddRange(Enumerable.Range(0, ChildCount).Select(GetChildAt));
            RemoveAllViews();
            var count = _adapter?.Count ?? 0;
            FirstVisiblePosition = Math.Max(0, Math.Min(FirstVisiblePosition, count - VisibleRows));
            for (var position = FirstVisiblePosition; position < Math.Min(count, FirstVisiblePosition + VisibleRows); position++)
            {
                var type = _adapter.GetItemViewType(position);
                var recycled = _scrap.FirstOrDefault(x => _viewTypes[x] == type);
                _scrap.Remove(recycled);
                var row = _adapter.GetView(position, recycled, this);
                if (row != null)
                {
                    _viewTypes[row] = type;
                    AddView(row);
                }
            }
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    /// <summary>
    /// Show writes the text to the log.
    /// </summary>
    public class Toast
    {
        private readonly string _text;

        private Toast(string text)
        {
            _text = text;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() => AndroidPlatform.WriteLog("Toast: " + _text);
    }
}
