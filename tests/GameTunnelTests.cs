using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace IxlaVan.Tests
{
    public class GameTunnelTests
    {
        [Fact]
        public void OnlyALoopbackServerOtherThanTheHostNeedsTheTunnel()
        {
            Assert.True(GameTunnel.Needed("patch.game.example", "127.0.0.1"));
            Assert.True(GameTunnel.Needed("127.0.0.2", "127.0.0.1"));
            Assert.False(GameTunnel.Needed("127.0.0.1", "127.0.0.1"));
            Assert.False(GameTunnel.Needed("127.0.0.2", "10.0.0.5"));
        }

        [Fact]
        public void RelaysBytesBothWaysToTheHostsGamePort()
        {
            Assert.NotNull(GameTunnel.Ensure("127.0.0.3", "http://127.0.0.3/", delegate { }));

            TcpListener game = new TcpListener(IPAddress.Parse("127.0.0.2"), GameTunnel.GamePort);
            game.Start();
            try
            {
                Assert.Null(GameTunnel.Ensure("127.0.0.2", "http://127.0.0.2/", delegate { }));
                using (TcpClient client = new TcpClient("127.0.0.1", GameTunnel.GamePort))
                {
                    game.AcceptTcpClient().Close();   // Ensure's own check of the game port
                    TcpClient server = game.AcceptTcpClient();
                    client.GetStream().Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
                    Assert.Equal("ping", Read(server, 4));
                    server.GetStream().Write(Encoding.ASCII.GetBytes("pong"), 0, 4);
                    Assert.Equal("pong", Read(client, 4));
                    server.Close();
                }
            }
            finally { game.Stop(); }
        }

        static string Read(TcpClient c, int n)
        {
            c.ReceiveTimeout = 5000;
            byte[] buf = new byte[n];
            int got = 0;
            while (got < n) got += c.GetStream().Read(buf, got, n - got);
            return Encoding.ASCII.GetString(buf);
        }
    }
}
