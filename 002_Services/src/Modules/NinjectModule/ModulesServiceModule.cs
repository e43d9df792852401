using Ninject.Modules;
using Services.Modules.Interfaces;

namespace Services.Modules.NinjectModule
{
    public class ModulesServiceModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            // One instance holds the loaded items and the polling state for the whole app.
            Bind<IModulesService>().To<ModulesService>().InSingletonScope();
        }
    }
}
