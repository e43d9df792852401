/*
 * Registers SettingsService as the single ISettingsService instance in this module's bindings.
 */
using Ninject.Modules;
using Services.Settings.Interfaces;

namespace Services.Settings.NinjectModule
{
    public class SettingsServiceModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            Bind<ISettingsService>().To<SettingsService>().InSingletonScope();
        }
    }
}
