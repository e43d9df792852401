/*
 * Empty base class implementing IServiceBase, from which BluetoothService derives.
 */
using Services.Base.Interfaces;

namespace Services.Base
{
    public class ServiceBase : IServiceBase
    {
        public ServiceBase()
        {

        }
    }
}
