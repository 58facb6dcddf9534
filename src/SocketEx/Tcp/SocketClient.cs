/*
 * Wraps one TCP connection, either opened outbound by Connect or adopted from an accepted socket
 * by BindSocket. Connect runs OnConnect on a new thread, which waits up to ConnectTimeout for
 * ConnectCallback to signal TimeoutObject, then starts a dedicated receive thread. That thread
 * copies each read to an exact-length array and either hands it to a waiting SendWaitReturn caller
 * (through WaitReturn, SendResult and mre) or raises Receive. Entering the Connect state starts a
 * watchdog that, when ReceiveTimeout is positive, closes the socket after silence and retries the
 * connection. Send and SendWaitReturn share sendLock.
 */
#region using

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;

#endregion

namespace SocketEx.Tcp
{
    /// <summary>
    /// Socket Client
    /// </summary>
    public class SocketClient : IDisposable
    {
        #region Socket Client Fields

        /// <summary>
        /// Null whenever no connection is held. CreateSocket and BindSocket refuse to run while it
        /// is set, and CloseSocket and failed connects reset it to null.
        /// </summary>
        private Socket Socket;

        /// <summary>
        /// Stops the receive loop and the watchdog when true. CloseSocket and Dispose set it;
        /// Connect and ReceiveTimeoutConnect clear it.
        /// </summary>
        private bool IsDispose;

        private Thread ThreadReceiveTimeout;

        /// <summary>
        /// Refreshed by OnReceive and StartReceiveTimeout only, so replies consumed by
        /// SendWaitReturn do not refresh it.
        /// </summary>
        private DateTime LastReceiveTime;

        /// <summary>
        /// Reset before BeginConnect and set in the finally of ConnectCallback, so OnConnect wakes
        /// on success and on failure alike.
        /// </summary>
        private readonly ManualResetEvent TimeoutObject = new ManualResetEvent(false);

        private bool IsConnectionSuccessful = false;

        private object sendLock = new object();

        /// <summary>
        /// Set by the receive thread when a chunk arrives while WaitReturn is true.
        /// </summary>
        private ManualResetEvent mre = new ManualResetEvent(false);

        /// <summary>
        /// When true, the next received chunk goes into SendResult instead of the Receive event.
        /// </summary>
        private bool WaitReturn = false;

        private byte[] SendResult = new byte[0];

        #endregion

        #region Socket Client Properties

        public int ConnectTimeout { get; set; } = 5000;

        /// <summary>
        /// Milliseconds of idle time before keep-alive probes start. A value of 0 skips
        /// SetKeepAlive. It only affects sockets created or bound after it is set.
        /// </summary>
        public int KeepAliveTimeout { get; set; } = 60000;

        /// <summary>
        /// Milliseconds without OnReceive before the watchdog closes the socket. A value of 0
        /// disables the watchdog.
        /// </summary>
        public int ReceiveTimeout { get; set; } = 0;

        /// <summary>
        /// Also the largest chunk that Send passes to the socket in one call.
        /// </summary>
        public int SendBufferSize { get; set; } = 655360;

        public int ReceiveBufferSize { get; set; } = 655360;

        public string IP { get; private set; }

        public int Port { get; private set; }

        /// <summary>
        /// Starts as Dispose, so Close on a client that never connected does nothing.
        /// </summary>
        public SocketState State { get; private set; } = SocketState.Dispose;

        public DateTime BuildConnectTime { get; set; }

        public object Tag { get; set; }

        public EndPoint LocalEndPoint { get; private set; }

        public string RemoteEndPoint { get; set; }

        #endregion

        #region Socket Client Methods

        public SocketClient()
        {

        }

        /// <summary>
        /// Adopts an already connected socket and raises ConnectChanged in the Connect state, which
        /// also starts the watchdog. It returns false if a socket is already held or if reading
        /// endpoints or setting options throws. The caller must start reading with SocketReceive.
        /// </summary>
        public bool BindSocket(Socket s)
        {
            if (Socket != null)
                return false;

            Socket = s;
            try
            {
                RemoteEndPoint = Socket.RemoteEndPoint.ToString();
                LocalEndPoint = Socket.LocalEndPoint;

                Socket.SendBufferSize = SendBufferSize;
                Socket.ReceiveBufferSize = ReceiveBufferSize;
                Socket.NoDelay = true;

                SetKeepAlive(Socket);

                State = SocketState.Connect;
                BuildConnectTime = DateTime.Now;
                OnConnectChanged();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns at once. The outcome arrives through ConnectChanged, with State set to Connect
        /// by OnConnect or to Failure here.
        /// </summary>
        public void Connect(string ip, int port)
        {
            IsDispose = false;
            if (Socket != null)
                return;
            IP = ip;
            Port = port;
            new Thread(() =>
            {
                try
                {
                    if (!OnConnect())
                    {
                        State = SocketState.Failure;
                        OnConnectChanged();
                        return;
                    }
                    OnConnectChanged();
                    SocketReceive();
                }
                catch { }
            }).Start();
        }

        /// <summary>
        /// Blocks the calling thread for up to ConnectTimeout milliseconds. A timeout, a failed
        /// callback or an exception all leave Socket null and return false.
        /// </summary>
        private bool OnConnect()
        {
            try
            {
                if (!CreateSocket())
                {
                    return false;
                }

                try
                {
                    TimeoutObject.Reset();
                    Socket.BeginConnect(IP, Port, new AsyncCallback(ConnectCallback), Socket);
                    if (TimeoutObject.WaitOne(ConnectTimeout, false))
                    {
                        if (!IsConnectionSuccessful)
                        {
                            Socket = null;
                        }
                    }
                    else
                    {
                        Socket = null;
                    }
                }
                catch
                {
                    Socket = null;
                    return false;
                }
                if (Socket is null)
                {
                    return false;
                }

                State = SocketState.Connect;
                BuildConnectTime = DateTime.Now;
                try
                {
                    // RemoteEndPoint can throw once the connection drops, so it falls back to an
                    // empty string.
                    RemoteEndPoint = Socket.RemoteEndPoint.ToString();
                }
                catch
                {
                    RemoteEndPoint = "";
                }
                LocalEndPoint = Socket.LocalEndPoint;

                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool CreateSocket()
        {
            if (Socket != null)
            {
                return false;
            }

            Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                SendBufferSize = SendBufferSize,
                ReceiveBufferSize = ReceiveBufferSize,
                NoDelay = true
            };
            SetKeepAlive(Socket);
            return true;
        }

        /// <summary>
        /// Runs on ThreadReceive. It exits when IsDispose is set, Socket becomes null or State
        /// leaves Connect, and any read error ends the connection through AbnormalClose.
        /// </summary>
        private void OnSocketReceive()
        {
            while (!IsDispose)
            {
                if (Socket is null)
                    return;
                if (State != SocketState.Connect)
                {
                    return;
                }

                // A fresh buffer on every pass, so an array already handed out is never
                // overwritten.
                var data = new byte[ReceiveBufferSize];
                int length;
                try
                {
                    length = Socket.Receive(data, ReceiveBufferSize, SocketFlags.None);
                }
                catch
                {
                    AbnormalClose();
                    return;
                }

                // Receive returns 0 when the peer closes gracefully, and that is treated the same
                // as an error.
                if (length < 1)
                {
                    AbnormalClose();
                    return;
                }

                // For example, a 120-byte read into the 655360-byte buffer yields a 120-byte
                // array.
                var byTmp = new byte[length];
                Array.Copy(data, 0, byTmp, 0, length);
                if (WaitReturn)
                {
                    SendResult = byTmp;
                    WaitReturn = false;
                    mre.Set();
                }
                else
                {
                    OnReceive(byTmp);
                }
            }
        }

        /// <summary>
        /// Starts the receive thread unless the existing one reports Running.
        /// </summary>
        public void SocketReceive()
        {
            if (ThreadReceive is null || ThreadReceive.ThreadState != ThreadState.Running)
            {
                ThreadReceive = new Thread(OnSocketReceive);
                ThreadReceive.Start();

            }
        }

        /// <summary>
        /// Called by the watchdog. CloseSocket leaves State unchanged, so after the 5-second pause
        /// State is still Connect unless Close or AbnormalClose ran meanwhile, and only then is a
        /// reconnect attempted.
        /// </summary>
        protected void ReceiveTimeoutClose()
        {
            if (IsDispose)
                return;
            if (State != SocketState.Connect)
                return;
            try
            {
                CloseSocket();
                Thread.Sleep(5000);
                if (State == SocketState.Connect)
                    ReceiveTimeoutConnect();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Like Connect, but a successful reconnect starts the watchdog and the receive thread
        /// directly, without raising ConnectChanged.
        /// </summary>
        public void ReceiveTimeoutConnect()
        {
            IsDispose = false;
            if (Socket != null)
                return;
            new Thread(() =>
            {
                try
                {
                    if (!OnConnect())
                    {
                        State = SocketState.Failure;
                        OnConnectChanged();
                        return;
                    }
                    StartReceiveTimeout();
                    SocketReceive();
                }
                catch { }
            }).Start();
        }
        /// <summary>
        /// Acts only from the Connect state. State becomes Abnormal before the socket closes, so a
        /// later Close returns early and ConnectChanged is raised once.
        /// </summary>
        protected void AbnormalClose()
        {
            if (IsDispose)
                return;
            if (State != SocketState.Connect)
                return;
            try
            {
                State = SocketState.Abnormal;
                CloseSocket();
                OnConnectChanged();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns true for null or empty data. It returns false when disposed, not connected, or
        /// when any chunk is short or throws. For example, 1,500,000 bytes with SendBufferSize
        /// 655360 go out as 655360, 655360 and 189280 bytes. Chunks sent before a failure are not
        /// taken back.
        /// </summary>
        public bool Send(byte[] data)
        {
            if (data is null || data.Length == 0)
                return true;

            if (IsDispose)
                return false;

            lock (sendLock)
            {
                var length = 0;

                if (data.Length > SendBufferSize)
                {
                    var offset = 0;
                    var needSend = data.Length - offset;

                    while (needSend > 0)
                    {
                        var buff = new byte[Math.Min(needSend, SendBufferSize)];
                        Array.Copy(data, offset, buff, 0, buff.Length);
                        offset += buff.Length;
                        needSend = data.Length - offset;

                        // State is checked before every chunk, so a connection lost mid-message
                        // stops the loop.
                        if (State != SocketState.Connect)
                        {
                            return false;
                        }

                        try
                        {
                            length = Socket.Send(buff);
                        }
                        catch
                        {
                            length = 0;
                        }

                        if (buff.Length != length)
                        {
                            return false;
                        }
                    }

                    return true;
                }
                else
                {
                    if (State != SocketState.Connect)
                        return false;

                    try
                    {
                        length = Socket.Send(data);
                    }
                    catch
                    {
                    }

                    // If Send throws, length stays 0 and the result is false.
                    return (data.Length == length);
                }
            }
        }

        /// <summary>
        /// Sends data and blocks for up to 5000 ms for the next chunk the receive thread reads. The
        /// reply is that one raw chunk, with no framing. It returns an empty array on a timeout,
        /// missing input, disposal, a lost connection or an exception. sendLock is held during the
        /// wait, so other senders queue behind it.
        /// </summary>
        public byte[] SendWaitReturn(byte[] data)
        {
            if (data is null || data.Length == 0)
                return new byte[0];

            if (IsDispose)
                return new byte[0];

            lock (sendLock)
            {
                if (State != SocketState.Connect)
                    return new byte[0];

                try
                {
                    // Clearing the result, resetting mre and raising WaitReturn all happen before
                    // sending, so a fast reply is not routed to the Receive event.
                    SendResult = new byte[0];
                    mre.Reset();
                    WaitReturn = true;
                    Socket.Send(data);
                    mre.WaitOne(5000);
                    // Cleared again after a timeout so that later data goes to Receive.
                    WaitReturn = false;
                    var result = SendResult;
                    SendResult = new byte[0];
                    return result;
                }
                catch
                {
                }

                return new byte[0];
            }
        }

        #endregion

        #region Socket Client Events

        public event SocketEvent.SocketReceiveEventHandler Receive;

        protected void OnReceive(byte[] data)
        {

            LastReceiveTime = DateTime.Now;
            Receive?.Invoke(this, data);
        }


        private Thread ThreadReceive;
        /// <summary>
        /// Restarts the silence clock, stops any existing watchdog, and starts a new one only when
        /// ReceiveTimeout is positive.
        /// </summary>
        private void StartReceiveTimeout()
        {
            LastReceiveTime = DateTime.Now;

            if (ThreadReceiveTimeout != null)
            {
                ThreadReceiveTimeout.Abort();
            }
            if (ReceiveTimeout > 0 && (ThreadReceiveTimeout is null || ThreadReceiveTimeout.ThreadState != ThreadState.Running))
            {
                ThreadReceiveTimeout = new Thread(OnReceiveTimeout);
                ThreadReceiveTimeout.Start();

            }
        }

        /// <summary>
        /// Polls once a second. With ReceiveTimeout 30000 and no data, it calls ReceiveTimeoutClose
        /// roughly 30 to 31 seconds after the last receive, and it quits silently if IsDispose is
        /// set first.
        /// </summary>
        private void OnReceiveTimeout()
        {
            while (DateTime.Now.Subtract(LastReceiveTime).TotalMilliseconds < ReceiveTimeout)
            {
                if (IsDispose)
                {
                    return;
                }
                Thread.Sleep(1000);
            }
            ReceiveTimeoutClose();
        }

        public event SocketEvent.SocketConnectChangedEventHandler ConnectChanged;

        /// <summary>
        /// Entering Connect starts the watchdog before the subscribers run.
        /// </summary>
        protected void OnConnectChanged()
        {
            if (State == SocketState.Connect)
            {
                StartReceiveTimeout();
            }

            ConnectChanged?.Invoke(this);
        }

        /// <summary>
        /// Sets IsDispose first so the receive loop and the watchdog stop. Shutdown and close
        /// errors are ignored, and Socket is nulled so a later Connect can create a new one.
        /// </summary>
        private void CloseSocket()
        {
            IsDispose = true;
            if (Socket is null)
                return;

            try
            {
                Socket.Shutdown(SocketShutdown.Both);
                Socket.Disconnect(false);
            }
            catch
            {
            }

            try
            {
                Socket?.Close();
            }
            catch
            {
            }

            Socket = null;
        }

        /// <summary>
        /// Does nothing in the Dispose or Abnormal state. Otherwise, including after Failure, it
        /// marks the client Dispose, closes the socket and raises ConnectChanged.
        /// </summary>
        public void Close()
        {
            if (State == SocketState.Dispose || State == SocketState.Abnormal)
                return;

            State = SocketState.Dispose;
            CloseSocket();
            OnConnectChanged();
        }

        public override string ToString()
        {
            return RemoteEndPoint;
        }

        #endregion

        /// <summary>
        /// Runs on an I/O completion thread. IsConnectionSuccessful is written before TimeoutObject
        /// is set, so OnConnect reads the final value.
        /// </summary>
        private void ConnectCallback(IAsyncResult asyncresult)
        {
            try
            {
                IsConnectionSuccessful = false;
                var socket = asyncresult.AsyncState as Socket;
                if (socket != null)
                {
                    socket.EndConnect(asyncresult);
                    IsConnectionSuccessful = true;
                }
            }
            catch
            {
                IsConnectionSuccessful = false;
            }
            finally
            {
                TimeoutObject.Set();
            }
        }

        public void Dispose()
        {
            IsDispose = true;
            Close();
        }

        /// <summary>
        /// Marshal.SizeOf of a uint is 4, so the buffer is 12 bytes with fields at offsets 0, 4 and
        /// 8. With the default of 60000, bytes 4 to 7 hold 60000 and bytes 8 to 11 hold 1000.
        /// </summary>
        private void SetKeepAlive(Socket socket)
        {
            if (KeepAliveTimeout == 0)
                return;

            //心跳设置
            uint dummy = 0;

            //保存结构体输入、输出数据
            var inOptionValues = new byte[Marshal.SizeOf(dummy) * 3];

            //打开keep-alive
            BitConverter.GetBytes(1).CopyTo(inOptionValues, 0);

            //检测无数据的时间，毫秒,这里我设置的是60秒，即60秒后没反应，则开始探测,之后按TcpKeepAlivePacketInterval参数的设置，发送探测包
            BitConverter.GetBytes((uint)KeepAliveTimeout).CopyTo(inOptionValues, Marshal.SizeOf(dummy));

            //探测时间间隔,这里我设置了1秒
            BitConverter.GetBytes((uint)1000).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);

            //控制socket的keep-alive,
            socket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
        }

    }


    /// <summary>
    /// socket client state
    /// </summary>
    public enum SocketState
    {
        /// <summary>
        /// The initial state, and the state after Close.
        /// </summary>
        Dispose,

        Connect,

        /// <summary>
        /// Set when Connect or ReceiveTimeoutConnect cannot connect.
        /// </summary>
        Failure,

        /// <summary>
        /// Set when a read fails or the peer closes the connection.
        /// </summary>
        Abnormal
    }

}
