using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IxlaVan
{
    // The game server runs on the patch host and lists its own loopback
    // address, so the client has to find it on this computer's loopback: a
    // small relay on 127.0.0.1 forwards the game port to the patch host.
    static class GameTunnel
    {
        public const int GamePort = 49119;
        static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(1);

        // Called on every paint: string checks only, no lookups.
        public static bool Needed(string host, string ip)
        {
            return ip != null && ip.StartsWith("127.") && ip != host;
        }

        // Ping of a tunnelled server: the game port on the patch host, -2 offline.
        public static int Status(string baseUrl)
        {
            return ServerList.Ping(new Uri(baseUrl).Host, GamePort);
        }

        // Ping of a listed server, as the server list and the system check show it.
        public static int Ping(string host, string baseUrl, GameServer s)
        {
            return Needed(host, s.Ip) ? Status(baseUrl) : ServerList.Ping(s.Ip, s.Port);
        }

        public static int LoginPing(string host, string baseUrl)
        {
            return Needed(host, "127.0.0.1") ? Status(baseUrl) : ServerList.Ping(host, GamePort);
        }

        // Null once 127.0.0.1:49119 leads to host:49119, else the reason for the message box.
        public static string Ensure(string host, string baseUrl, Action<string> progress)
        {
            if (ServerList.Ping("127.0.0.1", GamePort) > 0) return null;   // a relay from an earlier launcher
            progress("Checking the game server at " + host + "...");
            if (Status(baseUrl) < 0) return "The game server at " + host + " does not answer. Please try again later.";
            progress("Opening the connection to " + host + "...");
            TcpListener listener = new TcpListener(IPAddress.Loopback, GamePort);
            try { listener.Start(); }
            catch (SocketException ex) { return "The game port " + GamePort + " on this computer can't be opened: " + ex.Message; }
            // Foreground, so the relay outlives the launcher window.
            new Thread(delegate() { Relay(listener, host); }).Start();
            return null;
        }

        static void Relay(TcpListener listener, string host)
        {
            int open = 0;
            DateTime idleSince = DateTime.UtcNow;
            object gate = new object();
            try
            {
                while (true)
                {
                    if (!listener.Pending())
                    {
                        lock (gate) if (open == 0 && DateTime.UtcNow - idleSince > IdleLimit) return;
                        Thread.Sleep(100);
                        continue;
                    }
                    TcpClient client = listener.AcceptTcpClient();
                    TcpClient server = new TcpClient();
                    try { server.Connect(host, GamePort); }
                    catch (SocketException) { client.Close(); server.Close(); continue; }
                    lock (gate) open++;
                    new Thread(delegate()
                    {
                        Thread back = new Thread(delegate() { Pump(server, client); });
                        back.Start();
                        Pump(client, server);
                        back.Join();
                        lock (gate) { open--; idleSince = DateTime.UtcNow; }
                    }).Start();
                }
            }
            finally { listener.Stop(); }
        }

        // Copies one direction until it ends, then closes both sides so the other direction ends too.
        static void Pump(TcpClient from, TcpClient to)
        {
            try { from.GetStream().CopyTo(to.GetStream()); }
            catch (Exception) { }
            finally { from.Close(); to.Close(); }
        }
    }
}
