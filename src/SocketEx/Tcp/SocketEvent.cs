/*
 * Declares the delegate signatures used for connection-state and received-data events by
 * SocketClient and SocketServer.
 */
#region using

using System.Net.Sockets;

#endregion

namespace SocketEx.Tcp
{
    public class SocketEvent
    {
        #region Socket Server Events

        public delegate void SocketConnectChangedEventHandler(SocketClient client);

        public delegate void SocketReceiveEventHandler(SocketClient client, byte[] data);

        #endregion
    }
}
