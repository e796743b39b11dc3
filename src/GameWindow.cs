using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace IxlaVan
{
    // Windows-side care for the game: compatibility flags and a borderless window.
    static class GameWindow
    {
        const string Layers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        const int GWL_STYLE = -16;
        const uint WS_POPUP = 0x80000000, WS_VISIBLE = 0x10000000;
        const uint SWP_FRAMECHANGED = 0x0020, SWP_SHOWWINDOW = 0x0040;

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, uint dwNewLong);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        // Per-user compatibility layer, keeping the flags already there.
        public static void MarkDpiAware(string exe)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Layers))
                {
                    string name = Path.GetFullPath(exe);
                    string flags = (key.GetValue(name) as string ?? "").Trim();
                    if (Array.IndexOf(flags.Split(' '), "HIGHDPIAWARE") < 0)
                        key.SetValue(name, (flags + " HIGHDPIAWARE").Trim());
                }
            }
            catch (Exception) { }
        }

        // Waits off the UI thread, for at most 30 s, for the game's main window.
        public static void MakeBorderless(Process game, Rectangle screen)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    IntPtr hwnd = IntPtr.Zero;
                    for (int i = 0; i < 150 && hwnd == IntPtr.Zero && !game.HasExited; i++)
                    {
                        Thread.Sleep(200);
                        game.Refresh();
                        hwnd = game.MainWindowHandle;
                    }
                    if (hwnd == IntPtr.Zero) return;
                    SetWindowLong(hwnd, GWL_STYLE, WS_POPUP | WS_VISIBLE);
                    SetWindowPos(hwnd, IntPtr.Zero, screen.X, screen.Y, screen.Width, screen.Height, SWP_FRAMECHANGED | SWP_SHOWWINDOW);
                }
                catch (Exception) { }
            });
        }

        // Turns DEP off for the exe machine-wide; Windows asks for permission once.
        public static bool ApplyDepFix(string exe)
        {
            ProcessStartInfo psi = new ProcessStartInfo("reg.exe",
                "add \"HKLM\\" + Layers + "\" /v \"" + Path.GetFullPath(exe) + "\" /t REG_SZ /d DisableNXShowUI /f")
            { Verb = "runas", UseShellExecute = true };
            try
            {
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch (Exception) { return false; }   // declined or failed
        }
    }
}
