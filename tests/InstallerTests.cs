using System;
using System.IO;
using System.Net;
using Xunit;

namespace IxlaVan.Tests
{
    public class InstallerTests : IDisposable
    {
        readonly string root = Paths.Root;

        public InstallerTests()
        {
            // Installer keeps its state in application data and puts the shortcut on the desktop.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp.Dir());
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Temp.Dir());
        }

        public void Dispose() { Paths.Root = root; }

        [Fact]
        public void InstallsTheClientIntoAChosenFolder()
        {
            using (Site site = new Site())
            {
                site.Publish("1.0.9", "ZuOnline.exe", "client", "Profiles/player.ini", "[display]\r\n");
                string chosen = Temp.Dir();
                Temp.Write(Path.Combine(chosen, "notes.txt"), "not empty");
                string dir = Installer.TargetFor(chosen);
                Assert.Equal(Path.Combine(chosen, "ZuOnline"), dir);
                Assert.Null(Installer.Validate(dir));

                Installer.Install(site.Url, dir, delegate { });
                Installer.Finish(dir, "127.0.0.2");

                Assert.Equal(root, Paths.Root);
                Assert.True(Installer.ClientPresent(dir));
                Assert.True(File.Exists(Path.Combine(dir, "Profiles", "player.ini")));
                Assert.Equal(dir, Installer.SavedInstallDir());
                Assert.False(Installer.Unfinished(dir));
                Assert.Contains("ServerHost=127.0.0.2", File.ReadAllText(Path.Combine(dir, "launcher.ini")));
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                Assert.Single(Directory.GetFiles(desktop, "*.url"));
                // A folder that is the install itself, or empty, is used as it is.
                Assert.Equal(dir, Installer.TargetFor(dir));
                string empty = Temp.Dir();
                Assert.Equal(empty, Installer.TargetFor(empty));
            }
        }

        [Fact]
        public void AnInterruptedInstallIsReportedAndContinued()
        {
            using (Site site = new Site())
            {
                site.Publish("1.0.9", "a.rez", "first", "ZuOnline.exe", "client");
                File.Delete(Path.Combine(site.Dir, "launcher/files/ZuOnline.exe"));   // the download breaks off here
                string dir = Path.Combine(Temp.Dir(), "Game");

                Assert.Throws<WebException>(() => Installer.Install(site.Url, dir, delegate { }));
                Assert.Equal(dir, Installer.LastDir());
                Assert.True(Installer.Unfinished(dir));
                Assert.Equal(dir, Installer.TargetFor(dir));

                site.Publish("1.0.9", "a.rez", "first", "ZuOnline.exe", "client");
                Installer.Install(site.Url, dir, delegate { });
                Installer.Finish(dir, "127.0.0.2");
                Assert.Equal(1, site.Count("launcher/files/a.rez"));
                Assert.Equal(2, site.Count("launcher/files/ZuOnline.exe"));
                Assert.False(Installer.Unfinished(dir));
            }
        }

        [Fact]
        public void AFolderThatCannotBeCreatedIsRefused()
        {
            string file = Path.Combine(Temp.Dir(), "file");
            File.WriteAllText(file, "");
            Assert.Contains("can't be installed", Installer.Validate(Path.Combine(file, "Game")));
        }
    }
}
