/*
 * Gathers the service layer's Ninject modules and hands each one, one call at a time, to
 * NinjectHelper.Load. LoadNinjectModules is the only public entry and calls a private loader per
 * module: connection, navigation, modules, Modbus, then device. Each private method wraps exactly
 * one module instance.
 */
using CommonLib.Helper.NinjectHelper;
using Services.Connection.NinjectModule;
using Services.Devices.NinjectModule;
using Services.Modbus.NinjectModule;
using Services.Modules.NinjectModule;
using Services.Navigation.NinjectModule;

namespace Services.ServiceHelper.NinjectModule
{
    public static class NinjectServiceModuleLoader
    {
        /// <summary>
        /// The order here is the order in which the five modules reach NinjectHelper.Load; adding a
        /// service means another call here.
        /// </summary>
        public static void LoadNinjectModules()
        {
            LoadConnectionService();
            LoadNavigationService();
            LoadModulesService();
            LoadModbusService();
            LoadDeviceService();
        }
        
        private static void LoadDeviceService()
        {
            NinjectHelper.Load(
                new DeviceServiceModule()
            );
        }
        
        private static void LoadModulesService()
        {
            NinjectHelper.Load(
                new ModulesServiceModule()
            );
        }

        private static void LoadModbusService()
        {
            NinjectHelper.Load(
                new ModbusServiceModule()
            );
        }

        private static void LoadConnectionService()
        {
            NinjectHelper.Load(
                new ConnectionServiceModule()
            );
        }

        private static void LoadNavigationService()
        {
            NinjectHelper.Load(
                new NavigationServiceModule() 
            );
        }
    }
}
