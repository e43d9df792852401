// Stand-in for the Xamarin.Forms Android platform: the activity that loads the app, the "screen" that follows the pages shown (logged) with their exported renderers, alerts answered through a hook, and the list view renderer.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.OS;
using Android.Views;
using Xamarin.Forms.Internals;
using AListView = Android.Widget.ListView;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Sends the app's OnStart on the first start, OnSleep on each stop and OnResume when it comes
    /// back after a stop.
    /// </summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private Application _application;
        private bool _started;
        private bool _stopped;

        protected void LoadApplication(Application application)
        {
            _application = application;
            Platform.Load(this, application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!_started)
            {
                _started = true;
                _application?.SendStart();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (_stopped)
            {
                _stopped = false;
                _application?.SendResume();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            _stopped = true;
            _application?.SendSleep();
        }
    }

    /// <summary>
    /// The screen: shows Application.MainPage (with MasterDetailPage.Master and Detail and
    /// NavigationPage.CurrentPage), the modal stack and the popups; each page shown is logged, platform
    /// enabled and sent Appearing, and gets renderers for its elements that have an exported renderer.
    /// A page that leaves is sent Disappearing.
    /// </summary>
    public static class Platform
    {
        private static readonly List<string> Entries = new List<string>();
        private static readonly object Sync = new object();
        private static readonly List<Page> Popups = new List<Page>();
        private static readonly HashSet<Page> Followed = new HashSet<Page>();
        private static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> Renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();
        private static List<Page> _shown = new List<Page>();
        private static Context _context;
        private static Application _application;
        private static bool _refreshing;
        private static bool _refreshAgain;

        /// <summary>
        /// Everything logged so far (pages shown, alerts, toasts, intents, lifecycle calls).
        /// </summary>
        public static IReadOnlyList<string> Log
        {
            get
            {
                lock (Entries)
                {
                    return Entries.ToArray();
                }
            }
        }

        /// <summary>
        /// Answers alerts and action sheets as the user: gets title, message (null for an action
        /// sheet) and the buttons, returns the text of the button to press. Without it, or when it
        /// returns null, the cancel button is pressed.
        /// </summary>
        public static Func<string, string, string[], string> DialogAnswer { get; set; }

        public static IVisualElementRenderer GetRenderer(VisualElement element) => Renderers.TryGetValue(element, out var renderer) ? renderer : null;

        /// <summary>
        /// For a popup library: a popup page is shown over the others until HidePopup.
        /// </summary>
        public static void ShowPopup(Page page)
        {
            lock (Sync)
            {
                Popups.Add(page);
            }
            Refresh();
        }

        public static void HidePopup(Page page)
        {
            lock (Sync)
            {
                Popups.Remove(page);
            }
            Refresh();
        }

        internal static void WriteLog(string text)
        {
            lock (Entries)
            {
                Entries.Add(text);
            }
            Console.WriteLine("[Android] " + text);
        }

        internal static void Load(Context context, Application application)
        {
            lock (Sync)
            {
                if (_application != null)
                {
                    _application.PropertyChanged -= OnApplicationPropertyChanged;
                    _application.ModalPushed -= OnModalChanged;
                    _application.ModalPopped -= OnModalChanged;
                }
                _context = context;
                _application = application;
                application.PropertyChanged += OnApplicationPropertyChanged;
                application.ModalPushed += OnModalChanged;
                application.ModalPopped += OnModalChanged;
            }
            MessagingCenter.Unsubscribe<Page, AlertArguments>(Sync, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(Sync, Page.ActionSheetSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(Sync, Page.AlertSignalName, (page, args) =>
            {
                var buttons = new[] { args.Accept, args.Cancel }.Where(x => x != null).ToArray();
                Answer($"Alert \"{args.Title}\": {args.Message}", args.Title, args.Message, buttons, answer => args.SetResult(answer != null && answer == args.Accept));
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Sync, Page.ActionSheetSignalName, (page, args) =>
            {
                var buttons = args.Buttons.Concat(new[] { args.Destruction, args.Cancel }).Where(x => x != null).ToArray();
                Answer($"ActionSheet \"{args.Title}\"", args.Title, null, buttons, answer => args.SetResult(answer ?? args.Cancel));
            });
            Refresh();
        }

        // The answer comes on the main thread, as a tap would.
        private static void Answer(string text, string title, string message, string[] buttons, Action<string> setResult)
        {
            MainLooper.Post(() =>
            {
                var answer = DialogAnswer?.Invoke(title, message, buttons);
                WriteLog($"{text} [{string.Join("|", buttons)}] -> {answer ?? "cancel"}");
                setResult(answer);
            });
        }

        private static void OnApplicationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage))
            {
                Refresh();
            }
        }

        private static void OnModalChanged(object sender, EventArgs e) => Refresh();

        private static void OnContainerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MasterDetailPage.Master) || e.PropertyName == nameof(MasterDetailPage.Detail) || e.PropertyName == nameof(NavigationPage.CurrentPage))
            {
                Refresh();
            }
        }

        // A change made while pages are being shown (e.g. navigation in OnAppearing) is shown after.
        private static void Refresh()
        {
            lock (Sync)
            {
                if (_refreshing)
                {
                    _refreshAgain = true;
                    return;
                }
                _refreshing = true;
                try
                {
                    do
                    {
                        _refreshAgain = false;
                        var pages = new List<Page>();
                        AddShown(pages, _application?.MainPage);
                        foreach (var page in (_application?.NavigationProxy.ModalStack ?? new Page[0]).Concat(Popups))
                        {
                            AddShown(pages, page);
                        }
                        var left = _shown.Except(pages).Reverse().ToList();
                        var added = pages.Except(_shown).ToList();
                        _shown = pages;
                        left.ForEach(x => x.SendDisappearing());
                        added.ForEach(Show);
                    } while (_refreshAgain);
                }
                finally
                {
                    _refreshing = false;
                }
            }
        }

        private static void AddShown(List<Page> pages, Page page)
        {
            if (page == null)
            {
                return;
            }
            pages.Add(page);
            if (page is MasterDetailPage masterDetailPage)
            {
                AddShown(pages, masterDetailPage.Master);
                AddShown(pages, masterDetailPage.Detail);
            }
            else if (page is NavigationPage navigationPage)
            {
                AddShown(pages, navigationPage.CurrentPage);
            }
        }

        private static void Show(Page page)
        {
            page.IsPlatformEnabled = true;
            WriteLog($"Page shown: {page.GetType().Name} \"{page.Title}\"");
            if (Followed.Add(page))
            {
                if (page is MasterDetailPage || page is NavigationPage)
                {
                    page.PropertyChanged += OnContainerPropertyChanged;
                }
                else
                {
                    page.DescendantAdded += (sender, e) => Render(e.Element);
                    Render(page);
                }
            }
            page.SendAppearing();
        }

        private static void Render(Element element)
        {
            if (element is VisualElement visualElement && !Renderers.TryGetValue(visualElement, out _))
            {
                var rendererType = Registrar.Registered.GetHandlerType(visualElement.GetType());
                if (rendererType != null && Activator.CreateInstance(rendererType, _context) is IVisualElementRenderer renderer)
                {
                    Renderers.Add(visualElement, renderer);
                    visualElement.IsPlatformEnabled = true;
                    renderer.SetElement(visualElement);
                }
            }
            foreach (var child in element.LogicalChildren.ToList())
            {
                Render(child);
            }
        }
    }

    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }
        void SetElement(VisualElement element);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    /// <summary>
    /// Its Control is an Android ListView with one header view, as on a phone, so row positions in
    /// ItemClick start at 1. Element property changes reach OnElementPropertyChanged.
    /// </summary>
    public class ListViewRenderer : ViewGroup, IVisualElementRenderer
    {
        public ListViewRenderer(Context context) : base(context)
        {
        }

        public ListView Element { get; private set; }
        public AListView Control { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        public void SetElement(VisualElement element)
        {
            var oldElement = Element;
            if (oldElement != null)
            {
                oldElement.PropertyChanged -= OnElementPropertyChanged;
            }
            Element = (ListView)element;
            if (Element != null)
            {
                Element.PropertyChanged += OnElementPropertyChanged;
            }
            OnElementChanged(new ElementChangedEventArgs<ListView>(oldElement, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            if (e.NewElement != null && Control == null)
            {
                // Only one header view is added and no adapter is set, unlike the Xamarin.Forms
                // renderer, which also adds a footer view and gives the list its own adapter over
                // the element's items; here the list has no rows until Control.Adapter is set.
                Control = new AListView(Context);
                Control.AddHeaderView(new global::Android.Views.View(Context));
                AddView(Control);
            }
        }

        /// <summary>
        /// Empty in this stub, so a call to the base does nothing, unlike the Xamarin.Forms
        /// renderer, which updates the native list here when properties such as the header, footer,
        /// row height or pull to refresh change.
        /// </summary>
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }
}
