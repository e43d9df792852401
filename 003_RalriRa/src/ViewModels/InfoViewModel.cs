/*
 * Backs the info screen. Shows the support mode switch only when StaticSettings allows it, and
 * reads and writes its value through the modules service for the active device. Also provides
 * commands that open the local log file in a platform viewer and launch the privacy policy link.
 */
using System.Windows.Input;
using CommonLib.Base.ViewModels;
using CommonLib.Helper;
using CommonLib.Helper.NinjectHelper;
using Services.Base.Interfaces;
using Services.Devices.Interfaces;
using Services.Modules.Interfaces;
using Xamarin.Essentials;
using Xamarin.Forms;
using ViewModelBase = CommonLib.Base.ViewModels.ViewModelBase;

namespace RalriRa.ViewModels
{
	public class InfoViewModel : ViewModelBase
	{
		private readonly IModulesService _modulesService;
		private readonly IDeviceService _deviceService;

		public bool IsSupportModeToggleVisible => StaticSettings.CanChooseSupportMode;

        public ICommand OpenPrivacyStatementCommand { get; }
        public ICommand ShowLogFileCommand { get; }

        public bool IsSupportModeActive
		{
			get => _modulesService.IsSupportMode;
			// Setting the current value does nothing. Otherwise the modules service switches mode
			// for the active device, and the getter rereads the service after the notification.
			set
			{
				if (value == _modulesService.IsSupportMode)
				{
					return;
				}

				_modulesService.SetSupportMode(_deviceService.ActiveDevice, value);
				NotifyPropertyChanged(nameof(IsSupportModeActive));
			}
		}

		public InfoViewModel()
		{
			Title = Localization.Resources.Resources.Info;
			IsActivityRunning = false;
			_modulesService = NinjectHelper.Get<IModulesService>();
			_deviceService = NinjectHelper.Get<IDeviceService>();
            OpenPrivacyStatementCommand = new Command(OpenPrivacyStatement);
            ShowLogFileCommand = new Command(ShowLogFile);
		}

		private void ShowLogFile()
		{
            // The viewer is resolved from Xamarin's DependencyService on each call, and the file
            // is opened by its local name.
            DependencyService.Get<IFileViewer>().ShowTxtFromLocal("logfile.txt");
        }

        private void OpenPrivacyStatement()
        {
            Launcher.OpenAsync(new System.Uri(StringHelper.PrivacyPolicy));
        }
		public override void DisposeViewModel()
		{
		}
	}
}
