// Stand-in for Android (Android.Content, Android.Net, Android.Provider, Android.Runtime, Java): contexts, intents (logged) and small Java types.
using System;
using System.Globalization;
using System.IO;
using Android.Locations;
using Android.Net.Wifi;
using AndroidPlatform = Xamarin.Forms.Platform.Android.Platform;

namespace Android.Content
{
    public class Context
    {
        public const string LocationService = "location";
        public const string WifiService = "wifi";

        /// <summary>
        /// The app's files folder: RALRIRA_DATA_DIR, or RalriRa under the user's local application data.
        /// </summary>
        public Java.IO.File FilesDir
        {
            get
            {
                // Android gives the app's private internal storage folder; this stub picks a
                // folder on the host and creates it on every read.
                var folder = Environment.GetEnvironmentVariable("RALRIRA_DATA_DIR");
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalriRa");
                }
                Directory.CreateDirectory(folder);
                return new Java.IO.File(folder);
            }
        }

        public object GetSystemService(string name)
        {
            // Android serves many more service names; this stub knows only location and Wi-Fi and
            // gives null for every other name.
            switch (name)
            {
                case LocationService:
                    return LocationManager.Instance;
                case WifiService:
                    return WifiManager.Instance;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Logged, not executed: no other activity exists here.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            AndroidPlatform.WriteLog("StartActivity: " + intent);
        }
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        /// <summary>
        /// Android prints an intent as "Intent { act=… }"; this stub joins the fields plainly for
        /// its log lines.
        /// </summary>
        public override string ToString() => $"{Action} {Data} {Type} {Flags}";
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        ClearTop = 0x4000000,
        NewTask = 0x10000000,
        NoHistory = 0x40000000
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly string _text;

        private Uri(string text)
        {
            _text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public static Uri FromFile(Java.IO.File file) => new Uri(new System.Uri(file.AbsolutePath).AbsoluteUri);

        public override string ToString() => _text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Runtime
{
    /// <summary>
    /// Names the app's Resource class; LayoutInflater finds the layout and id numbers through it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
        public bool IsApplication { get; set; }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }

        public override string ToString() => AbsolutePath;
    }
}

namespace Java.Lang
{
    public class Runnable
    {
        private readonly Action _handler;

        public Runnable(Action handler)
        {
            _handler = handler;
        }

        public void Run() => _handler();
    }
}

namespace Java.Util
{
    public class Locale
    {
        private readonly string _name;

        private Locale(string name)
        {
            _name = name;
        }

        /// <summary>
        /// The phone's language: RALRIRA_LOCALE (e.g. "de_CH") if set, else the process culture.
        /// </summary>
        public static Locale Default
        {
            get
            {
                var name = Environment.GetEnvironmentVariable("RALRIRA_LOCALE");
                if (string.IsNullOrEmpty(name))
                {
                    name = CultureInfo.CurrentUICulture.Name.Replace("-", "_");
                }
                return new Locale(string.IsNullOrEmpty(name) ? "en_US" : name);
            }
        }

        public override string ToString() => _name;
    }
}
