using CommonLib.EventArguments;

namespace CommonLib.Helper
{
    public delegate void TcpIpHelperDataReceivedHandler(EventArgBytes args);

    /// <summary>
    /// Platform socket to a unit on the local network.
    /// </summary>
    public interface ITcpIpHelper
    {
        event TcpIpHelperDataReceivedHandler DataReceived;

        bool IsConnected { get; }

        /// <summary>
        /// Whether the phone's network link is switched on.
        /// </summary>
        bool IsConnectionOn { get; }

        bool Run(string serverIp, int serverPort);
        void SendMessage(byte[] message);
        void StopClient();
    }
}
