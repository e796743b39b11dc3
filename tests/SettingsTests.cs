/*
 * Drives the settings dialog through its visible controls and checks what Save writes to the
 * player and launcher INI files. A player.ini with fullscreen, 32-bit and level-2 graphics values
 * is placed under a temporary root before the config loads. The form's Shown handler then changes
 * options on two tabs and clicks Save, and the test reads both files back.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace IxlaVan.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Depth-first search that tests each control before its children and returns the first
        /// match of type T with exactly this Text, or null when none is found.
        /// </summary>
        static T Find<T>(Control parent, string text) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T && c.Text == text) return (T)c;
                T inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        static void Tab(Form f, string title)
        {
            // The tab control is found by its empty Text, so this takes the first TabControl with
            // no caption; if none exists, tabs is null and the next line throws.
            TabControl tabs = Find<TabControl>(f, "");
            tabs.SelectedTab = Find<TabPage>(tabs, title);
        }

        [Fact]
        public void SaveWritesThePlayerAndLauncherSettings()
        {
            using (new TempRoot())
            {
                Temp.Write(Path.Combine(Paths.Root, "Profiles", "player.ini"), "[display]\r\nScreenType=1\r\nScreenDepth=32\r\nTextureDetialType=2\r\nFxLOD=2\r\nFxDistance=2\r\nAntiAliased=2\r\n");
                LauncherConfig cfg = LauncherConfig.Load();
                DialogResult result;
                using (SettingsForm f = new SettingsForm(cfg))
                {
                    // The clicks run from Shown so that they happen inside ShowDialog's modal
                    // loop; Save has to close the dialog for ShowDialog to return, and the
                    // assertion expects it to return OK.
                    f.Shown += delegate
                    {
                        Find<RadioButton>(f, "Fullscreen").Checked = true;
                        Find<RadioButton>(f, "16-bit").Checked = true;
                        Tab(f, "Graphics");
                        // The assertions expect Low to replace the four level-2 graphics values
                        // from the seed file with 0.
                        Find<Button>(f, "Low").PerformClick();
                        Tab(f, "Network");
                        Find<CheckBox>(f, "Close the launcher when the game starts").Checked = false;
                        Find<Button>(f, "Save").PerformClick();
                    };
                    result = f.ShowDialog();
                }
                Assert.Equal(DialogResult.OK, result);

                IniFile player = new IniFile(Paths.PlayerIni);
                var screen = Screen.PrimaryScreen.Bounds;
                var written = new List<string>();
                // "?" is returned for any key that was not written, so a missing key shows up in
                // the list comparison.
                foreach (string key in new[] { "ScreenType", "ScreenWidth", "ScreenHeight", "ScreenDepth", "TextureDetialType", "FxLOD", "FxDistance", "AntiAliased" })
                    written.Add(player.Get("display", key, "?"));
                // The seed file has no width or height, so the expected size is the primary
                // screen's bounds.
                Assert.Equal(new[] { "1", screen.Width.ToString(), screen.Height.ToString(), "16", "0", "0", "0", "0" }, written);
                IniFile launcher = new IniFile(Paths.LauncherIni);
                Assert.Equal("1", launcher.Get("launcher", "Borderless", "?"));
                Assert.Equal("0", launcher.Get("launcher", "CloseOnPlay", "?"));
            }
        }
    }
}
