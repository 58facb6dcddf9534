/*
 * Sends and receives UDP datagrams through one UdpClient. OpenUdp binds to a port on all IPv4
 * addresses, applies an IOControl option and starts a low-priority background thread that raises
 * Receive with each datagram and its sender. Sends are serialized by _sendLock, and CloseUdp ends
 * the receive thread by disposing the client.
 */
#region using

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

#endregion

namespace SocketEx.Udp
{
    public class UdpSocket
    {
        #region Fields

        private UdpClient _udpClient = new UdpClient();

        /// <summary>
        /// Built by OR-ing IocIn, IocVendor and 12. The high bit puts it outside the int range, so
        /// the unchecked cast yields a negative int.
        /// </summary>
        private readonly int _sioUdpConnreset = unchecked((int)(IocIn | IocVendor | 12));
        private readonly object _sendLock = new object();

        private const uint IocIn = 0x80000000;
        private const int IocVendor = 0x18000000;

        #endregion

        #region Methods

        /// <summary>
        /// Replaces the unbound UdpClient created at field initialization and ignores IOControl
        /// failures. Each call starts another receive thread.
        /// </summary>
        public void OpenUdp(int port)
        {
            var endPoint = new IPEndPoint(IPAddress.Any, port);
            _udpClient = new UdpClient(endPoint);
            try
            {
                _udpClient.Client.IOControl(_sioUdpConnreset, new byte[] { Convert.ToByte(false) }, null);
            }
            catch { }
            var myThreadReceive = new Thread(OnReceiv)
            {
                IsBackground = true,
                Priority = ThreadPriority.Lowest
            };
            myThreadReceive.Start();
        }

        /// <summary>
        /// Blocks on Receive. ObjectDisposedException after CloseUdp ends the loop, while any other
        /// exception is swallowed and the loop keeps reading.
        /// </summary>
        protected virtual void OnReceiv()
        {
            while (true)
            {
                try
                {
                    if (_udpClient is null)
                        return;

                    // A placeholder that Receive overwrites with the sender's address and port.
                    var ipEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    var data = _udpClient.Receive(ref ipEndPoint);
                    Receive?.Invoke(data, ipEndPoint);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch { }
            }
        }

        public void CloseUdp()
        {
            _udpClient.Close();
        }

        public void Connect(string address, int port)
        {
            _udpClient.Connect(address, port);
        }

        /// <summary>
        /// Silently drops the data when the address fails to parse (for example "abc") or the port
        /// is below 1.
        /// </summary>
        public void Send(byte[] data, string address, int port)
        {
            if (!ValidIp(address) || port < 1)
                return;

            var endPoint = new IPEndPoint(IPAddress.Parse(address), port);
            Send(data, endPoint);
        }

        /// <summary>
        /// Skips null or empty data and a null endpoint.
        /// </summary>
        public void Send(byte[] data, IPEndPoint endPoint)
        {
            if (data is null || data.Length == 0 || endPoint is null)
                return;

            lock (_sendLock)
            {
                _udpClient.Send(data, data.Length, endPoint);
            }
        }

        private static bool ValidIp(string ip)
        {
            if (!IPAddress.TryParse(ip, out _))
            {
                return false;
            }

            return true;
        }
        #endregion

        #region Events

        public delegate void SocketReceiveEventHandler(byte[] data, IPEndPoint point);

        public event SocketReceiveEventHandler Receive;

        #endregion
    }
}
