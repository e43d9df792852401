using Ninject;
using Ninject.Modules;
using Services.BluetoothLE.NinjectModule;
using Services.Connection.Interfaces;
using Services.TcpIp.NinjectModule;

namespace Services.Connection.NinjectModule
{
    public class ConnectionServiceModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            // The facade needs both links, so their modules come with it.
            Kernel.Load(new BluetoothServiceModule(), new TcpIpServiceModule());
            Bind<IConnectionService>().To<ConnectionService>().InSingletonScope();
        }
    }
}
