/*
 * Registers NavigationService as the single INavigationService instance in this module's bindings.
 */
using Ninject.Modules;
using Services.Navigation.Interfaces;

namespace Services.Navigation.NinjectModule {
    public class NavigationServiceModule : Ninject.Modules.NinjectModule {
        public override void Load() {
            Bind<INavigationService>().To<NavigationService>().InSingletonScope();
        }
    }
}
