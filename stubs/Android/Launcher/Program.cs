// The launcher of the Android stand-in: starts the app's main activity and lets a user, or a piped script, act on its screen.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Refractored.FabControl;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Activity = Android.App.Activity;
using ActivityAttribute = Android.App.ActivityAttribute;
using AEditText = Android.Widget.EditText;
using AListView = Android.Widget.ListView;
using ASpinner = Android.Widget.Spinner;
using AView = Android.Views.View;

namespace RalriRa.Launcher
{
    internal static class Program
    {
        private const string Usage =
            @"dotnet run --project stubs/Android/Launcher [-- --keep-going]; commands from stdin, one a line:
  show | help | quit               print the screen / this text / stop the app and exit
  tap T | hold T                   tap a button, image, row or view / long press a row (its first menu item)
  enter T = text | toggle T        type into an entry / flip a switch
  pick T = option | slide T = n    choose in a picker or spinner / move a slider
  refresh | menu | close | back    pull a list to refresh / open or close the side menu / back button
  scroll n                         scroll the page's Android list to its row n
  answer [button]                  queue the button for the next alert or action sheet (none: clear all)
  outside | pause | resume         tap beside the popup / send the app to sleep / bring it back
  wait text [s] | sleep ms         wait for text on the screen or in the log (10 s; quote text ending in a number)
T: #N of the last screen, or text in the widget (or in its row or container), or ""row or container text > T"".";

        private static readonly object Gate = new object();
        private static readonly ConcurrentQueue<string> Answers = new ConcurrentQueue<string>();
        private static bool _keepGoing;
        private static bool _stopped = true;
        private static string _failure;
        private static Activity _activity;
        private static Screen _printed;
        private static Page _shownPage;
        private static int _logChecked;
        private static int _logWaited;

        private static void Main(string[] args)
        {
            _keepGoing = args.Contains("--keep-going");
            // --app <path>: another activity assembly, to try the launcher without the app.
            var app = Array.IndexOf(args, "--app");
            var assembly = app >= 0 ? Assembly.LoadFrom(args[app + 1]) : Assembly.Load("RalriRa.Droid");
            var activityType = assembly.GetTypes().FirstOrDefault(x => typeof(Activity).IsAssignableFrom(x) && x.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (activityType == null)
            {
                Fail($"NOT FOUND: an activity with MainLauncher = true in {assembly.GetName().Name}", true);
            }
            PopupNavigation.Instance.Pushed += (sender, page) => Platform.ShowPopup(page);
            PopupNavigation.Instance.Popped += (sender, page) => Platform.HidePopup(page);
            Platform.DialogAnswer = Answer;

            lock (Gate)
            {
                _activity = (Activity)Activator.CreateInstance(activityType);
                Lifecycle(() => _activity.PerformCreate(null));
                Lifecycle(true);
                Print(true);
            }
            new Thread(WatchIdle) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length > 0 && !line.StartsWith("#"))
                {
                    lock (Gate)
                    {
                        Console.WriteLine("> " + line);
                        Execute(line);
                    }
                }
            }
            Quit();
        }

        private static void Execute(string line)
        {
            var verb = line.Split(' ')[0].ToLowerInvariant();
            var rest = line.Substring(verb.Length).Trim();
            var equals = (rest + " ").IndexOf(" = ", StringComparison.Ordinal);
            var target = equals >= 0 ? rest.Substring(0, equals) : rest;
            var value = equals >= 0 && equals + 3 < rest.Length ? rest.Substring(equals + 3) : "";
            switch (verb)
            {
                case "help":
                    Console.WriteLine(Usage);
                    return;
                case "show":
                    Print(true);
                    return;
                case "quit":
                    Quit();
                    return;
                case "answer":
                    if (rest.Length == 0)
                    {
                        Answers.Clear();
                    }
                    else
                    {
                        Answers.Enqueue(rest);
                    }
                    Console.WriteLine($"(answers: {string.Join(", ", Answers)})");
                    return;
                case "sleep":
                    Watch(int.TryParse(rest, out var milliseconds) ? milliseconds : 0, null);
                    break;
                case "wait":
                    Wait(rest);
                    break;
                case "tap":
                    Act(target, Acts.Tap, Tap);
                    break;
                case "hold":
                    // On Android a long press only opens the row's context menu and waits for a
                    // choice. This command runs the first menu item at once.
                    Act(target, Acts.Hold, node => ((IMenuItemController)((Cell)node.Widget).ContextActions.First()).Activate());
                    break;
                case "enter":
                    Act(target, Acts.Enter, node => Enter(node.Widget, value));
                    break;
                case "toggle":
                    Act(target, Acts.Toggle, Tap);
                    break;
                case "pick":
                    Act(target, Acts.Pick, node => Pick(node.Widget, value));
                    break;
                case "slide":
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    {
                        Fail("NOT A NUMBER: " + value);
                        break;
                    }
                    Act(target, Acts.Slide, node => ((Slider)node.Widget).Value = number);
                    break;
                case "refresh":
                    var list = OnMain(() => Screen.Take().Root.Descendants().Select(x => x.Widget).OfType<ListView>()
                        .FirstOrDefault(x => x.IsPullToRefreshEnabled && x.RefreshAllowed && !x.IsRefreshing));
                    if (list == null)
                    {
                        Fail("NOT FOUND: a list to refresh");
                        break;
                    }
                    Run(() =>
                    {
                        list.IsRefreshing = true;
                        list.SendRefreshing();
                    });
                    break;
                case "scroll":
                    var rows = OnMain(() => Screen.Take().Root.Descendants().Select(x => x.Widget).OfType<AListView>().FirstOrDefault());
                    if (rows == null || !int.TryParse(rest, out var row))
                    {
                        Fail("NOT FOUND: an Android list to scroll");
                        break;
                    }
                    Run(() => rows.SetSelection(row));
                    break;
                case "menu":
                case "close":
                    var flyoutPage = OnMain(() => Application.Current?.MainPage as FlyoutPage);
                    if (flyoutPage == null)
                    {
                        Fail("NOT FOUND: a side menu");
                        break;
                    }
                    Run(() =>
                    {
                        Screen.Lay(flyoutPage.Flyout);
                        flyoutPage.IsPresented = verb == "menu";
                    });
                    break;
                case "back":
                    if (!OnMain(() => Application.Current.MainPage.SendBackButtonPressed()))
                    {
                        // Not handled: Android moves the app to the background.
                        Console.WriteLine("(back not handled: the app goes to the background; 'resume' brings it back)");
                        Lifecycle(false);
                    }
                    break;
                case "outside":
                    var popup = OnMain(() => PopupNavigation.Instance.PopupStack.LastOrDefault());
                    if (popup == null)
                    {
                        Fail("NOT FOUND: a popup");
                        break;
                    }
                    Run(popup.SendBackgroundClick);
                    break;
                case "pause":
                case "resume":
                    Lifecycle(verb == "resume");
                    break;
                default:
                    Fail($"UNKNOWN COMMAND: {verb} (help lists the commands)");
                    return;
            }
            Print(false);
        }

        private static void Act(string target, Acts acts, Action<Node> action)
        {
            var node = OnMain(() => Targets.Find(Screen.Take(), _printed, target, acts));
            if (node == null)
            {
                Fail("NOT FOUND: " + target);
                return;
            }
            Run(() => action(node));
        }

        private static void Tap(Node node)
        {
            switch (node.Widget)
            {
                case Cell cell:
                    ((ListView)node.List).NotifyRowTapped(node.Row, cell);
                    break;
                case AView view when node.List is AListView list:
                    list.PerformItemClick(view, list.HeaderViewsCount + node.Row, node.Row);
                    break;
                case AView view:
                    view.PerformClick();
                    break;
                case Button button:
                    button.SendClicked();
                    break;
                case ImageButton imageButton:
                    imageButton.SendClicked();
                    break;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                case FloatingActionButtonView fab:
                    fab.Press();
                    break;
                case View view:
                    view.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(view);
                    break;
            }
        }

        private static void Enter(object widget, string text)
        {
            if (widget is AEditText editText)
            {
                // The app takes the text when the field loses the focus.
                editText.RequestFocus();
                editText.Text = text;
                editText.ClearFocus();
                return;
            }
            ((InputView)widget).Text = text;
        }

        private static void Pick(object widget, string option)
        {
            var options = widget is ASpinner spinner ? Screen.Options(spinner) : ((Picker)widget).Items.ToList();
            var index = options.FindIndex(x => string.Equals(x, option.Trim(), StringComparison.OrdinalIgnoreCase));
            index = index >= 0 ? index : options.FindIndex(x => Targets.Contains(x, option));
            if (index < 0)
            {
                _failure = $"NOT FOUND: {option} among {string.Join("|", options)}";
                return;
            }
            if (widget is ASpinner picked)
            {
                picked.SetSelection(index);
            }
            else
            {
                ((Picker)widget).SelectedIndex = index;
            }
        }

        // On the main thread when an alert or action sheet is shown; a wrong answer fails after the command.
        private static string Answer(string title, string message, string[] buttons)
        {
            if (!Answers.TryDequeue(out var answer))
            {
                return null;
            }
            var button = buttons.FirstOrDefault(x => string.Equals(x, answer, StringComparison.OrdinalIgnoreCase)) ?? buttons.FirstOrDefault(x => Targets.Contains(x, answer));
            if (button == null)
            {
                _failure = $"NOT FOUND: answer {answer} among {string.Join("|", buttons)}";
            }
            return button;
        }

        private static void Wait(string rest)
        {
            var seconds = 10.0;
            var text = rest;
            if (rest.StartsWith("\"") && rest.LastIndexOf('"') > 0)
            {
                text = rest.Substring(1, rest.LastIndexOf('"') - 1);
                double.TryParse(rest.Substring(rest.LastIndexOf('"') + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
                seconds = seconds > 0 ? seconds : 10;
            }
            else if (rest.Contains(' ') && double.TryParse(rest.Substring(rest.LastIndexOf(' ') + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var given))
            {
                text = rest.Substring(0, rest.LastIndexOf(' '));
                seconds = given;
            }
            if (!Watch((int)(seconds * 1000), text))
            {
                Fail("WAIT FAILED: " + text);
            }
        }

        /// <summary>
        /// For the given time, or until the text is on the screen or in the log since the last wait,
        /// prints the screen whenever another page comes to the front.
        /// </summary>
        private static bool Watch(int milliseconds, string text)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (true)
            {
                CheckCrash();
                var screen = OnMain(Screen.Take);
                if (screen.Page != _shownPage)
                {
                    Print(false);
                }
                if (text != null)
                {
                    var log = Platform.Log;
                    var found = log.Skip(_logWaited).ToList().FindIndex(x => Targets.Contains(x, text));
                    if (found >= 0)
                    {
                        _logWaited += found + 1;
                        return true;
                    }
                    if (Targets.Contains(screen.Text, text))
                    {
                        return true;
                    }
                }
                if (DateTime.UtcNow >= end)
                {
                    return text == null;
                }
                Thread.Sleep(200);
            }
        }

        // Between commands: prints the screen when another page or popup comes to the front.
        private static void WatchIdle()
        {
            while (true)
            {
                Thread.Sleep(300);
                lock (Gate)
                {
                    CheckCrash();
                    if (OnMain(() => Screen.Foreground(out _)) != _shownPage)
                    {
                        Print(false);
                    }
                }
            }
        }

        // Start: Start, Resume; sleep: Pause, Stop.
        private static void Lifecycle(bool start)
        {
            if (_stopped == start)
            {
                _stopped = !start;
                // Coming back from sleep runs only the start and resume steps. Android calls the
                // restart step before start when a stopped activity returns, and this launcher
                // never does.
                Lifecycle(start ? _activity.PerformStart : _activity.PerformPause, start ? _activity.PerformResume : _activity.PerformStop);
            }
        }

        private static void Lifecycle(params Action[] steps)
        {
            try
            {
                foreach (var step in steps)
                {
                    step?.Invoke();
                }
            }
            catch (Exception e)
            {
                Fail("APP CRASHED: " + e, true);
            }
        }

        private static void Quit()
        {
            lock (Gate)
            {
                // Quitting only pauses and stops the activity before the process exits. The
                // destroy step, which Android calls when an activity finishes, is never run.
                Lifecycle(false);
                Settle();
                CheckCrash();
                Environment.Exit(0);
            }
        }

        // Lets the main thread work off what was posted, then prints the screen (or that it is unchanged).
        private static void Print(bool always)
        {
            Settle();
            CheckCrash();
            var screen = OnMain(Screen.Take);
            Console.WriteLine(!always && screen.Text == _printed?.Text ? "(screen unchanged)" : screen.Text);
            _printed = screen;
            _shownPage = screen.Page;
        }

        private static void Settle()
        {
            OnMain(() => 0);
            Thread.Sleep(100);
            OnMain(() => 0);
        }

        // An exception on the main thread ends the app, as on a phone.
        private static void CheckCrash()
        {
            var log = Platform.Log;
            var crash = log.Skip(_logChecked).FirstOrDefault(x => x.StartsWith("FATAL EXCEPTION"));
            _logChecked = log.Count;
            if (crash != null)
            {
                Fail("APP CRASHED");
            }
            if (_failure != null)
            {
                var failure = _failure;
                _failure = null;
                Fail(failure);
            }
        }

        private static void Run(Action action) => OnMain(() =>
        {
            action();
            return 0;
        });

        private static T OnMain<T>(Func<T> function)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    done.SetResult(function());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            // Android reports an unresponsive app after about five seconds of a blocked input
            // event. Here any posted call may take up to 30 seconds before the launcher exits with
            // a failure.
            if (!((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)))
            {
                Fail("MAIN THREAD BLOCKED", true);
            }
            if (done.Task.IsFaulted)
            {
                Fail("APP CRASHED: " + done.Task.Exception.InnerException);
                return default;
            }
            return done.Task.Result;
        }

        private static void Fail(string message, bool always = false)
        {
            Console.WriteLine(message);
            if (always || !_keepGoing)
            {
                Environment.Exit(1);
            }
        }
    }
}
