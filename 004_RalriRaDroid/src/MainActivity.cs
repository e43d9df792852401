/*
 * Starts the Android app. It sets up the current-activity plugin and Xamarin.Forms, registers the
 * Android implementations of the platform interfaces with DependencyService, then loads the shared
 * App. Order matters: each step relies on the ones before it.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Localization.Helper;
using CommonLib.Helper;
using Model.Helper;
using Plugin.CurrentActivity;
using Services.Base.Interfaces;
using Services.BluetoothLE.Interfaces;
using RalriRa.Droid.BLE;
using RalriRa.Droid.Files;
using RalriRa.Droid.Helper;
using RalriRa.Droid.Localization;
using RalriRa.Droid.TcpIp;
using RalriRa.Droid.Theme;
using RalriRa.Droid.Timers;
using Xamarin.Forms;

namespace RalriRa.Droid
{
    /// <summary>
    /// Listed changes such as rotation or a light/dark switch do not recreate the activity, so the
    /// loaded App survives them.
    /// </summary>
    [Activity(Label = "RalriRa", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Must run first, so that the Android activity is set up before anything uses it.
            base.OnCreate(savedInstanceState);

            // Called before Forms.Init, so services can find the current activity from the start.
            CrossCurrentActivity.Current.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // The platform services that the app and its services ask DependencyService for.
            DependencyService.Register<ILocalize, Localize>();
            DependencyService.Register<ITcpIpHelper, TcpIpHelper>();
            DependencyService.Register<IBluetoothHelper, BluetoothHelper>();
            DependencyService.Register<IAdvancedTimerHelper, AdvancedTimerHelper>();
            DependencyService.Register<IAdvancedTimer, AdvancedTimer>();
            DependencyService.Register<IThemeChanger, ThemeChanger>();
            DependencyService.Register<IFileHelper, FileHelper>();
            DependencyService.Register<IFileViewer, FileViewer>();
            DependencyService.Register<IToastHelper, ToastHelper>();
            DependencyService.Register<IFixIosBtDeviceName, FixIosBtDeviceName>();

            // Comes last, because App and the services it builds ask DependencyService for the
            // implementations registered above.
            LoadApplication(new App());
        }
    }
}
