/*
 * Listens for IPv4 TCP connections and wraps each accepted socket in a SocketClient that uses the
 * server's buffer sizes. Client state changes drive membership: a client joins ClientList on
 * Connect and leaves on any other state, and each change is re-raised as ConnectChanged. Received
 * data is relayed through Receive. objLock guards ClientList for counting, broadcasting, adding
 * and removing.
 */
#region using

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

#endregion

namespace SocketEx.Tcp
{
    public class SocketServer : IDisposable
    {
        #region Socket Server properties

        public int Port { get; private set; }
        #endregion

        #region Socket Server Events

        public event SocketEvent.SocketConnectChangedEventHandler ConnectChanged;

        public event SocketEvent.SocketReceiveEventHandler Receive;

        #endregion

        #region Socket Server Fields

        private Socket ListenSocket;
        /// <summary>
        /// Holds only clients whose last reported state was Connect.
        /// </summary>
        private readonly List<SocketClient> ClientList = new List<SocketClient>();
        private readonly object objLock = new object();

        #endregion

        #region Socket Server Properties

        public int ClientCount
        {
            get
            {
                lock (objLock)
                {
                    return ClientList.Count;
                }
            }
        }

        public int SendBufferSize { get; set; } = 655360;

        public int ReceiveBufferSize { get; set; } = 655360;

        #endregion

        #region Socket Server Methods

        public SocketServer()
        {

        }

        /// <summary>
        /// Binds to every local IPv4 address.
        /// </summary>
        public bool Listen(int port)
        {
            return Listen(IPAddress.Any.ToString(), port);
        }

        private IPEndPoint IPE;

        /// <summary>
        /// Returns false if addr does not parse as an IP address; otherwise it binds and starts
        /// accepting.
        /// </summary>
        public bool Listen(string addr, int port)
        {
            try
            {
                IPE = new IPEndPoint(IPAddress.Parse(addr), port);
            }
            catch
            {
                return false;
            }
            Port = port;
            return Bind();
        }

        private Thread ThreadAccept;

        /// <summary>
        /// Uses a backlog of 10000 pending connections and starts the accept thread only if none is
        /// running.
        /// </summary>
        private bool Bind()
        {
            try
            {
                ListenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                ListenSocket.Bind(IPE);
                ListenSocket.Listen(10000);

                if (ThreadAccept is null || ThreadAccept.ThreadState != ThreadState.Running)
                {
                    ThreadAccept = new Thread(SocketAccept);
                    ThreadAccept.Start();

                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loops until Accept or client setup throws, for example after Close closes ListenSocket,
        /// and then the thread ends. A socket that BindSocket rejects is left unused.
        /// </summary>
        private void SocketAccept()
        {
            while (true)
            {
                Socket client = null;
                try
                {
                    client = ListenSocket.Accept();
                    var c = new SocketClient
                    {
                        SendBufferSize = SendBufferSize,
                        ReceiveBufferSize = ReceiveBufferSize
                    };

                    // Subscribes before BindSocket because BindSocket raises ConnectChanged in the
                    // Connect state synchronously, and that event is what adds the client to the
                    // list.
                    c.ConnectChanged += Client_ConnectChanged;
                    if (c.BindSocket(client))
                    {
                        c.SocketReceive();
                    }
                }
                catch
                {
                    return;
                }
            }
        }

        #endregion

        /// <summary>
        /// On Connect it subscribes to the client's data and adds the client to the list. Any other
        /// state unsubscribes and removes it. Removing a client that is absent does nothing.
        /// </summary>
        private void Client_ConnectChanged(SocketClient client)
        {
            if (client.State == SocketState.Connect)
            {
                client.Receive += Client_Receive;
                lock (objLock)
                {
                    ClientList.Add(client);
                }
            }
            else
            {

                client.Receive -= Client_Receive;
                lock (objLock)
                {
                    ClientList.Remove(client);
                }
            }

            ConnectChanged?.Invoke(client);
        }

        private void Client_Receive(SocketClient client, byte[] data)
        {
            Receive?.Invoke(client, data);
        }

        /// <summary>
        /// Sends to each listed client under objLock and ignores each Send result, so one slow
        /// client delays the rest and blocks membership changes.
        /// </summary>
        public void BroadCast(byte[] data)
        {
            lock (objLock)
            {
                foreach (var client in ClientList)
                {
                    client.Send(data);
                }
            }
        }

        /// <summary>
        /// Iterates over a copy because each Close raises ConnectChanged, which removes the client
        /// from ClientList.
        /// </summary>
        public void CloseClient()
        {
            var clientArray = ClientList.ToArray();
            foreach (var client in clientArray)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Closes the clients first, then the listening socket, which makes Accept throw and ends
        /// the accept thread. Shutdown errors on the listening socket are ignored.
        /// </summary>
        public void Close()
        {
            CloseClient();
            if (ListenSocket is null)
                return;

            try
            {
                ListenSocket.Shutdown(SocketShutdown.Both);
                ListenSocket.Disconnect(false);
            }
            catch
            {
            }

            ListenSocket.Close();
            ListenSocket = null;
        }

        public void Dispose()
        {
            Close();
        }

    }
}
