/*
 * Gives fallback control items a WriteAll that sends the IR remote package of the device that was
 * active when the item was built.
 */
using CommonLib.Helper.NinjectHelper;
using Model.ControlItems;
using Model.Helper;
using Services.Devices.Interfaces;

namespace RalriRa.ViewModels.ViewModelItems
{
	public class FallbackControlViewModelItemBase : ControlViewModelItemBase
	{
		private readonly Device device;
		public FallbackControlViewModelItemBase(ControlItemModel controlItem, int index) : base(controlItem, index)
		{
			device = NinjectHelper.Get<IDeviceService>().ActiveDevice;
		}
		
		protected void WriteAll()
		{
			ModulesService.WriteIrRemotePackage(device);
		}
	}
}
