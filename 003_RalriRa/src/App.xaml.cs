/*
 * Sets the resource culture from the device locale on iOS and Android, loads the Ninject service
 * modules, then shows MainView as the root page. Each lifecycle event is rebroadcast through
 * MessagingCenter with this App as sender, so subscribers can react to start, sleep and resume
 * without overriding App.
 */
using Localization.Helper;
using Localization.Resources;
using Services.ServiceHelper.NinjectModule;
using RalriRa.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            // Other platforms skip this block and keep the default resource culture.
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS || Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
            {
                var locale = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();

                Localization.Resources.Resources.Culture = locale;

                DependencyService.Get<ILocalize>().SetLocale(locale);
            }

            // Runs before MainView is constructed, so module loading comes first.
            NinjectServiceModuleLoader.LoadNinjectModules();

            MainPage = new MainView();
        }

        /// <summary>
        /// Subscribers must use these exact strings to receive the lifecycle messages.
        /// </summary>
        public const string MessageOnStart = "OnStart";
        public const string MessageOnSleep = "OnSleep";
        public const string MessageOnResume = "OnResume";

        protected override void OnStart()
        {
            MessagingCenter.Send(this, MessageOnStart);
        }

        protected override void OnSleep()
        {
            MessagingCenter.Send(this, MessageOnSleep);
        }

        protected override void OnResume()
        {
            MessagingCenter.Send(this, MessageOnResume);
        }
    }
}
