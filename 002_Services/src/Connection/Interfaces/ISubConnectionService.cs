/*
 * Contract that BluetoothService implements: events for states and received data, pairing,
 * connecting, writing, teardown through StopControl, and enabling the connection and location.
 */
using System.Threading.Tasks;
using Model.Helper;
using Services.Base.Interfaces;

namespace Services.Connection.Interfaces
{
    /// <summary>
    /// Each event carries a single ConnectionServiceStates value, as BluetoothService raises it.
    /// </summary>
    public delegate void ConnectionServiceStateChangedHandler(Services.Base.Enums.ConnectionServiceStates connectionServiceState);

    public interface ISubConnectionService : IServiceBase
    {
        event System.EventHandler TextReceived;
        event ConnectionServiceStateChangedHandler ConnectionServiceStateChanged;

        bool IsConnectionOn { get; }
        Task PairDevice(Device device);
        Task<bool> Write(Device device, byte[] data);
        void AttachEvents();
        void DetachEvents();
        void EnableConnection();

        Task<bool> ConnectToDevice(Device device);

        bool IsDevicePaired(Device device);
        Task StopControl(Device device);
        void EnableLocation();
    }

    /// <summary>
    /// Same signature as ConnectionServiceStateChangedHandler, but a separate delegate type, so the
    /// two cannot be assigned to each other.
    /// </summary>
    public delegate void SubConnectionServiceStateChangedHandler(Services.Base.Enums.ConnectionServiceStates connectionServiceState);
}
