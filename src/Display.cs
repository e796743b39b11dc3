using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace IxlaVan
{
    // Display modes offered in Options, and repairs of player.ini values that
    // would stop the game from starting.
    static class Display
    {
        static readonly Size[] Common =
        {
            new Size(800, 600), new Size(1024, 768), new Size(1152, 864), new Size(1280, 720), new Size(1280, 800),
            new Size(1280, 1024), new Size(1366, 768), new Size(1440, 900), new Size(1600, 900), new Size(1680, 1050),
            new Size(1920, 1080), new Size(1920, 1200), new Size(2560, 1440), new Size(3840, 2160),
        };

        // Smallest first; the primary screen's own size is always among them.
        public static List<Size> Modes()
        {
            Size screen = Screen.PrimaryScreen.Bounds.Size;
            List<Size> modes = new List<Size>();
            foreach (Size s in Common)
                if (s.Width <= screen.Width && s.Height <= screen.Height && s != screen) modes.Add(s);
            modes.Add(screen);
            modes.Sort(delegate(Size a, Size b) { return a.Width != b.Width ? a.Width.CompareTo(b.Width) : a.Height.CompareTo(b.Height); });
            return modes;
        }

        // Mends the ini in place without saving it; one line per fix.
        public static List<string> Repair(IniFile ini)
        {
            List<string> fixes = new List<string>();
            List<Size> modes = Modes();
            Size size = new Size(ini.GetInt("display", "ScreenWidth", 1024), ini.GetInt("display", "ScreenHeight", 768));
            if (!modes.Contains(size))
            {
                Size best = modes[modes.Count - 1];
                ini.Set("display", "ScreenWidth", best.Width.ToString());
                ini.Set("display", "ScreenHeight", best.Height.ToString());
                fixes.Add("Resolution " + size.Width + " x " + size.Height + " is not available, set to " + best.Width + " x " + best.Height);
            }
            int depth = ini.GetInt("display", "ScreenDepth", 32);
            if (depth != 16 && depth != 32)
            {
                ini.Set("display", "ScreenDepth", "32");
                fixes.Add("Colour depth " + depth + "-bit is not supported, set to 32-bit");
            }
            return fixes;
        }
    }
}
