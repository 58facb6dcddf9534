/*
 * xUnit tests that drive SocketServer and SocketClient over loopback. They check Listen results,
 * ConnectChanged states on both sides, client counts, whole-data delivery, broadcast,
 * request/reply, closing and reconnection after silence. Each ConnectChanged handler pushes its
 * state into a BlockingCollection, and Next takes states one at a time with a timeout, so
 * assertions follow the order in which events arrive. ClientCount is polled with SpinWait instead
 * of read once, because the server may update it after the client side has already seen Connect.
 * Each test listens on its own port, so no test binds a port another test holds.
 */
#region using

using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SocketEx.Tcp;
using Xunit;

#endregion

namespace SocketEx.Tests
{
    public class TcpTests
    {
        /// <summary>
        /// Timeout in milliseconds for every wait in these tests.
        /// </summary>
        private const int Wait = 5000;

        /// <summary>
        /// Returns the oldest queued state, or fails the test if none arrives within wait
        /// milliseconds.
        /// </summary>
        private static SocketState Next(BlockingCollection<SocketState> states, int wait = Wait)
        {
            Assert.True(states.TryTake(out var state, wait), "no ConnectChanged in time");
            return state;
        }

        /// <summary>
        /// Subscribes before calling Connect so the first state cannot be raised before anyone
        /// listens. The first state must be Connect.
        /// </summary>
        private static void Connect(SocketClient client, int port, BlockingCollection<SocketState> states)
        {
            client.ConnectChanged += c => states.Add(c.State);
            client.Connect("127.0.0.1", port);
            Assert.Equal(SocketState.Connect, Next(states));
        }

        [Fact]
        public void ListenStartsOrGivesFalseForBadAddressAndHeldPort()
        {
            using (var any = new SocketServer())
            using (var local = new SocketServer())
            using (var other = new SocketServer())
            {
                Assert.True(any.Listen(5510));
                Assert.Equal(5510, any.Port);
                new TcpClient("127.0.0.1", 5510).Close();

                Assert.True(local.Listen("127.0.0.1", 5511));
                Assert.Equal(5511, local.Port);
                new TcpClient("127.0.0.1", 5511).Close();

                // Both an address that cannot be parsed and a port already held by local give
                // false rather than throwing.
                Assert.False(other.Listen("no address", 5512));
                Assert.False(other.Listen("127.0.0.1", 5511));
            }
        }

        [Fact]
        public void ConnectRaisesConnectChangedOnBothSidesAndServerCountsClients()
        {
            using (var server = new SocketServer())
            using (var first = new SocketClient())
            using (var second = new SocketClient())
            {
                var serverStates = new BlockingCollection<SocketState>();
                server.ConnectChanged += c => serverStates.Add(c.State);
                Assert.True(server.Listen("127.0.0.1", 5520));

                var states = new BlockingCollection<SocketState>();
                Connect(first, 5520, states);
                Connect(second, 5520, states);

                // The server raises one Connect for each of the two clients.
                Assert.Equal(SocketState.Connect, Next(serverStates));
                Assert.Equal(SocketState.Connect, Next(serverStates));
                Assert.Equal(2, server.ClientCount);
            }
        }

        [Fact]
        public void SendArrivesWholeAtServerAndBroadCastReachesEveryClient()
        {
            using (var server = new SocketServer())
            using (var sender = new SocketClient { SendBufferSize = 1000 })
            using (var other = new SocketClient())
            {
                var received = new MemoryStream();
                server.Receive += (c, data) => { lock (received) received.Write(data, 0, data.Length); };
                Assert.True(server.Listen("127.0.0.1", 5530));
                var states = new BlockingCollection<SocketState>();
                Connect(sender, 5530, states);
                Connect(other, 5530, states);

                var small = Encoding.UTF8.GetBytes("hello");
                // Byte values wrap from 0 to 255 repeatedly, so any reordered or lost chunk shows
                // up in the comparison.
                var large = Enumerable.Range(0, 4500).Select(i => (byte)i).ToArray();
                Assert.True(sender.Send(small));
                Assert.True(sender.Send(large));
                var expected = small.Concat(large).ToArray();
                // TCP may split or merge the two sends into any number of Receive calls, so the
                // test waits for all 5 + 4500 = 4505 bytes before comparing.
                Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.Length >= expected.Length; }, Wait));
                Assert.Equal(expected, received.ToArray());

                var heard = new BlockingCollection<string>();
                sender.Receive += (c, data) => heard.Add("sender " + Encoding.UTF8.GetString(data));
                other.Receive += (c, data) => heard.Add("other " + Encoding.UTF8.GetString(data));
                Assert.True(SpinWait.SpinUntil(() => server.ClientCount == 2, Wait));
                server.BroadCast(Encoding.UTF8.GetBytes("all"));
                Assert.True(heard.TryTake(out var one, Wait));
                Assert.True(heard.TryTake(out var two, Wait));
                // The two clients' handlers can fire in either order, so the replies are sorted
                // before comparing.
                Assert.Equal(new[] { "other all", "sender all" }, new[] { one, two }.OrderBy(s => s));
            }
        }

        [Fact]
        public void SendWaitReturnGivesThePeersAnswerOrEmpty()
        {
            using (var server = new SocketServer())
            using (var client = new SocketClient())
            {
                // Replies with the bytes reversed, except for "quiet", which gets no reply at all.
                server.Receive += (c, data) =>
                {
                    if (Encoding.UTF8.GetString(data) != "quiet")
                        c.Send(data.Reverse().ToArray());
                };
                Assert.True(server.Listen("127.0.0.1", 5540));
                Connect(client, 5540, new BlockingCollection<SocketState>());

                Assert.Equal(Encoding.UTF8.GetBytes("cba"), client.SendWaitReturn(Encoding.UTF8.GetBytes("abc")));
                // With no reply, SendWaitReturn is expected to return an empty array rather than
                // null or throw.
                Assert.Empty(client.SendWaitReturn(Encoding.UTF8.GetBytes("quiet")));
            }
        }

        [Fact]
        public void ConnectWhereNothingListensFailsAndSendGivesFalse()
        {
            using (var client = new SocketClient())
            {
                var states = new BlockingCollection<SocketState>();
                client.ConnectChanged += c => states.Add(c.State);
                client.Connect("127.0.0.1", 5550);
                // The wait is doubled because a refused connect may take longer than a normal
                // event to report Failure. After that, Send gives false.
                Assert.Equal(SocketState.Failure, Next(states, 2 * Wait));
                Assert.False(client.Send(new byte[] { 1 }));
            }
        }

        [Fact]
        public void CloseClientIsAbnormalForEachClientAndClosedServerRefusesConnect()
        {
            using (var server = new SocketServer())
            using (var first = new SocketClient())
            using (var second = new SocketClient())
            using (var late = new SocketClient())
            {
                Assert.True(server.Listen("127.0.0.1", 5560));
                var firstStates = new BlockingCollection<SocketState>();
                var secondStates = new BlockingCollection<SocketState>();
                Connect(first, 5560, firstStates);
                Connect(second, 5560, secondStates);
                Assert.True(SpinWait.SpinUntil(() => server.ClientCount == 2, Wait));

                // Dropping clients from the server side shows up on each client as Abnormal, not
                // Dispose, and leaves the count at 0.
                server.CloseClient();
                Assert.Equal(SocketState.Abnormal, Next(firstStates));
                Assert.Equal(SocketState.Abnormal, Next(secondStates));
                Assert.Equal(0, server.ClientCount);

                server.Close();
                var lateStates = new BlockingCollection<SocketState>();
                late.ConnectChanged += c => lateStates.Add(c.State);
                late.Connect("127.0.0.1", 5560);
                // After server.Close, nothing listens on 5560, so a new client gets Failure.
                Assert.Equal(SocketState.Failure, Next(lateStates, 2 * Wait));
            }
        }

        [Fact]
        public void SilentConnectionIsClosedAndConnectedAgainAfterReceiveTimeout()
        {
            using (var server = new SocketServer())
            using (var client = new SocketClient { ReceiveTimeout = 2000 })
            {
                var serverStates = new BlockingCollection<SocketState>();
                server.ConnectChanged += c => serverStates.Add(c.State);
                Assert.True(server.Listen("127.0.0.1", 5570));
                Connect(client, 5570, new BlockingCollection<SocketState>());
                Assert.Equal(SocketState.Connect, Next(serverStates));

                // The first Abnormal on the server marks the silent client being dropped.
                Assert.Equal(SocketState.Abnormal, Next(serverStates));
                var away = Stopwatch.StartNew();
                Assert.Equal(SocketState.Connect, Next(serverStates, 2 * Wait));
                // The new Connect must come at least 4000 ms after the drop and within 10000 ms.
                Assert.InRange(away.ElapsedMilliseconds, 4000, 2 * Wait);
                Assert.Equal(SocketState.Connect, client.State);

                // The cycle repeats. After client.Close, no further event may arrive within 6000
                // ms, which shows that Close stops reconnecting.
                Assert.Equal(SocketState.Abnormal, Next(serverStates));
                client.Close();
                Assert.False(serverStates.TryTake(out _, Wait + 1000), "connected again after Close");
            }
        }

        [Fact]
        public void CloseAndDisposeSetStateDisposeAndServerSeesClientGo()
        {
            using (var server = new SocketServer())
            using (var closed = new SocketClient())
            using (var disposed = new SocketClient())
            {
                Assert.True(server.Listen("127.0.0.1", 5580));
                var closedStates = new BlockingCollection<SocketState>();
                var disposedStates = new BlockingCollection<SocketState>();
                Connect(closed, 5580, closedStates);
                Connect(disposed, 5580, disposedStates);
                Assert.True(SpinWait.SpinUntil(() => server.ClientCount == 2, Wait));

                // A close started by the client reports Dispose on its own side, unlike the
                // Abnormal seen when the server drops it.
                closed.Close();
                Assert.Equal(SocketState.Dispose, Next(closedStates));
                Assert.False(closed.Send(new byte[] { 1 }));
                Assert.True(SpinWait.SpinUntil(() => server.ClientCount == 1, Wait));

                // Dispose must behave like Close: it gives the Dispose state, and the server's
                // count falls to 0.
                disposed.Dispose();
                Assert.Equal(SocketState.Dispose, Next(disposedStates));
                Assert.True(SpinWait.SpinUntil(() => server.ClientCount == 0, Wait));
            }
        }
    }
}
