// The launcher of the Android stand-in: the foreground screen as text, one widget a line, actionable ones numbered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Refractored.FabControl;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AButton = Android.Widget.Button;
using ACompoundButton = Android.Widget.CompoundButton;
using AEditText = Android.Widget.EditText;
using AListView = Android.Widget.ListView;
using ASpinner = Android.Widget.Spinner;
using ATextView = Android.Widget.TextView;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;
using AViewStates = Android.Views.ViewStates;

namespace RalriRa.Launcher
{
    /// <summary>
    /// What a command can do with a widget.
    /// </summary>
    [Flags]
    internal enum Acts
    {
        None = 0,
        Tap = 1,
        Hold = 2,
        Enter = 4,
        Toggle = 8,
        Pick = 16,
        Slide = 32
    }

    /// <summary>
    /// One widget, row or container of the screen.
    /// </summary>
    internal sealed class Node
    {
        public Node Parent;
        public readonly List<Node> Children = new List<Node>();
        public string Line;   // printed text; null for a container that is not printed
        public string Text;   // what a target's text is matched against
        public object Widget; // a Forms element, a cell or an Android view
        public object List;   // the list of a row
        public int Row = -1;
        public Acts Acts;
        public int Number;
        public bool IsContainer;
        public bool IsDisabled;
        public bool IsPlain;  // a container printed by its type only
        public bool Absorbs;  // the screen's root or a row: takes a plain container's children as its own

        public bool IsRow => List != null;

        public IEnumerable<Node> Descendants() => Children.SelectMany(x => new[] { x }.Concat(x.Descendants()));

        public string AllText => string.Join(" ", new[] { Text }.Concat(Descendants().Select(x => x.Text)).Where(x => !string.IsNullOrEmpty(x)));

        public bool IsInside(Node other)
        {
            for (var node = Parent; node != null; node = node.Parent)
            {
                if (node == other)
                {
                    return true;
                }
            }
            return false;
        }

        public void Add(Node child)
        {
            if (child == null)
            {
                return;
            }
            foreach (var node in Absorbs && child.IsPlain ? child.Children.ToList() : new List<Node> { child })
            {
                node.Parent = this;
                Children.Add(node);
            }
        }
    }

    /// <summary>
    /// Taken on the main thread: the top popup, else the top modal page, else the main page (its side
    /// menu when presented, else its detail; a navigation page's current page).
    /// </summary>
    internal sealed class Screen
    {
        private static readonly FieldInfo ClickField = typeof(AView).GetField("Click", BindingFlags.Instance | BindingFlags.NonPublic);

        public Page Page;
        public Node Root;
        public List<Node> Numbered = new List<Node>();
        public string Text;

        public static Page Foreground(out string kind)
        {
            kind = "";
            var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
            if (popup != null)
            {
                kind = "popup ";
                return popup;
            }
            var mainPage = Application.Current?.MainPage;
            var page = mainPage?.Navigation.ModalStack.LastOrDefault() ?? mainPage;
            while (true)
            {
                switch (page)
                {
                    case FlyoutPage flyoutPage:
                        kind = flyoutPage.IsPresented ? "menu " : kind;
                        page = flyoutPage.IsPresented ? flyoutPage.Flyout : flyoutPage.Detail;
                        break;
                    case NavigationPage navigationPage:
                        page = navigationPage.CurrentPage;
                        break;
                    default:
                        return page;
                }
            }
        }

        /// <summary>
        /// Builds the rows of a page that is not in front, as a phone lays out the closed side menu.
        /// </summary>
        public static void Lay(Page page)
        {
            foreach (var child in page.LogicalChildren)
            {
                Visit(child);
            }
        }

        public static Screen Take()
        {
            var screen = new Screen { Page = Foreground(out var kind) };
            screen.Root = new Node { IsContainer = true, Absorbs = true };
            if (screen.Page != null)
            {
                foreach (var child in screen.Page.LogicalChildren)
                {
                    screen.Root.Add(Visit(child));
                }
            }
            var text = new StringBuilder($"=== {kind}{screen.Page?.GetType().Name ?? "(no page)"} \"{screen.Page?.Title}\" ===\n");
            foreach (var child in screen.Root.Children)
            {
                screen.Print(child, 0, text);
            }
            screen.Text = text.ToString().TrimEnd();
            return screen;
        }

        private void Print(Node node, int depth, StringBuilder text)
        {
            if (node.Line != null)
            {
                if (node.Acts != Acts.None)
                {
                    Numbered.Add(node);
                    node.Number = Numbered.Count;
                }
                text.Append(new string(' ', 2 * depth)).Append(node.Number > 0 ? $"#{node.Number} " : "").Append(node.Line).Append('\n');
                depth++;
            }
            foreach (var child in node.Children)
            {
                Print(child, depth, text);
            }
        }

        private static Node Visit(Element element)
        {
            if (element is VisualElement visualElement && !visualElement.IsVisible)
            {
                return null;
            }
            if (element is VisualElement rendered && Platform.GetRenderer(rendered) is AView nativeView)
            {
                return VisitNative(nativeView);
            }
            var node = new Node { Widget = element };
            switch (element)
            {
                case Label label:
                    node.Line = node.Text = label.FormattedText?.ToString() ?? label.Text;
                    break;
                case Button button:
                    node.Text = string.IsNullOrEmpty(button.Text) ? File(button.ImageSource) : button.Text;
                    node.Line = $"[{node.Text}]";
                    node.Acts = Acts.Tap;
                    break;
                case ImageButton imageButton:
                    node.Text = File(imageButton.Source);
                    node.Line = $"[{node.Text}]";
                    node.Acts = Acts.Tap;
                    break;
                case Image image:
                    node.Text = File(image.Source);
                    node.Line = $"({node.Text})";
                    break;
                case Entry _:
                case Editor _:
                    var input = (InputView)element;
                    node.Text = $"{input.Placeholder} {input.Text}";
                    node.Line = $"{input.Placeholder}: \"{input.Text}\"";
                    node.Acts = Acts.Enter;
                    break;
                case Switch toggle:
                    node.Line = toggle.IsToggled ? "{on}" : "{off}";
                    node.Acts = Acts.Toggle | Acts.Tap;
                    break;
                case Picker picker:
                    node.Text = picker.Title;
                    node.Line = (string.IsNullOrEmpty(picker.Title) ? "" : picker.Title + ": ") +
                                $"<{(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "")}> of {string.Join("|", picker.Items)}";
                    node.Acts = Acts.Pick;
                    break;
                case Slider slider:
                    node.Line = $"{slider.Minimum}..{slider.Value}..{slider.Maximum}";
                    node.Acts = Acts.Slide;
                    break;
                case ActivityIndicator indicator:
                    if (!indicator.IsRunning)
                    {
                        return null;
                    }
                    node.Line = "(busy)";
                    break;
                case FloatingActionButtonView fab:
                    node.Text = "fab " + fab.ImageName;
                    node.Line = $"[fab {fab.ImageName}]";
                    node.Acts = Acts.Tap;
                    break;
                case ListView list:
                    return VisitList(list);
                default:
                    node.IsContainer = true;
                    foreach (var child in element.LogicalChildren)
                    {
                        node.Add(Visit(child));
                    }
                    break;
            }
            if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            {
                node.Acts |= Acts.Tap;
                node.Line = (node.Line ?? element.GetType().Name) + " tap";
            }
            return Finish(node, element.GetType().Name, (element as VisualElement)?.IsEnabled ?? true);
        }

        // Rows are built from the list's template as the platform does, each with its item as BindingContext.
        private static Node VisitList(ListView list)
        {
            var node = new Node { Widget = list, IsContainer = true, Line = "ListView" + (list.IsRefreshing ? " (refreshing)" : list.IsPullToRefreshEnabled ? " (pull to refresh)" : "") };
            var cells = list.TemplatedItems;
            // Every item of the list gets a row here, even those far down, while an Android list
            // lays out only the rows in view. The native list walked in VisitNative shows that
            // narrower set.
            for (var index = 0; index < cells.Count; index++)
            {
                var cell = cells[index];
                var row = new Node { Widget = cell, List = list, Row = index, IsContainer = true, Absorbs = true, Text = $"row {index}" };
                row.Line = row.Text + (list.SelectedItem != null && Equals(list.SelectedItem, cell.BindingContext) ? " (selected)" : "");
                row.Acts = Acts.Tap | (cell.ContextActions.Count > 0 ? Acts.Hold : Acts.None);
                switch (cell)
                {
                    case ViewCell viewCell when viewCell.View != null:
                        row.Add(Visit(viewCell.View));
                        break;
                    case TextCell textCell:
                        row.Add(new Node { Line = $"{textCell.Text} {textCell.Detail}".Trim(), Text = $"{textCell.Text} {textCell.Detail}" });
                        break;
                }
                if (cell.ContextActions.Count > 0)
                {
                    row.Add(new Node { Line = "...menu: " + string.Join("|", cell.ContextActions.Select(x => x.Text)) });
                }
                node.Add(Finish(row, null, cell.IsEnabled));
            }
            if (cells.Count == 0)
            {
                node.Line += " (empty)";
            }
            return node;
        }

        // The Android views of a renderer; a list shows the rows it has laid out.
        private static Node VisitNative(AView view)
        {
            if (view.Visibility != AViewStates.Visible)
            {
                return null;
            }
            var node = new Node { Widget = view };
            var clickable = ClickField?.GetValue(view) != null;
            switch (view)
            {
                case AListView list:
                    var count = list.Adapter?.Count ?? 0;
                    var first = list.FirstVisiblePosition;
                    node.IsContainer = true;
                    node.Line = "ListView" + (count == 0 ? " (empty)" : count > list.ChildCount ? $" (rows {first}..{first + list.ChildCount - 1} of {count} laid out)" : "");
                    for (var index = 0; index < list.ChildCount; index++)
                    {
                        var row = new Node { Widget = list.GetChildAt(index), List = list, Row = first + index, IsContainer = true, Absorbs = true, Acts = Acts.Tap };
                        row.Line = row.Text = $"row {row.Row}";
                        row.Add(VisitNative(list.GetChildAt(index)));
                        node.Add(row);
                    }
                    return node;
                case ASpinner spinner:
                    var options = Options(spinner);
                    node.Line = $"<{(spinner.SelectedItemPosition >= 0 ? options[spinner.SelectedItemPosition] : "")}> of {string.Join("|", options)}";
                    node.Acts = Acts.Pick;
                    break;
                case AEditText editText:
                    node.Text = editText.Text;
                    node.Line = $"\"{editText.Text}\"_";
                    node.Acts = Acts.Enter;
                    break;
                case ACompoundButton compoundButton:
                    node.Text = compoundButton.Text;
                    node.Line = $"{compoundButton.Text} {(compoundButton.Checked ? "{on}" : "{off}")}".Trim();
                    node.Acts = Acts.Toggle | Acts.Tap;
                    break;
                case AButton button:
                    node.Text = button.Text;
                    node.Line = $"[{button.Text}]";
                    node.Acts = Acts.Tap;
                    break;
                case ATextView textView:
                    node.Line = node.Text = textView.Text;
                    node.Acts = clickable ? Acts.Tap : Acts.None;
                    break;
                case AViewGroup group:
                    node.IsContainer = true;
                    for (var index = 0; index < group.ChildCount; index++)
                    {
                        node.Add(VisitNative(group.GetChildAt(index)));
                    }
                    break;
                default:
                    node.Line = clickable ? "(view)" : null;
                    node.Acts = clickable ? Acts.Tap : Acts.None;
                    break;
            }
            return Finish(node, view.GetType().Name, view.Enabled);
        }

        /// <summary>
        /// The texts of a spinner's items, as its adapter shows them.
        /// </summary>
        public static List<string> Options(ASpinner spinner) =>
            Enumerable.Range(0, spinner.Adapter?.Count ?? 0).Select(x => (spinner.Adapter.GetView(x, null, spinner) as ATextView)?.Text ?? "").ToList();

        // Empty widgets and containers are left out; a container is printed (by its type) only when it groups several.
        private static Node Finish(Node node, string name, bool enabled)
        {
            if (node.IsContainer && !node.IsRow && node.Acts == Acts.None)
            {
                if (node.Children.Count <= 1)
                {
                    return node.Children.FirstOrDefault();
                }
                node.Line = name;
                node.IsPlain = true;
            }
            if (string.IsNullOrEmpty(node.Line) && node.Acts == Acts.None)
            {
                return null;
            }
            node.Line = node.Line?.Replace("\r", "").Replace('\n', ' ');
            if (!enabled && node.Acts != Acts.None)
            {
                node.Acts = Acts.None;
                node.IsDisabled = true;
                node.Line += " (disabled)";
            }
            return node;
        }

        private static string File(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file:
                    return file.File;
                case UriImageSource uri:
                    return uri.Uri?.ToString();
                default:
                    return source?.GetType().Name ?? "";
            }
        }
    }
}
