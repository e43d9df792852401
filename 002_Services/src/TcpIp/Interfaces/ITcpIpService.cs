using Services.Connection.Interfaces;

namespace Services.TcpIp.Interfaces
{
    /// <summary>
    /// The link to units on the local network.
    /// </summary>
    public interface ITcpIpService : ISubConnectionService
    {
    }
}
