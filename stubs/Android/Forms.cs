// Stand-in for Xamarin.Forms on Android (Forms.Init): puts plain platform services in place, with the main thread, timers and Application.Properties in a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using AndroidPlatform = Xamarin.Forms.Platform.Android.Platform;

namespace Xamarin.Forms
{
    public static class Forms
    {
        private static readonly PlatformServices Services = new PlatformServices();

        /// <summary>
        /// Loads the assemblies that the activity's assembly refers to, so that Dependency and
        /// ExportRenderer attributes in any of them are found.
        /// </summary>
        public static void Init(Context activity, Bundle bundle)
        {
            LoadReferences(activity.GetType().Assembly, new HashSet<string>());
            Device.PlatformServices = Services;
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.Register<IDeserializer, PropertiesFile>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            AndroidPlatform.WriteLog("Forms.Init");
        }

        private static void LoadReferences(Assembly assembly, HashSet<string> loaded)
        {
            foreach (var name in assembly.GetReferencedAssemblies())
            {
                if (!loaded.Add(name.Name) || name.Name.StartsWith("System") || name.Name.StartsWith("Microsoft") || name.Name == "netstandard")
                {
                    continue;
                }
                try
                {
                    LoadReferences(Assembly.Load(name), loaded);
                }
                catch (FileNotFoundException)
                {
                }
            }
        }

        private class PlatformServices : IPlatformServices
        {
            private static readonly HttpClient Http = new HttpClient();

            public bool IsInvokeRequired => !MainLooper.IsMainThread;
            /// <summary>
            /// Always Light here; Android reports the phone's current light or dark setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => MainLooper.Post(action);

            public void StartTimer(TimeSpan interval, Func<bool> callback) =>
                MainLooper.PostDelayed(() =>
                {
                    if (callback())
                    {
                        StartTimer(interval, callback);
                    }
                }, interval);

            public Ticker CreateTicker() => new LooperTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = MD5.Create())
                {
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(x => x.ToString("x2")));
                }
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro:
                        return 10;
                    case NamedSize.Caption:
                        return 12;
                    case NamedSize.Medium:
                        return 17;
                    case NamedSize.Large:
                        return 22;
                    case NamedSize.Title:
                        return 24;
                    default:
                        return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri, cancellationToken);

            /// <summary>
            /// Throws here, where Android gives the app's isolated storage.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage here.");

            /// <summary>
            /// Only logged here; Android opens the address in another app.
            /// </summary>
            public void OpenUriAction(Uri uri) => AndroidPlatform.WriteLog("OpenUri: " + uri);

            public void QuitApplication() => AndroidPlatform.WriteLog("QuitApplication");

            // Nothing is measured: every view asks for the same plain size.
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
        }

        private class LooperTicker : Ticker
        {
            private Timer _timer;

            /// <summary>
            /// Ticks every 16 ms from a thread timer, whereas Android paces animation ticks by the
            /// display's frames.
            /// </summary>
            protected override void EnableTimer() => _timer = new Timer(_ => MainLooper.Post(() => SendSignals()), null, 16, 16);

            protected override void DisableTimer()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private class PhoneInfo : DeviceInfo
        {
            /// <summary>
            /// Fixed numbers here; Android reads the size and density of the real display.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(411, 731);
            public override double ScalingFactor => 2.625;
        }

        private class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>
        /// Application.Properties in PropertyStore.forms in the app's files folder.
        /// </summary>
        private class PropertiesFile : IDeserializer
        {
            private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(Dictionary<string, object>));

            private static string FilePath => Path.Combine(global::Android.App.Application.Context.FilesDir.AbsolutePath, "PropertyStore.forms");

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                if (!File.Exists(FilePath))
                {
                    return Task.FromResult<IDictionary<string, object>>(null);
                }
                try
                {
                    using (var stream = File.OpenRead(FilePath))
                    {
                        return Task.FromResult((IDictionary<string, object>)Serializer.ReadObject(stream));
                    }
                }
                catch (Exception e)
                {
                    AndroidPlatform.WriteLog("Properties not read: " + e.Message);
                    return Task.FromResult<IDictionary<string, object>>(null);
                }
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                var temporary = FilePath + ".tmp";
                using (var stream = File.Create(temporary))
                {
                    Serializer.WriteObject(stream, new Dictionary<string, object>(properties));
                }
                File.Move(temporary, FilePath, true);
                return Task.CompletedTask;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}
