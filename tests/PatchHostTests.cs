using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace IxlaVan.Tests
{
    public class PatchHostTests
    {
        [Fact]
        public void ServerListAndNewsAreReadFromThePatchHost()
        {
            using (Site site = new Site())
            {
                site.Add("patch/bgp/server.html", "[servers]\r\nMoonlit-Peak 127.0.0.1 49119\r\nShushan_Gate\t10.0.0.5  7000\r\nbroken row\r\n");
                site.Add("launcher/news.txt", "#Patch notes\n12-10|New launcher|http://x/\nPlain line\n");
                var servers = ServerList.Fetch(site.Url);
                Assert.Equal(2, servers.Count);
                Assert.Equal("Moonlit Peak", servers[0].Name);
                Assert.Equal("Shushan Gate", servers[1].Name);
                Assert.Equal("10.0.0.5", servers[1].Ip);
                Assert.Equal(7000, servers[1].Port);

                var news = News.Fetch(site.Url);
                Assert.True(news[0].Header);
                Assert.Equal("Patch notes", news[0].Text);
                Assert.Equal("12-10", news[1].Date);
                Assert.Equal("http://x/", news[1].Url);
                Assert.Equal("Plain line", news[2].Text);
                Assert.Null(news[2].Url);
            }
        }

        [Fact]
        public void UpdateCheckFetchesOnlyWhatDiffers()
        {
            using (new TempRoot())
            using (Site site = new Site())
            {
                Temp.Write(Path.Combine(Paths.Root, "same.rez"), "same");
                Temp.Write(Path.Combine(Paths.Root, "old.rez"), "old");
                site.Publish("2.0", "same.rez", "same", "old.rez", "new");
                Updater u = new Updater(site.Url);
                u.Check(false, delegate { });
                Assert.Single(u.Pending);
                u.Download(delegate { });
                Assert.Equal("new", File.ReadAllText(Path.Combine(Paths.Root, "old.rez")));
                Assert.Equal(0, site.Count("launcher/files/same.rez"));
                Assert.Equal("2.0", Updater.LocalVersion);

                // A manifest that its signature does not match is refused before anything is fetched.
                byte[] sig = File.ReadAllBytes(Path.Combine(site.Dir, "launcher/manifest.sig"));
                site.Publish("2.1", "old.rez", "altered");
                File.WriteAllBytes(Path.Combine(site.Dir, "launcher/manifest.sig"), sig);
                Assert.Throws<CryptographicException>(() => new Updater(site.Url).Check(false, delegate { }));
                Assert.Equal("new", File.ReadAllText(Path.Combine(Paths.Root, "old.rez")));

                site.Publish("3.0", "../outside.rez", "x");
                Assert.Throws<IOException>(() => new Updater(site.Url).Check(false, delegate { }));
            }
        }

        [Fact]
        public void LauncherSettingsAreKeptInLauncherIni()
        {
            using (new TempRoot())
            {
                new LauncherConfig { ServerHost = "127.0.0.2", SelectedServer = 1, CloseOnPlay = false }.Save();
                LauncherConfig c = LauncherConfig.Load();
                Assert.Equal("127.0.0.2", c.ServerHost);
                Assert.Equal(1, c.SelectedServer);
                Assert.False(c.CloseOnPlay);
            }
        }
    }
}
