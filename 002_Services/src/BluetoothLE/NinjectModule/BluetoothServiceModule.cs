/*
 * Ninject binding of IBluetoothService to one BluetoothService instance, shared by every
 * resolution from the kernel.
 */
using Ninject.Modules;
using Services.BluetoothLE.Interfaces;

namespace Services.BluetoothLE.NinjectModule
{
public class BluetoothServiceModule : Ninject.Modules.NinjectModule
{
    public override void Load()
    {
        Bind<IBluetoothService>().To<BluetoothService>().InSingletonScope();
    }
}
}
