using System;
using System.IO;
using System.Windows.Forms;

namespace IxlaVan
{
    // Installs the client from the patch host into a folder the player chooses.
    // The last folder started and the last folder finished are kept in a small
    // ini in the user's application data, so an interrupted install is found
    // again at the next start.
    static class Installer
    {
        const long NeededBytes = 3200L * 1024 * 1024;   // "about 3.2 GB"

        static IniFile State()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZuOnline");
            Directory.CreateDirectory(dir);
            return new IniFile(Path.Combine(dir, "install.ini"));
        }

        static string StateDir(string key)
        {
            string dir = State().Get("install", key, "");
            return dir.Length > 0 ? dir : null;
        }

        static void SetStateDir(string key, string dir)
        {
            IniFile ini = State();
            ini.Set("install", key, dir);
            ini.Save();
        }

        static bool Same(string a, string b)
        {
            return a != null && b != null && string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        public static bool ClientPresent(string dir)
        {
            return dir != null && File.Exists(Path.Combine(dir, "ZuOnline.exe"));
        }

        public static string LastDir() { return StateDir("LastDir"); }

        public static string SavedInstallDir() { return StateDir("InstallDir"); }

        public static bool Unfinished(string dir)
        {
            return dir != null && Same(dir, LastDir()) && !Same(dir, SavedInstallDir());
        }

        // A folder that already holds other things gets a subfolder for the game.
        public static string TargetFor(string chosen)
        {
            if (ClientPresent(chosen) || Same(chosen, LastDir()) || !Directory.Exists(chosen)
                || Directory.GetFileSystemEntries(chosen).Length == 0) return chosen;
            return Path.Combine(chosen, "ZuOnline");
        }

        public static string Validate(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, "install.tmp");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace;
                if (free < NeededBytes)
                    return "There is not enough free space for Zu Online in " + dir + ": it needs about 3.2 GB and " + (free >> 20) + " MB are free.";
            }
            catch (Exception ex) { return "Zu Online can't be installed in " + dir + ": " + ex.Message; }
            return null;
        }

        // Files already there pass the updater's SHA-1 check and are not fetched
        // again, so running it a second time continues an interrupted install.
        public static void Install(string baseUrl, string dir, Action<string, int> progress)
        {
            SetStateDir("LastDir", dir);
            Directory.CreateDirectory(dir);
            string root = Paths.Root;
            Paths.Root = dir;
            try
            {
                progress("Reading the file list from " + baseUrl + "...", -1);
                Updater u = new Updater(baseUrl);
                u.Check(false, progress);
                u.Download(progress);
            }
            finally { Paths.Root = root; }
        }

        public static void Finish(string dir, string host)
        {
            IniFile ini = new IniFile(Path.Combine(dir, "launcher.ini"));
            ini.Set("launcher", "ServerHost", host);
            ini.Save();
            SetStateDir("InstallDir", dir);

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            IniFile link = new IniFile(Path.Combine(desktop, "Zu Online.url"));
            link.Set("InternetShortcut", "URL", new Uri(Application.ExecutablePath).AbsoluteUri);
            link.Set("InternetShortcut", "WorkingDirectory", dir);
            link.Save();
        }
    }
}
