/*
 * An options dialog that loads the player ini file and the launcher config into four tabs
 * (display, graphics, sound, network) and writes them back when Save is clicked. Each tab builder
 * fills control fields that SaveAll later reads, so all four are built in the constructor before
 * the dialog can be shown. Most starting values come from the shared ini field. The chosen
 * resolution is read through a second IniFile that is first passed to Display.Repair. Cancel
 * closes the dialog without writing anything. The network test pings the server on a pool thread
 * and posts the result back to the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxlaVan
{
    internal class SettingsForm : Form
    {
        /// <summary>
        /// Parallel arrays: index i gives the ini key prefix and the checkbox text for the same
        /// channel. Their order and length of four must match chkSound, tbVol and the loops in
        /// SoundTab and SaveAll.
        /// </summary>
        private static readonly string[] SoundKeys = { "Music", "Sound", "Skill", "Interface" };
        private static readonly string[] SoundNames = { "Music", "Ambient sound", "Skill sounds", "Interface sounds" };

        private readonly LauncherConfig cfg;
        /// <summary>
        /// Opened once per dialog. The tabs read their starting values from it, and SaveAll writes
        /// every setting back through it before a single Save.
        /// </summary>
        private readonly IniFile ini = new IniFile(Paths.PlayerIni);

        private ComboBox cbRes;
        private RadioButton rbFull, rbWin;
        private RadioButton rbC16, rbC32;
        private TrackBar tbTex, tbFxLod, tbFxDist;
        private ComboBox cbAa;
        private CheckBox[] chkSound = new CheckBox[4];
        private TrackBar[] tbVol = new TrackBar[4];
        private CheckBox chkClose;
        private Label lblTest;

        public SettingsForm(LauncherConfig cfg)
        {
            // Every tab reads cfg, so it is stored before the tabs are built.
            this.cfg = cfg;
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Zu Online - Options";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 400);
            BackColor = Color.FromArgb(14, 34, 38);
            ForeColor = Color.FromArgb(230, 235, 230);
            Font = new Font("Segoe UI", 9F);

            TabControl tabs = new TabControl
            {
                Location = new Point(10, 10),
                Size = new Size(400, 340),
            };
            tabs.TabPages.Add(DisplayTab());
            tabs.TabPages.Add(GraphicsTab());
            tabs.TabPages.Add(SoundTab());
            tabs.TabPages.Add(NetworkTab());
            Controls.Add(tabs);

            Button ok = new Button { Text = "Save", Location = new Point(244, 360), Size = new Size(80, 28),
                DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(25, 110, 105) };
            Button cancel = new Button { Text = "Cancel", Location = new Point(330, 360), Size = new Size(80, 28),
                DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
            // SaveAll runs in the Click handler, and the button's DialogResult then closes the
            // dialog with OK.
            ok.Click += delegate { SaveAll(); };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            ResumeLayout(true);
        }

        private TabPage Page(string title)
        {
            return new TabPage(title) { BackColor = Color.FromArgb(18, 44, 48), ForeColor = ForeColor };
        }

        private Label Lbl(Control parent, string text, int x, int y)
        {
            Label l = new Label { Text = text, Location = new Point(x, y), AutoSize = true };
            parent.Controls.Add(l);
            return l;
        }

        private TabPage DisplayTab()
        {
            TabPage p = Page("Display");
            Lbl(p, "Resolution", 16, 20);
            cbRes = new ComboBox { Location = new Point(130, 16), Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
            // Items are built as "W x H" strings, so the current-resolution string below must use
            // the same format to match.
            foreach (Size s in Display.Modes())
            {
                cbRes.Items.Add(s.Width + " x " + s.Height);
            }
            // A separate reader is repaired and then queried for the resolution, while SaveAll
            // writes through the ini field.
            IniFile view = new IniFile(Paths.PlayerIni);
            Display.Repair(view);
            string current = view.Get("display", "ScreenWidth", "1024") + " x " + view.Get("display", "ScreenHeight", "768");
            // If the ini resolution is not among the listed modes, the last mode is selected. For
            // example, 800 x 600 with no such mode selects the final entry.
            cbRes.SelectedItem = cbRes.Items.Contains(current)
                ? current
                : cbRes.Items[cbRes.Items.Count - 1];
            p.Controls.Add(cbRes);

            Lbl(p, "Mode", 16, 60);
            rbFull = new RadioButton { Text = "Fullscreen", Location = new Point(130, 58), AutoSize = true };
            rbWin = new RadioButton { Text = "Windowed", Location = new Point(230, 58), AutoSize = true };
            (cfg.Borderless || ini.GetInt("display", "ScreenType", 1) == 0 ? rbFull : rbWin).Checked = true;
            // The resolution is disabled in fullscreen because SaveAll replaces it with the
            // primary screen size.
            rbFull.CheckedChanged += delegate { cbRes.Enabled = !rbFull.Checked; };
            cbRes.Enabled = !rbFull.Checked;
            p.Controls.Add(rbFull);
            p.Controls.Add(rbWin);

            Lbl(p, "Colour depth", 16, 100);
            // The panel gives the depth buttons their own container, so they form an exclusive
            // group separate from the mode buttons.
            Panel depth = new Panel { Location = new Point(126, 94), Size = new Size(200, 28) };
            rbC16 = new RadioButton { Text = "16-bit", Location = new Point(4, 4), AutoSize = true };
            rbC32 = new RadioButton { Text = "32-bit", Location = new Point(104, 4), AutoSize = true };
            (ini.GetInt("display", "ScreenDepth", 32) == 16 ? rbC16 : rbC32).Checked = true;
            depth.Controls.Add(rbC16);
            depth.Controls.Add(rbC32);
            p.Controls.Add(depth);

            Label hint = Lbl(p, "Changes apply the next time the game starts.", 16, 150);
            hint.ForeColor = Color.FromArgb(150, 170, 165);
            return p;
        }

        private TrackBar Slider(Control parent, string label, int y, int max, int value, string[] names)
        {
            Lbl(parent, label, 16, y + 6);
            // The value is clamped into 0..max so an out-of-range ini value cannot be assigned to
            // the TrackBar. For example, 5 with max 2 becomes 2 and shows names[2]. names needs
            // max + 1 entries.
            TrackBar tb = new TrackBar { Location = new Point(130, y), Width = 160, Minimum = 0, Maximum = max,
                Value = Math.Max(0, Math.Min(max, value)), TickFrequency = 1, LargeChange = 1 };
            Label val = Lbl(parent, names[tb.Value], 300, y + 6);
            tb.ValueChanged += delegate { val.Text = names[tb.Value]; };
            parent.Controls.Add(tb);
            return tb;
        }

        private TabPage GraphicsTab()
        {
            TabPage p = Page("Graphics");
            string[] levels = { "Low", "Medium", "High" };
            // This key string must stay identical to the one SaveAll writes, or the setting will
            // not round-trip.
            tbTex = Slider(p, "Texture detail", 14, 2, ini.GetInt("display", "TextureDetialType", 2), levels);
            tbFxLod = Slider(p, "Effect detail", 64, 2, ini.GetInt("display", "FxLOD", 2), levels);
            tbFxDist = Slider(p, "Effect distance", 114, 2, ini.GetInt("display", "FxDistance", 2), new string[] { "Near", "Medium", "Far" });

            Lbl(p, "Anti-aliasing", 16, 170);
            cbAa = new ComboBox { Location = new Point(130, 166), Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
            cbAa.Items.AddRange(new object[] { "Off", "2x", "4x", "8x" });
            int aa = ini.GetInt("display", "AntiAliased", 0);
            // Thresholds map the stored sample count to an index: 3 gives 2x, 6 gives 4x, 16 gives
            // 8x, and 0 or 1 gives Off.
            cbAa.SelectedIndex = aa >= 8 ? 3 : aa >= 4 ? 2 : aa >= 2 ? 1 : 0;
            p.Controls.Add(cbAa);

            Lbl(p, "Presets", 16, 220);
            string[] presetNames = { "Low", "Medium", "High" };
            for (int i = 0; i < 3; i++)
            {
                // The for-loop variable is shared by all iterations, so each handler needs its own
                // copy. Otherwise every button would see 3 and throw on the sliders.
                int level = i;
                Button b = new Button { Text = presetNames[i], Location = new Point(130 + i * 82, 214), Size = new Size(76, 26), FlatStyle = FlatStyle.Flat };
                b.Click += delegate
                {
                    tbTex.Value = level;
                    tbFxLod.Value = level;
                    tbFxDist.Value = level;
                    // Only the High preset turns anti-aliasing on, at 2x. Setting the slider
                    // values also fires their ValueChanged handlers, which refreshes the side
                    // labels.
                    cbAa.SelectedIndex = level == 2 ? 1 : 0;
                };
                p.Controls.Add(b);
            }
            return p;
        }

        private TabPage SoundTab()
        {
            TabPage p = Page("Sound");
            for (int i = 0; i < 4; i++)
            {
                int y = 16 + i * 56;
                chkSound[i] = new CheckBox
                {
                    Text = SoundNames[i], Location = new Point(16, y + 4), AutoSize = true,
                    Checked = ini.Get("Sound", SoundKeys[i] + "VolumeEnabled", "1") != "0",
                };
                tbVol[i] = new TrackBar
                {
                    Location = new Point(160, y), Width = 180, Minimum = 0, Maximum = 100, TickFrequency = 10,
                    Value = Math.Max(0, Math.Min(100, ini.GetInt("Sound", SoundKeys[i] + "Volume", 75))),
                };
                Label lbl = Lbl(p, tbVol[i].Value + "%", 345, y + 6);
                // Per-iteration locals keep each handler tied to its own row rather than to the
                // shared loop index.
                TrackBar tb = tbVol[i];
                CheckBox cb = chkSound[i];
                tb.ValueChanged += delegate { lbl.Text = tb.Value + "%"; };
                cb.CheckedChanged += delegate { tb.Enabled = cb.Checked; };
                // CheckedChanged fires only on changes, so the initial enabled state is set once
                // here. A disabled slider's value is still saved.
                tb.Enabled = cb.Checked;
                p.Controls.Add(chkSound[i]);
                p.Controls.Add(tbVol[i]);
            }
            return p;
        }

        private TabPage NetworkTab()
        {
            TabPage p = Page("Network");
            Lbl(p, "Server address", 16, 22);
            Lbl(p, cfg.ServerHost, 130, 22);
            Button test = new Button { Text = "Test", Location = new Point(290, 16), Size = new Size(70, 26), FlatStyle = FlatStyle.Flat };
            lblTest = Lbl(p, "", 130, 52);
            test.Click += delegate
            {
                lblTest.Text = "Testing...";
                lblTest.ForeColor = ForeColor;
                // The host is read on the UI thread before queueing, so the worker uses that
                // value.
                string host = cfg.ServerHost;
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    // Both pings block, so they run on a pool thread. Any result of zero or less
                    // is shown as offline.
                    int web = ServerList.Ping(host, 80);
                    int login = GameTunnel.LoginPing(host, cfg.BaseUrl);
                    // BeginInvoke needs a live handle, so the result is dropped if the form has
                    // closed.
                    if (IsDisposed || !IsHandleCreated)
                    {
                        return;
                    }
                    try
                    {
                        // The form can close between the check above and this call. The resulting
                        // disposal or invalid-operation exception is swallowed, since there is
                        // nothing left to update.
                        BeginInvoke((Action)delegate
                        {
                            // This runs later on the UI thread, so the label is checked again.
                            if (lblTest.IsDisposed)
                            {
                                return;
                            }
                            lblTest.Text = "Web: " + (web > 0 ? web + " ms" : "offline")
                                + "    Login: " + (login > 0 ? login + " ms" : "offline");
                            // Green only when both pings answered.
                            lblTest.ForeColor = web > 0 && login > 0 ? Color.LightGreen : Color.Salmon;
                        });
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                });
            };
            p.Controls.Add(test);

            chkClose = new CheckBox
            {
                Text = "Close the launcher when the game starts", Location = new Point(16, 96), AutoSize = true,
                Checked = cfg.CloseOnPlay,
            };
            p.Controls.Add(chkClose);

            Label hint = Lbl(p, "The address is used for the server list, news, updates\nand registration (http://<address>/). Set by the distributor.", 16, 130);
            hint.ForeColor = Color.FromArgb(150, 170, 165);
            return p;
        }

        private void SaveAll()
        {
            // For example, "1920 x 1080" splits into "1920 " and " 1080", which are trimmed below.
            // With no selection, it falls back to 1024 x 768.
            string[] size = ((string)cbRes.SelectedItem ?? "1024 x 768").Split('x');
            ini.Set("display", "ScreenWidth", size[0].Trim());
            ini.Set("display", "ScreenHeight", size[1].Trim());
            // ScreenType is always written as 1. Fullscreen is recorded in cfg.Borderless instead,
            // with the size overwritten by the primary screen bounds.
            ini.Set("display", "ScreenType", "1");
            cfg.Borderless = rbFull.Checked;
            if (rbFull.Checked)
            {
                Rectangle b = Screen.PrimaryScreen.Bounds;
                ini.Set("display", "ScreenWidth", b.Width.ToString());
                ini.Set("display", "ScreenHeight", b.Height.ToString());
            }
            ini.Set("display", "ScreenDepth", rbC16.Checked ? "16" : "32");
            ini.Set("display", "TextureDetialType", tbTex.Value.ToString());
            ini.Set("display", "FxLOD", tbFxLod.Value.ToString());
            ini.Set("display", "FxDistance", tbFxDist.Value.ToString());
            // The combo index maps back to the stored sample count; Math.Max turns an index of -1
            // into Off.
            ini.Set("display", "AntiAliased", new[] { "0", "2", "4", "8" }[Math.Max(0, cbAa.SelectedIndex)]);
            for (int i = 0; i < 4; i++)
            {
                ini.Set("Sound", SoundKeys[i] + "VolumeEnabled", chkSound[i].Checked ? "1" : "0");
                ini.Set("Sound", SoundKeys[i] + "Volume", tbVol[i].Value.ToString());
            }
            // The ini file is written before the launcher config, and the config gets the close
            // option only after that.
            ini.Save();
            cfg.CloseOnPlay = chkClose.Checked;
            cfg.Save();
        }
    }
}
