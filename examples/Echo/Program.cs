/*
 * Reads a port and words from the command line, then checks both transports over loopback. A TCP
 * server echoes each buffer back on the same connection, and a client sends each word and prints
 * the reply. After that, one UdpSocket listens on the same port number and a second one sends it
 * each word, and each datagram is printed as it arrives. Two wait handles order the steps: words
 * go out only after ConnectChanged reports Connect or 5 s pass, and closing waits until every
 * datagram is counted or 5 s pass.
 */
#region using

using System;
using System.Linq;
using System.Text;
using System.Threading;
using SocketEx.Tcp;
using SocketEx.Udp;

#endregion

namespace Echo
{
    /// <summary>
    /// Echo example: each word goes to a SocketServer that sends it back, then to a UdpSocket
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // At least one word must follow a port that parses as an int. For example, "Echo.exe
            // 9000 hi" gives port 9000 and words ["hi"], while "Echo.exe hi" exits with 1.
            if (args.Length < 2 || !int.TryParse(args[0], out var port))
            {
                Console.WriteLine("usage: Echo.exe PORT WORD...");
                return 1;
            }

            var words = args.Skip(1).ToArray();

            var server = new SocketServer();
            // The handler replies on the connection c that delivered the data, so each client gets
            // back its own bytes.
            server.Receive += (c, data) => c.Send(data);
            if (!server.Listen("127.0.0.1", port))
            {
                Console.WriteLine($"cannot listen on {port}");
                return 1;
            }

            var connected = new ManualResetEvent(false);
            var client = new SocketClient();
            client.ConnectChanged += c =>
            {
                if (c.State == SocketState.Connect)
                    connected.Set();
            };
            client.Connect("127.0.0.1", port);
            // The result of WaitOne is ignored, so after 5 s the words are sent even if no Connect
            // state was seen.
            connected.WaitOne(5000);
            foreach (var word in words)
            {
                var reply = client.SendWaitReturn(Encoding.UTF8.GetBytes(word));
                Console.WriteLine($"tcp: {word} -> {Encoding.UTF8.GetString(reply)}");
            }

            // Starts at the word count and is signalled once per datagram, so the Wait below
            // returns early only when all words have come back.
            var received = new CountdownEvent(words.Length);
            var udp = new UdpSocket();
            udp.Receive += (data, point) =>
            {
                Console.WriteLine($"udp: {Encoding.UTF8.GetString(data)} from {point}");
                received.Signal();
            };
            // TCP and UDP ports are separate, so the server's port number can be reused here.
            udp.OpenUdp(port);
            var sender = new UdpSocket();
            foreach (var word in words)
            {
                sender.Send(Encoding.UTF8.GetBytes(word), "127.0.0.1", port);
            }
            received.Wait(5000);

            client.Close();
            server.Close();
            udp.CloseUdp();
            sender.CloseUdp();
            return 0;
        }
    }
}
