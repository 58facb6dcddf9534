/*
 * A single xUnit test of UdpSocket on loopback ports 5600 to 5602. It sends by host and port and
 * by IPEndPoint, filters by connected peer, and stops receiving after CloseUdp. Received datagrams
 * are queued as "text from endpoint" strings, and the assertions take them in arrival order with a
 * timeout.
 */
#region using

using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using SocketEx.Udp;
using Xunit;

#endregion

namespace SocketEx.Tests
{
    public class UdpTests
    {
        private const int Wait = 5000;

        [Fact]
        public void OpenUdpReceivesWhatIsSentFromConnectedPeerOnlyUntilClosed()
        {
            var receiver = new UdpSocket();
            var sender = new UdpSocket();
            var stranger = new UdpSocket();
            try
            {
                var heard = new BlockingCollection<string>();
                receiver.Receive += (data, point) => heard.Add(Encoding.UTF8.GetString(data) + " from " + point);
                // A second subscriber that throws checks that later datagrams are still delivered
                // to the first handler.
                receiver.Receive += (data, point) => throw new InvalidOperationException("subscriber fails");
                receiver.OpenUdp(5600);
                sender.OpenUdp(5601);
                stranger.OpenUdp(5602);
                var receiverEndPoint = new IPEndPoint(IPAddress.Loopback, 5600);

                sender.Send(Encoding.UTF8.GetBytes("by address"), "127.0.0.1", 5600);
                Assert.True(heard.TryTake(out var byAddress, Wait));
                Assert.Equal("by address from 127.0.0.1:5601", byAddress);

                // Neither the host name nor port 0 is expected to deliver anything, because the
                // next message heard must be "by end point".
                sender.Send(Encoding.UTF8.GetBytes("no ip"), "localhost", 5600);
                sender.Send(Encoding.UTF8.GetBytes("no port"), "127.0.0.1", 0);
                sender.Send(Encoding.UTF8.GetBytes("by end point"), receiverEndPoint);
                Assert.True(heard.TryTake(out var byEndPoint, Wait));
                Assert.Equal("by end point from 127.0.0.1:5601", byEndPoint);

                receiver.Connect("127.0.0.1", 5601);
                stranger.Send(Encoding.UTF8.GetBytes("stranger"), receiverEndPoint);
                sender.Send(Encoding.UTF8.GetBytes("peer"), receiverEndPoint);
                Assert.True(heard.TryTake(out var fromPeer, Wait));
                Assert.Equal("peer from 127.0.0.1:5601", fromPeer);

                receiver.CloseUdp();
                sender.Send(Encoding.UTF8.GetBytes("after close"), receiverEndPoint);
                // Nothing may arrive within 500 ms once the receiver is closed.
                Assert.False(heard.TryTake(out _, 500));
            }
            finally
            {
                // The receiver was already closed in the try block, so here CloseUdp runs on it a
                // second time.
                receiver.CloseUdp();
                sender.CloseUdp();
                stranger.CloseUdp();
            }
        }
    }
}
