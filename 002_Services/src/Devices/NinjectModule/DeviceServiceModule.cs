using Ninject.Modules;
using Services.Devices.Interfaces;

namespace Services.Devices.NinjectModule
{
    public class DeviceServiceModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            // One instance holds the saved devices and the active one.
            Bind<IDeviceService>().To<DeviceService>().InSingletonScope();
        }
    }
}
