using Ninject.Modules;
using Services.Modbus.Interfaces;

namespace Services.Modbus.NinjectModule
{
    public class ModbusServiceModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            // Singleton, so a reply that arrives in pieces is put together in one place.
            Bind<IModbusService>().To<ModbusService>().InSingletonScope();
        }
    }
}
