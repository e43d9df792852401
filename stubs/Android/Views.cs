// Stand-in for Android (Android.Views, Android.Graphics, Android.Resource): views without pixels, and a LayoutInflater that builds them from the app's layout XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;

namespace Android
{
    public sealed class Resource
    {
        public sealed class Layout
        {
            public const int SimpleSelectableListItem = 0x0109001e;
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a = 255)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public static Color Transparent => new Color(0, 0, 0, 0);
        public static Color Black => new Color(0, 0, 0);
        public static Color White => new Color(255, 255, 255);
        public static Color Gray => new Color(128, 128, 128);
        public static Color LightGray => new Color(211, 211, 211);
    }
}

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public class View
    {
        public const int NoId = -1;

        // One view of the window has the focus at a time.
        private static View _focused;

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public int Id { get; set; } = NoId;
        public ViewStates Visibility { get; set; } = ViewStates.Visible;
        public bool Enabled { get; set; } = true;
        public bool IsFocused => _focused == this;

        public event EventHandler Click;
        public event EventHandler<FocusChangeEventArgs> FocusChange;

        /// <summary>
        /// Runs the runnable on the main thread.
        /// </summary>
        public bool Post(Java.Lang.Runnable action)
        {
            MainLooper.Post(action.Run);
            return true;
        }

        public T FindViewById<T>(int id) where T : View => (T)FindView(id);

        /// <summary>
        /// Android returns null for NoId; here a search for NoId matches the first view that has no
        /// id.
        /// </summary>
        internal virtual View FindView(int id) => Id == id ? this : null;

        /// <summary>
        /// A tap: raises Click.
        /// </summary>
        public virtual bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        /// <summary>
        /// Android refuses focus, returning false, to a view that is not focusable or not visible;
        /// this always takes it and returns true.
        /// </summary>
        public bool RequestFocus()
        {
            if (_focused != this)
            {
                _focused?.ClearFocus();
                _focused = this;
                FocusChange?.Invoke(this, new FocusChangeEventArgs(true));
            }
            return true;
        }

        /// <summary>
        /// Android then passes focus to the first focusable view; here no view is left focused.
        /// </summary>
        public void ClearFocus()
        {
            if (_focused == this)
            {
                _focused = null;
                FocusChange?.Invoke(this, new FocusChangeEventArgs(false));
            }
        }

        // Nothing is drawn.
        public void SetBackgroundColor(Color color)
        {
        }

        public void ScrollTo(int x, int y)
        {
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus)
            {
                HasFocus = hasFocus;
            }

            public bool HasFocus { get; }
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => _children.Count;

        /// <summary>
        /// Out of range this throws, where Android returns null.
        /// </summary>
        public View GetChildAt(int index) => _children[index];

        /// <summary>
        /// Android throws if the child already has a parent; here it is added again unchecked.
        /// </summary>
        public void AddView(View child) => _children.Add(child);

        public void RemoveAllViews() => _children.Clear();

        internal override View FindView(int id) => base.FindView(id) ?? _children.Select(x => x.FindView(id)).FirstOrDefault(x => x != null);
    }

    /// <summary>
    /// Builds views from the app's layouts. The app names its Resource class with
    /// [assembly: ResourceDesigner("Namespace.Resource", IsApplication = true)] and embeds each
    /// Resources/layout/Name.xml with LogicalName "layout/Name.xml". Each element becomes the view type
    /// of its name (Android.Widget, then Android.Views; any other name a ViewGroup if it has children,
    /// else a View), android:id="@+id/name" becomes Resource.Id.name and a plain android:text its Text.
    /// </summary>
    public class LayoutInflater
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        private readonly Context _context;

        public LayoutInflater(Context context)
        {
            _context = context;
        }

        /// <summary>
        /// With a root, the layout is added to it and the root is returned, as on Android.
        /// </summary>
        public View Inflate(int resource, ViewGroup root)
        {
            var resourceClass = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(x => x.GetCustomAttributes<ResourceDesignerAttribute>().Where(a => a.IsApplication).Select(a => x.GetType(a.FullName)))
                .FirstOrDefault(x => x != null) ?? throw new InvalidOperationException("No assembly names its Resource class with ResourceDesignerAttribute.");
            var name = resourceClass.GetNestedType("Layout")?.GetFields().FirstOrDefault(x => Equals(x.GetValue(null), resource))?.Name
                       ?? throw new InvalidOperationException($"Layout {resource} is not in {resourceClass}.Layout.");
            var assembly = resourceClass.Assembly;
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => string.Equals(x, $"layout/{name}.xml", StringComparison.OrdinalIgnoreCase))
                               ?? throw new InvalidOperationException($"Layout {name} is not embedded as layout/{name}.xml in {assembly.GetName().Name}.");
            XDocument document;
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                document = XDocument.Load(stream);
            }
            var view = Create(document.Root, resourceClass.GetNestedType("Id"), name);
            if (root == null)
            {
                return view;
            }
            root.AddView(view);
            return root;
        }

        private View Create(XElement element, Type ids, string layout)
        {
            // Android fails on an element whose class it can't load and resolves @ references;
            // here an unknown name becomes View or ViewGroup and only id and a plain text are
            // read.
            var typeName = element.Name.LocalName.Split('.').Last();
            var type = new[] { "Android.Widget.", "Android.Views." }.Select(x => typeof(View).Assembly.GetType(x + typeName))
                           .FirstOrDefault(x => x != null && typeof(View).IsAssignableFrom(x))
                       ?? (element.HasElements ? typeof(ViewGroup) : typeof(View));
            var view = (View)Activator.CreateInstance(type, _context);
            var id = (string)element.Attribute(AndroidNs + "id");
            if (id != null)
            {
                var idName = id.Substring(id.IndexOf('/') + 1);
                view.Id = (int)(ids?.GetField(idName)?.GetValue(null) ?? throw new InvalidOperationException($"Layout {layout}: id {idName} is not in Resource.Id."));
            }
            var text = (string)element.Attribute(AndroidNs + "text");
            if (text != null && !text.StartsWith("@") && view is Android.Widget.TextView textView)
            {
                textView.Text = text;
            }
            foreach (var child in element.Elements())
            {
                ((ViewGroup)view).AddView(Create(child, ids, layout));
            }
            return view;
        }
    }
}
