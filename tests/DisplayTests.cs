using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace IxlaVan.Tests
{
    public class DisplayTests
    {
        static IniFile Ini(string text)
        {
            string file = Path.Combine(Temp.Dir(), "player.ini");
            File.WriteAllText(file, text);
            return new IniFile(file);
        }

        [Fact]
        public void RepairMendsOnlyWhatWouldStopTheGame()
        {
            List<Size> modes = Display.Modes();
            Size largest = modes[modes.Count - 1];
            Assert.Equal(Screen().Size, largest);

            IniFile good = Ini("[display]\r\nScreenWidth=" + modes[0].Width + "\r\nScreenHeight=" + modes[0].Height + "\r\nScreenDepth=16\r\n");
            Assert.Empty(Display.Repair(good));

            IniFile badSize = Ini("[display]\r\nScreenWidth=123\r\nScreenHeight=45\r\nScreenDepth=32\r\n");
            Assert.Single(Display.Repair(badSize));
            Assert.Equal(largest.Width, badSize.GetInt("display", "ScreenWidth", 0));
            Assert.Equal(largest.Height, badSize.GetInt("display", "ScreenHeight", 0));

            IniFile badDepth = Ini("[display]\r\nScreenWidth=" + largest.Width + "\r\nScreenHeight=" + largest.Height + "\r\nScreenDepth=24\r\n");
            Assert.Single(Display.Repair(badDepth));
            Assert.Equal(32, badDepth.GetInt("display", "ScreenDepth", 0));
        }

        static Rectangle Screen() { return System.Windows.Forms.Screen.PrimaryScreen.Bounds; }

        [Fact]
        public void DpiMarkKeepsTheFlagsAlreadyThere()
        {
            string exe = Path.Combine(Temp.Dir(), "ZuOnline.exe");
            const string layers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(layers)) key.SetValue(exe, "WINXPSP3");
            GameWindow.MarkDpiAware(exe);
            GameWindow.MarkDpiAware(exe);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(layers))
            {
                Assert.Equal("WINXPSP3 HIGHDPIAWARE", key.GetValue(exe));
                key.DeleteValue(exe);
            }
        }
    }
}
