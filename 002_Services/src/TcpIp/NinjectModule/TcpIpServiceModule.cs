/*
 * Registers TcpIpService as the single ITcpIpService instance in this module's bindings.
 */
using Ninject.Modules;
using Services.TcpIp.Interfaces;

namespace Services.TcpIp.NinjectModule
{
    public class TcpIpServiceModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            Bind<ITcpIpService>().To<TcpIpService>().InSingletonScope();
        }
    }
}
