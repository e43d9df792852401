using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Android.Net.Wifi;
using CommonLib.EventArguments;
using CommonLib.Helper;
using Plugin.CurrentActivity;

namespace RalriRa.Droid.TcpIp
{
    /// <summary>
    /// Owns one TcpClient; a background loop raises DataReceived with each chunk the socket
    /// returns.
    /// </summary>
    public class TcpIpHelper : ITcpIpHelper
    {
        private readonly WifiManager _wifiManager;
        private bool _isRunning;
        private TcpClient? _client;
        public event TcpIpHelperDataReceivedHandler? DataReceived;
        private Task? _task;

        public bool IsConnected => _client?.Connected ?? false;
        
        public TcpIpHelper()
        {
            try
            {
                // On failure _wifiManager stays null, so IsConnectionOn reports false.
                _wifiManager = (WifiManager) CrossCurrentActivity.Current.Activity.GetSystemService(Android.Content.Context.WifiService);
            }
            catch (Exception)
            {
            }
        }

        public void SendMessage(byte[] message)
        {
            // While not connected the message is dropped without an error.
            if (_client?.Connected ?? false)
            {
                _client?.Client?.Send(message);
            }

        }

        /// <summary>
        /// Close client
        /// </summary>
        public void StopClient()
        {
            // Cleared before Close so the receive loop ends and any chunk still returned is not
            // raised.
            _isRunning = false;
            _client?.Close();
            _client = null;
        }

        public bool Run(string serverIp, int serverPort)
        {
            _isRunning = true;

            // An unparsable address leaves ipAddress null, so Run returns false before any client
            // is created.
            IPAddress.TryParse(serverIp, out var ipAddress);
            if (ipAddress == null)
            {
                _isRunning = false;
                return _isRunning;
            }

            // A client of an earlier Run is closed, which also ends its receive loop.
            _client?.Close();
            _client = new TcpClient();
            try
            {
                // Blocks until connected. On failure _client is closed but still set, so
                // IsConnected stays false.
                _client.Connect(ipAddress, serverPort);
            }
            catch (Exception)
            {
                _client.Close();
                _isRunning = false;
                return _isRunning;
            }
            
            // The receive loop runs off the calling thread, so Run returns once the connection is
            // up.
            _task = new Task(KeepRunning);
            _task.Start();

            return true;
        }

        private void KeepRunning()
        {
            //the socket must be closed from the client side, otherwise the connection will remain
            //in FIN_WAIT_2 state until the app will be killed
            var buff = new byte[1024];
            while (_isRunning && _client != null)
            {
                var bytesLength = _client.Client.Receive(buff);
                // Zero bytes: the server closed the connection, so this side closes too and the
                // loop ends.
                if (bytesLength == 0)
                {
                    StopClient();
                }

                // Copied because buff is reused on the next Receive. Example: 5 bytes read gives a
                // 5-byte array.
                var chunk = new byte[bytesLength];
                for (var i = 0; i < bytesLength; i++)
                {
                    chunk[i] = buff[i];
                }

                if (chunk.Length > 0 && _isRunning)
                {
                    DataReceived?.Invoke(new EventArgBytes(chunk));
                }
            }
        }

        /// <summary>
        /// This reflects only whether Wi-Fi is switched on, not the socket state.
        /// </summary>
        public bool IsConnectionOn => _wifiManager?.IsWifiEnabled ?? false;
    }
}
