using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace IxlaVan
{
    // "?" button: one line per reason the game might not start.
    internal class SystemCheckForm : Form
    {
        private readonly Label lblLines;

        public SystemCheckForm(LauncherConfig cfg)
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Zu Online - System check";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 330);
            BackColor = Color.FromArgb(14, 34, 38);
            ForeColor = Color.FromArgb(230, 235, 230);
            Font = new Font("Segoe UI", 9F);

            lblLines = new Label { Location = new Point(16, 16), Size = new Size(428, 260), Text = "Checking..." };
            Controls.Add(lblLines);
            Button close = new Button { Text = "Close", Location = new Point(364, 290), Size = new Size(80, 28),
                DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
            Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;
            ResumeLayout(true);

            List<string> lines = new List<string>();
            Shown += delegate
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    Run(cfg, delegate(string line)
                    {
                        // The dialog may be closed while the checks still run.
                        if (IsDisposed || !IsHandleCreated) return;
                        try
                        {
                            BeginInvoke((Action)delegate
                            {
                                if (lblLines.IsDisposed) return;
                                lines.Add(line);
                                lblLines.Text = string.Join("\n\n", lines.ToArray());
                            });
                        }
                        catch (ObjectDisposedException) { }
                        catch (InvalidOperationException) { }
                    });
                });
            };
        }

        internal static void Run(LauncherConfig cfg, Action<string> report)
        {
            string root = Paths.Root;
            report(Installer.ClientPresent(root) ? "Game client: OK (" + root + ")"
                : "Game client: ZuOnline.exe is not in " + root + ". Press PLAY to install it.");

            int running = Process.GetProcessesByName("ZuOnline").Length;
            report(running >= LauncherForm.MaxClients
                ? "Running games: " + running + " - at most " + LauncherForm.MaxClients + " can run at once. Close one first."
                : "Running games: " + running + " of " + LauncherForm.MaxClients + " - OK");

            // Shown only: StartGame repairs and saves them at start.
            List<string> fixes = Display.Repair(new IniFile(Paths.PlayerIni));
            report(fixes.Count == 0 ? "Display settings: OK"
                : "Display settings: " + string.Join("; ", fixes.ToArray()) + " (repaired when the game starts)");

            string host = cfg.ServerHost;
            int web = ServerList.Ping(host, 80), login = GameTunnel.LoginPing(host, cfg.BaseUrl);
            report("Web server " + host + ": " + (web > 0 ? web + " ms" : "offline"));
            report("Login: " + (login > 0 ? login + " ms" : "offline"));

            List<GameServer> list;
            try { list = ServerList.Fetch(cfg.BaseUrl); }
            catch (Exception ex) { report("Server list: not available (" + ex.Message + ")"); return; }
            foreach (GameServer s in list)
            {
                s.PingMs = GameTunnel.Ping(host, cfg.BaseUrl, s);
                report("Server " + s.Name + ": " + s.StatusText);
            }
        }
    }
}
