using Ninject;
using Ninject.Modules;
using Ninject.Parameters;

namespace CommonLib.Helper.NinjectHelper
{
    /// <summary>
    /// The one kernel that the app's modules are loaded into and its services come from.
    /// </summary>
    public static class NinjectHelper
    {
        private static readonly IKernel Kernel = new StandardKernel();

        public static void Load(params INinjectModule[] modules)
        {
            Kernel.Load(modules);
        }

        /// <summary>
        /// Gives null when nothing is bound for T.
        /// </summary>
        public static T Get<T>()
        {
            return Kernel.TryGet<T>();
        }

        public static T GetWithArgs<T>(params IParameter[] parameters)
        {
            return Kernel.Get<T>(parameters);
        }
    }
}
