// Stand-in for Android (Android.App, Android.OS): activities with their lifecycle run on one main thread.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidPlatform = Xamarin.Forms.Platform.Android.Platform;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    /// <summary>
    /// The system's part is done by whoever calls the Perform methods (a launcher or a test): each
    /// runs the matching On method on the main thread and returns when it has run.
    /// </summary>
    public class Activity : Context
    {
        private LayoutInflater _layoutInflater;

        public LayoutInflater LayoutInflater => _layoutInflater ??= new LayoutInflater(this);

        public void PerformCreate(Bundle savedInstanceState) => Perform(nameof(OnCreate), () => OnCreate(savedInstanceState));
        public void PerformStart() => Perform(nameof(OnStart), OnStart);
        public void PerformResume() => Perform(nameof(OnResume), OnResume);
        public void PerformPause() => Perform(nameof(OnPause), OnPause);
        public void PerformStop() => Perform(nameof(OnStop), OnStop);

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }

        /// <summary>
        /// Logged, not executed: no other activity exists here.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            AndroidPlatform.WriteLog($"StartActivityForResult({requestCode}): {intent}");
        }

        private void Perform(string name, Action action)
        {
            AndroidPlatform.WriteLog($"{GetType().Name}.{name}");
            MainLooper.Run(action);
        }
    }

    public class Application : Context
    {
        private static Application _context;

        /// <summary>
        /// The application context, with the same files folder as every activity.
        /// </summary>
        public static Context Context => _context ??= new Application();
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    /// <summary>
    /// The app's main (UI) thread: one thread working off a queue, with a SynchronizationContext that
    /// posts to it. An exception thrown by a work item is logged and the thread goes on.
    /// </summary>
    internal static class MainLooper
    {
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static readonly Thread Thread = Start();

        public static bool IsMainThread => Thread.CurrentThread == Thread;

        public static void Post(Action action) => Queue.Add(action);

        public static void PostDelayed(Action action, TimeSpan delay) => Task.Delay(delay).ContinueWith(_ => Post(action));

        /// <summary>
        /// Runs the action on the main thread and waits for it; its exception is thrown to the caller.
        /// </summary>
        public static void Run(Action action)
        {
            if (IsMainThread)
            {
                action();
                return;
            }
            var done = new TaskCompletionSource<bool>();
            Post(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            done.Task.GetAwaiter().GetResult();
        }

        private static Thread Start()
        {
            var thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
            return thread;
        }

        private static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperContext());
            foreach (var action in Queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    AndroidPlatform.WriteLog("FATAL EXCEPTION: main " + e);
                }
            }
        }

        private class LooperContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainLooper.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
