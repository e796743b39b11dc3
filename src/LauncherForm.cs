/*
 * Runs the borderless, DPI-scaled launcher window. It paints everything itself in a fixed 980x620
 * logical space, animates it from a 33 ms timer, and maps mouse input back into that space to
 * hit-test its own buttons, server rows and news rows. Server lists and news are fetched on
 * thread-pool threads and handed back through Ui, which queues the result onto the form's thread
 * with BeginInvoke and drops it once closing has begun. The shared busy flag keeps the update
 * check, the install and the tunnel connection from overlapping; each disables PLAY and enables it
 * again in its completion callback. Play goes to Install when no client is present; otherwise it
 * may set up a tunnel, rewrites the player display settings, starts the game process and watches
 * its first 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace IxlaVan
{
    // Modern animated launcher: illustrated backdrop, streaming particles,
    // custom-drawn controls, server browser and news feed.
    internal class LauncherForm : Form
    {
        /// <summary>
        /// Design size in logical pixels. Every rectangle in this class is in this space, and
        /// OnPaint multiplies it by scale.
        /// </summary>
        const int LW = 980, LH = 620;      // logical size at 96 dpi
        /// <summary>
        /// Play refuses to start another game once this many processes with the game's name are
        /// running.
        /// </summary>
        public const int MaxClients = 3;

        readonly LauncherConfig cfg;
        readonly List<UiButton> buttons = new List<UiButton>();
        readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// About 30 frames per second. Each tick advances phase, eases hover and progress, moves
        /// the motes and repaints.
        /// </summary>
        readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer { Interval = 33 };
        /// <summary>
        /// Every 5 s starts a new ping pass over the current server list on a worker thread.
        /// </summary>
        readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// The fixed seed makes the mote field start the same on every run. Tick also uses it to
        /// respawn motes.
        /// </summary>
        readonly Random rnd = new Random(7);
        readonly List<Mote> motes = new List<Mote>();
        /// <summary>
        /// Point lists for the three ridge layers. BuildScene fills them before it paints the
        /// backdrop from them.
        /// </summary>
        readonly List<PointF[]> ridges = new List<PointF[]>();

        /// <summary>
        /// Device pixels per logical pixel, set once in the constructor. It is 1 in snapshot mode.
        /// </summary>
        float scale = 1f;
        Bitmap backdrop;
        UiButton btnPlay, btnRepair;
        /// <summary>
        /// LoadRemote replaces this list as a whole on the UI thread. RefreshStatus pings the list
        /// instance it captured, so swapping in a new list does not touch a ping pass already
        /// running.
        /// </summary>
        List<GameServer> servers = new List<GameServer>();
        List<NewsItem> news = new List<NewsItem>();
        /// <summary>
        /// Vertical offset in logical pixels subtracted from every news row. OnMouseWheel clamps it
        /// and LoadRemote resets it to 0.
        /// </summary>
        int newsScroll = 0;
        /// <summary>
        /// Indices under the cursor, or -1. OnMouseMove sets them and the paint methods read them.
        /// </summary>
        int hoverServer = -1, hoverNews = -1;
        string status = "Starting...";
        /// <summary>
        /// progress is the target percentage. shownProgress moves 20% of the remaining gap per
        /// tick, so a jump from 2 to 100 has covered about 98% of the way after 18 ticks.
        /// </summary>
        float progress = 0f, shownProgress = 0f;
        /// <summary>
        /// busy keeps update, install and connect work from overlapping. updateOk gates Play.
        /// installed decides between Install and the update check.
        /// </summary>
        bool busy = false, updateOk = false, installed = false;
        /// <summary>
        /// Animation clock, advanced by 0.08 per tick. It drives every sine-based pulse and the
        /// progress sheen.
        /// </summary>
        double phase = 0;
        /// <summary>
        /// A far off-screen point, so the cursor repels no mote while it is outside the window.
        /// </summary>
        PointF mouse = new PointF(-999, -999);

        // drag window
        Point dragFrom = Point.Empty;
        /// <summary>
        /// OnMouseDown sets this on empty space and OnMouseUp clears it. dragFrom holds the press
        /// point in client pixels.
        /// </summary>
        bool dragging = false;

        // panels (logical coords)
        readonly RectangleF serverPanel = new RectangleF(640, 92, 308, 300);
        readonly RectangleF newsPanel = new RectangleF(32, 322, 580, 208);
        /// <summary>
        /// Inner news area with 16 px side margins, 50 px for the heading and 12 px at the bottom.
        /// For the 580x208 panel that gives a 548x146 area at (48, 372).
        /// </summary>
        RectangleF NewsClip { get { return new RectangleF(newsPanel.X + 16, newsPanel.Y + 50, newsPanel.Width - 32, newsPanel.Height - 62); } }
        /// <summary>
        /// Row i of the server list. Rows are 50 px tall on a 58 px pitch, so row 0 starts at y 144
        /// and row 3 ends at 368, above the panel bottom at 392. That is why painting and
        /// hit-testing stop after four rows.
        /// </summary>
        RectangleF ServerRow(int i) { return new RectangleF(serverPanel.X + 14, serverPanel.Y + 52 + i * 58, serverPanel.Width - 28, 50); }

        // hero art
        readonly RectangleF portraitRect = new RectangleF(32, 86, 258, 190);
        /// <summary>
        /// Crop of the backdrop art made in BuildScene. It stays null when the art file is missing,
        /// and PaintPortrait then draws a plain panel.
        /// </summary>
        Bitmap portrait;

        /// <summary>
        /// The fonts use pixel units, so their sizes stay in logical space and are scaled by the
        /// graphics transform rather than by the system DPI.
        /// </summary>
        readonly Font fTitle = new Font("Palatino Linotype", 30, FontStyle.Bold, GraphicsUnit.Pixel),
            fHero = new Font("Palatino Linotype", 34, FontStyle.Bold, GraphicsUnit.Pixel),
            fSub = new Font("Segoe UI", 11, FontStyle.Bold, GraphicsUnit.Pixel),
            fBody = new Font("Segoe UI", 14, GraphicsUnit.Pixel),
            fSmall = new Font("Segoe UI", 12, GraphicsUnit.Pixel),
            fBold = new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Pixel),
            fHead = new Font("Segoe UI", 11, FontStyle.Bold, GraphicsUnit.Pixel),
            fPlay = new Font("Palatino Linotype", 26, FontStyle.Bold, GraphicsUnit.Pixel),
            fBtn = new Font("Segoe UI", 13, FontStyle.Bold, GraphicsUnit.Pixel);

        /// <summary>
        /// Labels drawn as pills under the hero text, left to right in this order.
        /// </summary>
        static readonly string[] Classes = { "Sun Warrior", "Moonmaiden", "Swordsman", "Bead Fairy", "Summoner" };

        /// <summary>
        /// In snapshot mode the scene is built at scale 1 with fixed sample data. The constructor
        /// then returns before any timer, network call or Shown handler is set up, so SaveSnapshot
        /// renders a repeatable image.
        /// </summary>
        public LauncherForm(bool snapshot)
        {
            cfg = LauncherConfig.Load();
            Text = "Zu Online Launcher";
            FormBorderStyle = FormBorderStyle.None;
            // Scaling is done by hand through scale, so WinForms must not also rescale the form.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Ink;
            // Prevents flicker, since the whole window is repainted on every animation tick.
            DoubleBuffered = true;
            // Lets OnKeyDown see Enter, F5, Escape and the arrow keys even when a child control
            // could take them.
            KeyPreview = true;
            // The icon is optional. Any failure here keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Path.Combine(Paths.Root, "ZuOnline.exe")); } catch { }

            // DpiX divided by 96 gives the starting scale; for example, 144 dpi gives 1.5.
            using (Graphics g = CreateGraphics()) scale = snapshot ? 1f : g.DpiX / 96f;
            if (!snapshot)
            {
                // scale to the monitor we sit on; never bigger than ~94% of its work area
                Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
                // Example: starting from 1.5 on a 1366x728 work area, the limits are 1284/980 =
                // 1.31 and 684/620 = 1.10. Scale becomes about 1.10 and the client area about
                // 1081x684.
                scale = Math.Min(scale, Math.Min(wa.Width * 0.94f / LW, wa.Height * 0.94f / LH));
                // A floor of 0.6 keeps the UI readable, even if the window then takes more than
                // 94% of the work area.
                scale = Math.Max(0.6f, scale);
            }
            ClientSize = new Size((int)(LW * scale), (int)(LH * scale));
            Rectangle wa2 = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Centres the window on the monitor under the cursor. Math.Max keeps the top-left
            // corner inside the work area when the window is larger than it.
            Location = new Point(wa2.X + Math.Max(0, (wa2.Width - Width) / 2), wa2.Y + Math.Max(0, (wa2.Height - Height) / 2));
            // Gives the borderless form a rounded outline with a corner radius of 18 logical
            // pixels, scaled to device pixels.
            using (GraphicsPath gp = Theme.Round(new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), 18 * scale))
                Region = new Region(gp);

            // Both calls run before the snapshot branch and the Shown handler, because those set
            // btnPlay.Enabled.
            BuildScene();
            BuildButtons();

            if (snapshot) // deterministic fake data for the screenshot
            {
                // A ping of 2 shows the online colour and -2 shows the offline state, so the image
                // covers both looks.
                servers.Add(new GameServer { Name = "Zu Online", Ip = cfg.ServerHost, Port = GameTunnel.GamePort, PingMs = 2 });
                servers.Add(new GameServer { Name = "Zu Online 2", Ip = cfg.ServerHost, Port = GameTunnel.GamePort, PingMs = -2 });
                news.Add(new NewsItem { Header = true, Text = "Patch notes" });
                news.Add(new NewsItem { Date = "10-05", Text = "New launcher in the style of the website" });
                news.Add(new NewsItem { Date = "10-05", Text = "Item names translated to English", Url = "x" });
                status = "Client is up to date (1.0.9).";
                progress = shownProgress = 100;
                updateOk = true;
                btnPlay.Enabled = true;
                // A fixed phase holds every pulse at one pose for the image.
                phase = 1.2;
                return;
            }

            anim.Tick += delegate { Tick(); };
            anim.Start();
            statusTimer.Tick += delegate { RefreshStatus(); };
            statusTimer.Start();

            // Decided once here. Install sets it to true after a successful run.
            installed = Installer.ClientPresent(Paths.Root);
            Shown += delegate
            {
                // The window starts transparent so FadeIn can raise its opacity after it is first
                // shown.
                Opacity = 0;
                FadeIn();
                LoadRemote();
                // An installed client goes straight to a normal update check, which enables PLAY
                // when it finishes.
                if (installed) StartUpdateCheck(false);
                else
                {
                    string dir = Installer.LastDir();
                    // With no client present, PLAY is enabled at once and leads to Install. The
                    // message depends on whether the last chosen folder holds an unfinished
                    // install.
                    status = Installer.Unfinished(dir)
                        ? "The installation in " + dir + " was interrupted. Press PLAY and choose that folder to continue it."
                        : "Zu Online is not installed yet. Press PLAY to choose a folder and install it.";
                    progress = 0f;
                    updateOk = true;
                    btnPlay.Enabled = true;
                }
            };
        }


        /// <summary>
        /// Raises opacity by 0.08 every 15 ms, so the fade takes 13 ticks, about 0.2 s. The timer
        /// stops itself at full opacity.
        /// </summary>
        void FadeIn()
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 15 };
            t.Tick += delegate { Opacity = Math.Min(1, Opacity + 0.08); if (Opacity >= 1) t.Stop(); };
            t.Start();
        }

        // ---------------------------------------------------------- backdrop

        void BuildScene()
        {
            // layered mountain ridges (deterministic so every refresh looks the same)
            ridges.Clear();
            // Three layers from back to front. Each sits 12% of the height lower and has 5% less
            // amplitude, and each has its own seed, so the skyline is the same on every run.
            for (int layer = 0; layer < 3; layer++)
            {
                Random r = new Random(1234 + layer * 97);
                List<PointF> pts = new List<PointF>();
                // Layer 0 has its base at 384.4 and amplitude 148.8; layer 2 has its base at 533.2
                // and amplitude 86.8.
                float baseY = LH * (0.62f + layer * 0.12f);
                float amp = LH * (0.24f - layer * 0.05f);
                // Points run from x -40 to past the right edge in random steps of 40 to 110 px.
                // Raising the random value to the power 1.6 pulls heights down, so most points sit
                // near 35% of the amplitude above the base and tall peaks are rarer.
                for (float x = -40; x <= LW + 80; x += 40 + (float)r.NextDouble() * 70)
                    pts.Add(new PointF(x, baseY - amp * (0.35f + 0.65f * (float)Math.Pow(r.NextDouble(), 1.6))));
                ridges.Add(pts.ToArray());
            }
            // Seventy motes are placed at random across the logical area. Each rises at 0.05 to
            // 0.40 px per tick and starts at a random twinkle phase.
            for (int i = 0; i < 70; i++)
                motes.Add(new Mote
                {
                    X = (float)rnd.NextDouble() * LW, Y = (float)rnd.NextDouble() * LH,
                    Radius = (float)rnd.NextDouble() * 1.8f + 0.4f, Vx = 0, Vy = -((float)rnd.NextDouble() * 0.35f + 0.05f),
                    Phase = (float)rnd.NextDouble() * 6.3f,
                });

            // The static layers are painted once into a logical-size bitmap. Render only copies
            // this bitmap each frame.
            backdrop = new Bitmap(LW, LH);
            using (Graphics g = Graphics.FromImage(backdrop))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The 90-degree gradient runs top to bottom, from near-black to teal, with a
                // middle colour at 55% of the height.
                using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, LW, LH),
                    Color.FromArgb(2, 9, 12), Color.FromArgb(11, 58, 63), 90))
                {
                    b.InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Color.FromArgb(2, 9, 12), Color.FromArgb(6, 34, 43), Color.FromArgb(11, 58, 63) },
                        Positions = new[] { 0f, 0.55f, 1f },
                    };
                    g.FillRectangle(b, 0, 0, LW, LH);
                }

                // moon halo behind the portrait
                RectangleF moon = new RectangleF(428, -38, 300, 300);
                // A radial fade from a translucent warm centre to fully transparent at the ellipse
                // edge.
                using (GraphicsPath gp = new GraphicsPath())
                {
                    gp.AddEllipse(moon);
                    using (PathGradientBrush pg = new PathGradientBrush(gp))
                    {
                        pg.CenterColor = Color.FromArgb(110, 255, 230, 180);
                        pg.SurroundColors = new[] { Color.FromArgb(0, 255, 230, 180) };
                        g.FillPath(pg, gp);
                    }
                }
                using (SolidBrush moonDisk = new SolidBrush(Color.FromArgb(230, 255, 238, 200)))
                    g.FillEllipse(moonDisk, 554, 88, 48, 48);

                // ridges, back to front, feathered into the background
                for (int i = 0; i < ridges.Count; i++)
                {
                    using (GraphicsPath gp = new GraphicsPath())
                    {
                        PointF[] pts = ridges[i];
                        // Each ridge path is closed down to the bottom corners at x -40 and LW +
                        // 80, so the fill covers everything below the curve.
                        gp.AddLine(-40, LH, pts[0].X, pts[0].Y);
                        gp.AddCurve(pts);
                        gp.AddLine(pts[pts.Length - 1].X, pts[pts.Length - 1].Y, LW + 80, LH);
                        gp.CloseFigure();
                        // Nearer layers, drawn later, are more opaque: alpha 150, 200 and then
                        // 240.
                        int alpha = new[] { 150, 200, 240 }[i];
                        using (LinearGradientBrush b = new LinearGradientBrush(
                            new RectangleF(0, LH * 0.30f, LW, LH * 0.7f),
                            Color.FromArgb(alpha, 12 + i * 3, 46 - i * 8, 56 - i * 10), Color.FromArgb(alpha, 2, 10, 13), 90))
                            g.FillPath(b, gp);
                    }
                    // horizon glow
                    float hy = LH * (0.64f + i * 0.12f);
                    // An 80 px band centred 2% of the height below each ridge base. It is
                    // transparent at both edges and reaches alpha 22 in the middle.
                    using (LinearGradientBrush glow = new LinearGradientBrush(new RectangleF(0, hy - 40, LW, 80),
                        Color.FromArgb(0, 160, 220, 215), Color.FromArgb(0, 160, 220, 215), 90))
                    {
                        glow.InterpolationColors = new ColorBlend
                        {
                            Colors = new[] { Color.FromArgb(0, 160, 220, 215), Color.FromArgb(22, 160, 220, 215), Color.FromArgb(0, 160, 220, 215) },
                            Positions = new[] { 0f, 0.5f, 1f },
                        };
                        g.FillRectangle(glow, 0, hy - 40, LW, 80);
                    }
                }

                // the painted hero, kept intact and framed by a warm glow
                using (Bitmap art = LoadArt())
                    if (art != null)
                    {
                        // The halo is cut from one region of the art and drawn 1.1 times larger on
                        // the right side. The portrait is a separate crop used in the hero card.
                        using (Bitmap soft = Glow(art, new Rectangle(298, 195, 210, 315)))
                            g.DrawImage(soft, new RectangleF(700, 168, 231, 346));
                        // Clone makes a separate 32-bit ARGB bitmap, so the portrait still exists
                        // after the art bitmap is disposed at the end of the using block.
                        portrait = art.Clone(new Rectangle(38, 160, 258, 185), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    }

                // gentle glass fade toward the bottom edge
                using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(0, 510, LW, 110),
                    Color.FromArgb(0, 2, 10, 13), Color.FromArgb(220, 2, 10, 13), 90))
                    g.FillRectangle(b, 0, 510, LW, 110);
            }
        }

        /// <summary>
        /// Returns null when the art file is absent, and callers then skip the art. The image is
        /// copied into a new Bitmap inside using, so the file is released right away.
        /// </summary>
        static Bitmap LoadArt()
        {
            string path = Path.Combine(Paths.Root, "res\\bg.bmp");
            if (!File.Exists(path)) return null;
            using (Image img = Image.FromFile(path)) return new Bitmap(img);
        }

        // a faint, edge-faded copy of the hero, used as the halo
        static Bitmap Glow(Bitmap src, Rectangle crop)
        {
            // A single per-pixel pass over the crop. Alpha is computed from luminance and reduced
            // near the edges, while each pixel keeps its colour.
            Bitmap small = new Bitmap(crop.Width, crop.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int y = 0; y < crop.Height; y++)
                for (int x = 0; x < crop.Width; x++)
                {
                    Color c = src.GetPixel(crop.X + x, crop.Y + y);
                    // dark background -> transparent, bright artwork -> warm light
                    float lum = (c.R * 0.30f + c.G * 0.59f + c.B * 0.11f) / 255f;
                    // Luminance of 0.12 or less gives zero alpha, and full alpha is reached at
                    // about 0.65. For example, lum 0.40 gives 0.28 * 1.9 = 0.53.
                    float a = Math.Max(0, Math.Min(1, (lum - 0.12f) * 1.9f));
                    // fade towards the edges so the halo never shows a rectangle
                    float fx = Math.Min(x, crop.Width - 1 - x) / (crop.Width * 0.22f);
                    float fy = Math.Min(y, crop.Height - 1 - y) / (crop.Height * 0.18f);
                    // The factor 0.55 caps the alpha, so (int)(a * 255) stays between 0 and 140.
                    a *= Math.Min(1, Math.Min(fx, fy)) * 0.55f;
                    small.SetPixel(x, y, Color.FromArgb((int)(a * 255), c.R, c.G, c.B));
                }
            return small;
        }

        /// <summary>
        /// Draws the hero card. With art, the portrait is clipped to a rounded rectangle with a
        /// dark fade at the bottom for the caption; without art, a plain translucent panel. Two
        /// breathing outer outlines and a gold border follow.
        /// </summary>
        void PaintPortrait(Graphics g)
        {
            RectangleF f = portraitRect;
            // breathe swings between 0 and 1, with a period of roughly 3.7 s at the nominal tick
            // rate.
            float breathe = (float)(0.5 + 0.5 * Math.Sin(phase * 0.7));
            using (GraphicsPath clip = Theme.Round(f, 18))
            {
                if (portrait != null)
                {
                    // Saves and restores the clip, so later drawing in Render is not limited to
                    // the card.
                    Region saved = g.Clip;
                    g.SetClip(clip, CombineMode.Intersect);
                    g.DrawImage(portrait, f);
                    using (LinearGradientBrush fade = new LinearGradientBrush(
                        new RectangleF(f.X, f.Bottom - 47, f.Width, 48),
                        Color.FromArgb(0, 4, 19, 26), Color.FromArgb(230, 4, 19, 26), 90))
                        g.FillRectangle(fade, f.X, f.Bottom - 46, f.Width, 46);
                    g.Clip = saved;
                }
                else using (SolidBrush sb = new SolidBrush(Color.FromArgb(160, 6, 28, 34))) g.FillPath(sb, clip);

                // The outer ring (i = 2) is drawn first, 6 px out, at half the alpha of the inner
                // ring. As breathe goes from 0 to 1, alpha runs 15 to 35 for the outer ring and 30
                // to 70 for the inner one.
                for (int i = 2; i >= 1; i--)
                    using (GraphicsPath line = Theme.Round(RectangleF.Inflate(f, i * 3, i * 3), 18 + i * 3))
                    using (Pen p = new Pen(Color.FromArgb((int)((30 + 40 * breathe) / i), 255, 210, 140), 2))
                        g.DrawPath(p, line);
                using (Pen p = new Pen(Color.FromArgb(200, 211, 154, 60), 1.4f)) g.DrawPath(p, clip);
            }
            // The caption sits on the darkened strip at the bottom of the card.
            Theme.Draw(g, "THE MOONMAIDEN AWAITS", fHead, Theme.Gold, new RectangleF(f.X + 16, f.Bottom - 34, f.Width - 32, 20));
        }

        // ---------------------------------------------------------- animation

        void Tick()
        {
            // Called by the anim timer. Every eased value moves a fixed share of its remaining
            // distance each tick, and the Invalidate at the end leads to OnPaint.
            phase += 0.08;
            foreach (UiButton b in buttons)
            {
                // A disabled button fades back to no hover even while the cursor is on it.
                float target = b.HoverTarget && b.Enabled ? 1f : 0f;
                b.Hover += (target - b.Hover) * 0.25f;
            }
            shownProgress += (progress - shownProgress) * 0.2f;
            // particles drift upward and are pushed away by the cursor
            foreach (Mote m in motes)
            {
                float dx = m.X - mouse.X, dy = m.Y - mouse.Y, d2 = dx * dx + dy * dy;
                // Within about 95 px (distance squared under 9000) the cursor pushes the mote
                // away, hardest right at the cursor. At distance 0 the factor is 0.8; at 60 px (d2
                // 3600) it is 0.48.
                if (d2 < 9000)
                {
                    float f = (9000 - d2) / 9000 * 0.8f;
                    m.Vx += dx / 120f * f;
                    m.Vy += dy / 120f * f;
                }
                // Damping of 4% per tick plus a constant upward pull of 0.008 keeps motes rising
                // after they are pushed.
                m.Vx *= 0.96f;
                m.Vy = m.Vy * 0.96f - 0.008f;
                m.X += m.Vx; m.Y += m.Vy; m.Phase += 0.05f;
                // A mote that leaves the top respawns just below the bottom at a random x.
                // Horizontal exits wrap to the other side.
                if (m.Y < -10) { m.Y = LH + 10; m.X = (float)rnd.NextDouble() * LW; m.Vy = -0.2f; }
                if (m.X < -10) m.X = LW + 10; else if (m.X > LW + 10) m.X = -10;
            }
            Invalidate();
        }

        /// <summary>
        /// Registers every clickable control in logical coordinates. PLAY stays disabled until the
        /// update check or the Shown handler enables it.
        /// </summary>
        void BuildButtons()
        {
            // window controls
            Add(new RectangleF(846, 14, 36, 30), "?", ButtonKind.Window, "System check: why the game will not start", ShowSystemCheck);
            Add(new RectangleF(888, 14, 36, 30), "_", ButtonKind.Window, "Minimize (Esc)", delegate { WindowState = FormWindowState.Minimized; });
            Add(new RectangleF(930, 14, 36, 30), "x", ButtonKind.Window, "Close", delegate { Close(); });

            const float linkW = 84;
            float x = 330;
            // Four links laid out left to right from x 330 on an 88 px pitch. The click delegate
            // chooses its action from the captured label.
            foreach (string label in new[] { "Account", "Register", "Website", "Folder" })
            {
                Add(new RectangleF(x, 18, linkW, 30), label, ButtonKind.Link, null, delegate
                {
                    if (label == "Account") OpenUrl(cfg.BaseUrl + "account.php");
                    else if (label == "Register") OpenUrl(cfg.BaseUrl + "reg.php");
                    else if (label == "Website") OpenUrl(cfg.BaseUrl);
                    else Process.Start("explorer.exe", "\"" + Paths.Root + "\"");
                });
                x += linkW + 4;
            }

            // btnPlay and btnRepair are kept in fields because the update, install and start flows
            // toggle their Enabled and Label.
            btnPlay = Add(new RectangleF(640, 412, 308, 68), "PLAY", ButtonKind.Primary, "Start the game (Enter)", Play);
            btnPlay.Enabled = false;
            Add(new RectangleF(640, 492, 150, 40), "Options", ButtonKind.Ghost, "Display, graphics, sound and network", ShowSettings);
            Add(new RectangleF(798, 492, 150, 40), "Refresh", ButtonKind.Ghost, "Reload servers and news (F5)", LoadRemote);
            // Repair forces a full verification when a client is present and otherwise starts the
            // install flow.
            btnRepair = Add(new RectangleF(830, 574, 118, 30), "Repair files", ButtonKind.Link, "Re-verify every patched file", delegate { if (installed) StartUpdateCheck(true); else Install(); });
        }

        /// <summary>
        /// Appends to buttons, which sets the paint order and, reversed, the hit-test order.
        /// Returns the button so callers can keep a reference.
        /// </summary>
        UiButton Add(RectangleF r, string label, ButtonKind kind, string tipText, Action click)
        {
            UiButton b = new UiButton { Bounds = r, Label = label, Kind = kind, Tip = tipText, Click = click };
            buttons.Add(b);
            return b;
        }

        // ---------------------------------------------------------- painting

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // All drawing uses logical 980x620 coordinates; mouse input is divided back by scale
            // in ToLogical.
            g.ScaleTransform(scale, scale);
            // Render is shared with SaveSnapshot, which calls it without a scale transform.
            Render(g);
        }

        void Render(Graphics g)
        {
            // Layers are drawn in a fixed order so later ones overlap earlier ones: backdrop,
            // motes, header, hero, class pills, news, servers, buttons and then the bottom bar.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;

            g.DrawImage(backdrop, 0, 0, LW, LH);

            // firefly motes
            foreach (Mote m in motes)
            {
                // a swings between -0.1 and 1.0. Above 0.7 the mote turns gold, and its alpha of
                // 60 + 150a ranges from 45 to 210.
                float a = 0.45f + 0.55f * (float)Math.Sin(m.Phase);
                Color col = a > 0.7f ? Theme.Gold : Color.FromArgb(120, 240, 230);
                using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(60 + 150 * a), col)))
                    g.FillEllipse(b, m.X - m.Radius, m.Y - m.Radius, m.Radius * 2 * (1 + a * 0.5f), m.Radius * 2 * (1 + a * 0.5f));
            }

            // The separator under the header band at y 62.
            using (Pen sep = new Pen(Color.FromArgb(70, 90, 200, 190))) g.DrawLine(sep, 0, 62, LW, 62);

            // ---- header ----
            Theme.GoldText(g, "ZU ONLINE", fTitle, new RectangleF(30, 8, 260, 38), StringAlignment.Near);
            Theme.Draw(g, "L E G E N D   O F   S H U S H A N", fSub, Theme.Teal, new RectangleF(32, 40, 300, 16));

            // ---- hero ----
            PaintPortrait(g);
            Theme.Draw(g, "Welcome, cultivator", fSmall, Theme.Teal, new RectangleF(314, 88, 300, 20));
            Theme.GoldText(g, "Begin your", fHero, new RectangleF(312, 106, 300, 42), StringAlignment.Near);
            Theme.GoldText(g, "cultivation", fHero, new RectangleF(312, 140, 300, 42), StringAlignment.Near);
            using (Font slogan = new Font("Palatino Linotype", 14, FontStyle.Italic, GraphicsUnit.Pixel))
                Theme.Draw(g, "“Walk the righteous path, become immortal.”", slogan, Color.FromArgb(220, 211, 154, 60), new RectangleF(314, 184, 300, 20));
            using (StringFormat wrap = new StringFormat())
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(207, 227, 222)))
                g.DrawString("Choose a server with a green light and press PLAY. New here? Create an account first.",
                    fBody, dim, new RectangleF(314, 212, 294, 64), wrap);

            // class pills
            float px = 32;
            // Each pill is as wide as its measured text plus 22 px and is followed by an 8 px gap.
            // Nothing wraps, so the row's total width depends on font metrics.
            foreach (string c in Classes)
            {
                SizeF m = g.MeasureString(c, fSmall);
                RectangleF r = new RectangleF(px, 288, m.Width + 22, 24);
                using (GraphicsPath gp = Theme.Round(r, 12))
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(150, 4, 20, 24)))
                using (Pen pen = new Pen(Color.FromArgb(120, 211, 154, 60)))
                { g.FillPath(fill, gp); g.DrawPath(pen, gp); }
                Theme.Draw(g, c, fSmall, Theme.Gold, r, StringAlignment.Center);
                px += r.Width + 8;
            }

            PaintNews(g);
            PaintServers(g);
            // PLAY is drawn with the large font and the other buttons with the button font; phase
            // drives their animation.
            foreach (UiButton b in buttons) b.Paint(g, b.Kind == ButtonKind.Primary ? fPlay : fBtn, phase);
            PaintBottom(g);
        }

        void PaintServers(Graphics g)
        {
            // Translucent panel behind the server list.
            Theme.Glass(g, serverPanel, 18, 170);
            Theme.Draw(g, "SERVERS", fHead, Theme.Dim, new RectangleF(serverPanel.X + 18, serverPanel.Y + 14, 200, 22));
            Theme.Draw(g, servers.Count + " available", fSmall, Theme.Dim, new RectangleF(serverPanel.Right - 120, serverPanel.Y + 14, 104, 22), StringAlignment.Far);

            // An empty list shows "Loading..." while busy and "No servers found" otherwise.
            if (servers.Count == 0)
            {
                Theme.Draw(g, busy ? "Loading..." : "No servers found", fBody, Theme.Dim, new RectangleF(serverPanel.X, serverPanel.Y + 60, serverPanel.Width, 40), StringAlignment.Center);
                return;
            }

            // At most four rows fit the panel. Servers past the fourth are neither drawn nor
            // hit-tested.
            for (int i = 0; i < servers.Count && i < 4; i++)
            {
                RectangleF row = ServerRow(i);
                GameServer s = servers[i];
                bool sel = i == cfg.SelectedServer, hov = i == hoverServer;
                using (GraphicsPath gp = Theme.Round(row, 14))
                {
                    using (SolidBrush b = new SolidBrush(sel ? Color.FromArgb(70, 70, 230, 220) : Color.FromArgb(hov ? 120 : 90, 2, 14, 18))) g.FillPath(b, gp);
                    using (Pen p = new Pen(sel ? Theme.Teal : Color.FromArgb(hov ? 120 : 50, 90, 200, 190), sel ? 1.5f : 1)) g.DrawPath(p, gp);
                }
                // PingMs -1 means checking (Color.Gold), -2 means offline (Theme.Bad), and any
                // other value is shown as milliseconds in Theme.Good.
                Color col = s.PingMs == -1 ? Color.Gold : (s.PingMs == -2 ? Theme.Bad : Theme.Good);
                // Adding i offsets each row's pulse, so the status dots do not blink in step.
                float pulse = (float)(0.5 + 0.5 * Math.Sin(phase * 1.6 + i));
                using (SolidBrush glow = new SolidBrush(Color.FromArgb((int)(60 * pulse), col))) g.FillEllipse(glow, row.X + 12, row.Y + 15, 20, 20);
                using (SolidBrush dot = new SolidBrush(col)) g.FillEllipse(dot, row.X + 17, row.Y + 20, 10, 10);

                Theme.Draw(g, s.Name, fBold, sel ? Theme.Gold : Theme.Text, new RectangleF(row.X + 42, row.Y + 6, row.Width - 120, 20));
                // When GameTunnel.Needed is true for this address, the row shows the configured
                // host instead of ip:port.
                Theme.Draw(g, GameTunnel.Needed(cfg.ServerHost, s.Ip) ? cfg.ServerHost : s.Ip + ":" + s.Port, fSmall, Theme.Dim, new RectangleF(row.X + 42, row.Y + 26, row.Width - 120, 18));
                string ping = s.PingMs == -1 ? "checking" : (s.PingMs == -2 ? "offline" : s.PingMs + " ms");
                Theme.Draw(g, ping, fBold, col, new RectangleF(row.Right - 90, row.Y, 78, row.Height), StringAlignment.Far);
            }
        }

        void PaintNews(Graphics g)
        {
            Theme.Glass(g, newsPanel, 18, 160);
            Theme.Draw(g, "NEWS & PATCH NOTES", fHead, Theme.Dim, new RectangleF(newsPanel.X + 18, newsPanel.Y + 14, 300, 22));

            // Rows are drawn inside the clipped inner area, starting newsScroll pixels above its
            // top, so rows scrolled out of view are cut off.
            RectangleF clip = NewsClip;
            Region old = g.Clip;
            g.SetClip(clip);
            float y = clip.Y - newsScroll;
            for (int i = 0; i < news.Count; i++)
            {
                NewsItem n = news[i];
                // A header takes 4 + 24 = 28 px, the same as a normal row; HitNews and
                // OnMouseWheel rely on that shared pitch.
                if (n.Header) { y += 4; Theme.Draw(g, n.Text.ToUpperInvariant(), fHead, Theme.Teal, new RectangleF(clip.X, y, clip.Width, 20)); y += 24; continue; }
                RectangleF row = new RectangleF(clip.X - 6, y, clip.Width + 12, 26);
                // Only items with a Url get a hover highlight, which matches the hand cursor set
                // in OnMouseMove.
                if (i == hoverNews && n.Url != null)
                    using (GraphicsPath gp = Theme.Round(row, 8))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(50, 70, 230, 220))) g.FillPath(b, gp);
                using (SolidBrush dot = new SolidBrush(Theme.Gold2)) g.FillEllipse(dot, clip.X, y + 10, 6, 6);
                Theme.Draw(g, n.Date, fSmall, Theme.Dim, new RectangleF(clip.X + 14, y, 50, 26));
                Theme.Draw(g, n.Text, fBody, n.Url != null ? Theme.Gold : Theme.Text, new RectangleF(clip.X + 62, y, clip.Width - 62, 26));
                y += 28;
            }
            if (news.Count == 0) Theme.Draw(g, busy ? "Loading..." : "No news yet.", fBody, Theme.Dim, clip, StringAlignment.Center);
            g.Clip = old;
        }

        void PaintBottom(Graphics g)
        {
            RectangleF track = new RectangleF(32, 580, 770, 10);
            using (GraphicsPath gp = Theme.Round(track, 5))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(28, 255, 255, 255))) g.FillPath(b, gp);

            // Example: shownProgress 50 fills 385 of the 770 px track. The value is clamped to
            // 0..100, and a fill of 4 px or less is not drawn.
            float w = track.Width * Math.Max(0, Math.Min(100, shownProgress)) / 100;
            if (w > 4)
            {
                RectangleF fill = new RectangleF(track.X, track.Y, w, track.Height);
                using (GraphicsPath gp = Theme.Round(fill, 5))
                using (LinearGradientBrush b = new LinearGradientBrush(track, Theme.Teal2, Theme.Gold, 0f)) g.FillPath(b, gp);
                if (busy)
                {
                    // While busy, an 80 px highlight sweeps to the right at 120 px per phase unit
                    // and wraps every 850 px. It is clipped to the filled part of the bar.
                    float sx = track.X + (float)(phase * 120 % (track.Width + 80)) - 40;
                    using (LinearGradientBrush sheen = new LinearGradientBrush(new RectangleF(sx - 40, track.Y, 80, track.Height),
                        Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 0f))
                    {
                        sheen.InterpolationColors = new ColorBlend
                        { Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(150, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) }, Positions = new[] { 0, 0.5f, 1 } };
                        Region old = g.Clip; g.SetClip(fill);
                        g.FillRectangle(sheen, sx - 40, track.Y, 80, track.Height);
                        g.Clip = old;
                    }
                }
            }
            Theme.Draw(g, status, fSmall, Theme.Text, new RectangleF(32, 554, 580, 20));
            Theme.Draw(g, "Client " + Updater.LocalVersion, fSmall, Theme.Dim, new RectangleF(600, 554, 200, 20), StringAlignment.Far);
        }

        // ---------------------------------------------------------- screenshot

        public void SaveSnapshot(string file)
        {
            // Renders at logical size without a scale transform and writes a PNG. Used together
            // with the snapshot constructor.
            using (Bitmap bmp = new Bitmap(LW, LH))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                Render(g);
                bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        // ---------------------------------------------------------- input

        PointF ToLogical(Point p) { return new PointF(p.X / scale, p.Y / scale); }

        UiButton HitButton(PointF p)
        {
            // Searches from the last-added button backwards, so a button added later wins where
            // two overlap.
            for (int i = buttons.Count - 1; i >= 0; i--)
                if (buttons[i].Bounds.Contains(p)) return buttons[i];
            return null;
        }

        int HitServer(PointF p)
        {
            for (int i = 0; i < servers.Count && i < 4; i++)
                if (ServerRow(i).Contains(p)) return i;
            return -1;
        }

        int HitNews(PointF p)
        {
            RectangleF clip = NewsClip;
            // Rows are walked on the same 28 px pitch used for painting. A point on a header row
            // returns no index, and the search moves on.
            if (!clip.Contains(p)) return -1;
            float y = clip.Y - newsScroll;
            for (int i = 0; i < news.Count; i++)
            {
                if (news[i].Header) { y += 28; continue; }
                if (p.Y >= y && p.Y < y + 28) return i;
                y += 28;
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The mouse position is stored in logical space so Tick can compare it with mote
            // positions.
            PointF p = ToLogical(e.Location);
            mouse = p;
            if (e.Button == MouseButtons.Left && dragging)
            {
                // Moves the window by the cursor's offset from the press point in client pixels.
                // Because the window follows the cursor, the press point stays under it.
                Location = new Point(Location.X + e.X - dragFrom.X, Location.Y + e.Y - dragFrom.Y);
                return;
            }
            UiButton hover = HitButton(p);
            int ix = HitServer(p), ni = HitNews(p);
            foreach (UiButton b in buttons) b.HoverTarget = (b == hover);
            hoverServer = ix; hoverNews = ni;
            // The hand cursor appears only over enabled buttons, server rows and news items that
            // have a Url.
            bool clickable = (hover != null && hover.Enabled) || ix >= 0 || (ni >= 0 && news[ni].Url != null);
            Cursor = clickable ? Cursors.Hand : Cursors.Default;
            string t = hover != null ? hover.Tip : (ix >= 0 ? "Double-click to play on " + servers[ix].Name : null);
            // SetToolTip is skipped when the text is unchanged. A null target is passed on as an
            // empty string.
            if (tip.GetToolTip(this) != (t ?? "")) tip.SetToolTip(this, t ?? "");
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Moves the repelling point far away and clears hover targets. The hover indices stay
            // until the next mouse move.
            mouse = new PointF(-999, -999);
            foreach (UiButton b in buttons) b.HoverTarget = false;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            PointF p = ToLogical(e.Location);
            UiButton b = HitButton(p);
            // An enabled button is only marked Down here. Its click fires on release in OnMouseUp.
            if (b != null && b.Enabled) { b.Down = true; return; }
            int ix = HitServer(p);
            if (ix >= 0)
            {
                // Choosing a server saves the config only when the selection actually changes.
                if (ix != cfg.SelectedServer) { cfg.SelectedServer = ix; cfg.Save(); }
                return;
            }
            // A press anywhere else outside the news area starts a window drag, which leaves the
            // news area free for clicking links.
            if (!NewsClip.Contains(p)) // drag the window from empty space
            {
                dragging = true;
                dragFrom = e.Location;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            PointF p = ToLogical(e.Location);
            dragging = false;
            // Every pressed button is released. Click runs only if the pointer is still inside the
            // button and the button is still enabled.
            foreach (UiButton b in buttons)
                if (b.Down) { b.Down = false; if (b.Bounds.Contains(p) && b.Enabled && b.Click != null) b.Click(); }
            int ni = HitNews(p);
            // A news item with a Url opens on release over it.
            if (ni >= 0 && news[ni].Url != null) OpenUrl(news[ni].Url);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // The first click of the double-click has already selected the row in OnMouseDown, so
            // Play uses that server.
            if (HitServer(ToLogical(e.Location)) >= 0 && btnPlay.Enabled) Play();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (!newsPanel.Contains(ToLogical(e.Location))) return;
            // The scroll range is the content height at 28 px per item minus the clip height. Each
            // 120-unit wheel notch moves 30 px; for example, 10 items give 280 - 146 = 134 px of
            // range. Tick repaints, so no Invalidate is needed here.
            int total = news.Count * 28;
            newsScroll = Math.Max(0, Math.Min(Math.Max(0, total - (int)NewsClip.Height), newsScroll - e.Delta / 4));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Up and Down wrap around the server list. Adding Count before subtracting keeps the
            // index non-negative: Up from index 0 of 3 goes to 2.
            if (e.KeyCode == Keys.Return && btnPlay.Enabled) Play();
            else if (e.KeyCode == Keys.F5) LoadRemote();
            else if (e.KeyCode == Keys.Escape) WindowState = FormWindowState.Minimized;
            else if (e.KeyCode == Keys.Down && servers.Count > 0) { cfg.SelectedServer = (cfg.SelectedServer + 1) % servers.Count; cfg.Save(); }
            else if (e.KeyCode == Keys.Up && servers.Count > 0) { cfg.SelectedServer = (cfg.SelectedServer + servers.Count - 1) % servers.Count; cfg.Save(); }
        }

        // ---------------------------------------------------------- actions

        void Ui(Action a)
        {
            // Every worker result comes back through here. The action is dropped once closing has
            // begun, before a handle exists, or after disposal. BeginInvoke queues it without
            // waiting, so worker threads never block on the UI.
            if (closing || !IsHandleCreated || IsDisposed) return;
            try { BeginInvoke(a); }
            catch (ObjectDisposedException) { }   // closed while a download thread was finishing
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Set first thing in OnFormClosing, so later Ui calls stop queuing work.
        /// </summary>
        bool closing = false;
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            closing = true;
            // Stops both timers, so no tick or ping pass starts after closing begins.
            anim.Stop();
            statusTimer.Stop();
            base.OnFormClosing(e);
        }

        void LoadRemote()
        {
            // Fetches servers and news off the UI thread and applies both in one Ui call. A failed
            // server fetch falls back to one default entry; a failed news fetch falls back to a
            // single notice.
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<GameServer> s = null; List<NewsItem> n = null;
                try { s = ServerList.Fetch(cfg.BaseUrl); } catch { }
                try { n = News.Fetch(cfg.BaseUrl); } catch { n = new List<NewsItem> { new NewsItem { Text = "News are not available.", Date = "" } }; }
                Ui(delegate
                {
                    string local = GameTunnel.Needed(cfg.ServerHost, "127.0.0.1") ? "127.0.0.1" : cfg.ServerHost;
                    servers = s ?? new List<GameServer> { new GameServer { Name = "Zu Online", Ip = local, Port = GameTunnel.GamePort } };
                    // Keeps the saved selection in range after the list shrinks.
                    if (cfg.SelectedServer >= servers.Count) cfg.SelectedServer = 0;
                    news = n; newsScroll = 0;
                    // Starts a ping pass for the new list right away instead of waiting up to 5 s
                    // for the timer.
                    RefreshStatus();
                });
            });
        }

        void RefreshStatus()
        {
            // Captures the current list, so the worker pings those objects even if LoadRemote
            // swaps in a new list. Results are written to PingMs and appear on the next repaint.
            List<GameServer> list = servers;
            ThreadPool.QueueUserWorkItem(delegate
            {
                foreach (GameServer s in list)
                    s.PingMs = GameTunnel.Ping(cfg.ServerHost, cfg.BaseUrl, s);
            });
        }

        void StartUpdateCheck(bool force)
        {
            // Returns at once while another job holds busy. With force, every file is re-verified;
            // otherwise a normal update check runs.
            if (busy) return;
            busy = true; updateOk = false;
            btnPlay.Enabled = false; btnRepair.Enabled = false;
            status = force ? "Verifying all files..." : "Checking for updates...";
            // Progress starts at 2%, about 15 px, which is above the 4 px that PaintBottom needs
            // before it draws a fill.
            progress = 2;

            ThreadPool.QueueUserWorkItem(delegate
            {
                string result; bool ok = false, restart = false;
                try
                {
                    Updater u = new Updater(cfg.BaseUrl);
                    Stopwatch clock = Stopwatch.StartNew();
                    long last = -1000;
                    Action<string, int> prog = delegate(string msg, int pct)
                    {
                        // Reports are limited to one per 100 ms, except 100%, which always goes
                        // through. last starts at -1000 so the first report is never dropped.
                        if (pct < 100 && clock.ElapsedMilliseconds - last < 100) return;  // keep the dispatcher free
                        last = clock.ElapsedMilliseconds;
                        Ui(delegate { status = msg; progress = Math.Max(2, pct); });
                    };
                    u.Check(force, prog);
                    // Download runs only when Check left files in Pending.
                    if (u.Pending.Count > 0) { u.Download(prog); result = "Update " + u.RemoteVersion + " installed."; }
                    else result = force ? "All files verified." : "Client is up to date (" + u.RemoteVersion + ").";
                    ok = true; restart = u.SelfUpdatedRestart;
                }
                catch (WebException ex) { Program.Log(ex); result = "Update server unreachable - you can still play."; ok = true; }
                catch (Exception ex) { Program.Log(ex); result = "Update failed: " + ex.Message; }

                Ui(delegate
                {
                    busy = false; updateOk = ok;
                    status = result; progress = ok ? 100 : 0;
                    btnPlay.Enabled = ok; btnRepair.Enabled = true;
                    // After a self-update, the launcher shows a notice, starts a new copy of its
                    // own executable and closes this one.
                    if (restart)
                    {
                        MessageBox.Show(this, "The launcher was updated and will restart.", "Zu Online", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Process.Start(Application.ExecutablePath);
                        Close();
                    }
                });
            });
        }

        void Play()
        {
            // Shared entry point for the PLAY button, Enter and a server double-click. Each check
            // below may stop with a message, and only the last steps start a process.
            if (!updateOk || busy) return;
            if (!installed) { Install(); return; }

            // Counts running game processes by name. At MaxClients it refuses; with fewer running
            // but at least one, it asks before starting another copy.
            int running = Process.GetProcessesByName("ZuOnline").Length;
            if (running >= MaxClients)
            {
                MessageBox.Show(this, "At most " + MaxClients + " game clients can run on one computer at the same time. Close one of them first.",
                    "Zu Online", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (running > 0 && MessageBox.Show(this, "The game is already running. Start another copy?", "Zu Online",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // An empty list or an out-of-range selection offers to open the base URL in the
            // browser and then stops.
            if (servers.Count == 0 || cfg.SelectedServer >= servers.Count)
            {
                if (MessageBox.Show(this,
                        "No server is available. Your copy of the launcher may be outdated or damaged.\n\n" +
                        "Open the official site to download a fresh copy?\n" + cfg.BaseUrl,
                        "Zu Online", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    try { Process.Start(cfg.BaseUrl); } catch { }
                return;
            }
            string ip = servers[cfg.SelectedServer].Ip;

            // A direct address starts the game at once. Otherwise a tunnel is set up on a worker
            // thread first.
            if (!GameTunnel.Needed(cfg.ServerHost, ip)) { StartGame(ip); return; }

            // busy blocks other jobs while connecting. PLAY is enabled again in the callback
            // whether or not the connection worked.
            busy = true;
            btnPlay.Enabled = false;
            status = "Connecting to the server...";
            ThreadPool.QueueUserWorkItem(delegate
            {
                Stopwatch clock = Stopwatch.StartNew();
                long last = -1000;
                string err = GameTunnel.Ensure(cfg.ServerHost, cfg.BaseUrl, delegate(string m)
                {
                    // Status messages from Ensure are limited to one per 100 ms.
                    if (clock.ElapsedMilliseconds - last < 100) return;   // keep the dispatcher free
                    last = clock.ElapsedMilliseconds;
                    Ui(delegate { status = m; });
                });
                Ui(delegate
                {
                    busy = false;
                    btnPlay.Enabled = true;
                    // Ensure returns null on success and an error text otherwise, which is shown
                    // in a dialog.
                    if (err != null)
                    {
                        status = "Could not connect to the server.";
                        MessageBox.Show(this, err, "Zu Online", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    StartGame(ip);
                });
            });
        }

        void Install()
        {
            // Asks for a folder, starting from the last used one or a Games folder at the root of
            // the system drive. The choice goes through Installer.TargetFor and then validation.
            if (busy) return;
            string dir;
            using (FolderBrowserDialog f = new FolderBrowserDialog())
            {
                f.Description = "Choose the folder where Zu Online will be installed (about 3.2 GB).";
                f.ShowNewFolderButton = true;
                string last = Installer.LastDir();
                // For a system directory on drive C: the default becomes C:\Games.
                f.SelectedPath = last ?? Path.Combine(Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar), "Games");
                if (f.ShowDialog(this) != DialogResult.OK) return;
                dir = Installer.TargetFor(f.SelectedPath);
            }
            string problem = Installer.Validate(dir);
            // Validate returns null when the folder is acceptable, or otherwise the text to show.
            if (problem != null) { MessageBox.Show(this, problem, "Zu Online", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            busy = true; btnPlay.Enabled = false; btnRepair.Enabled = false;
            btnPlay.Label = "INSTALLING...";
            status = "Preparing the installation in " + dir + "...";
            progress = 2;

            // The config values are copied to locals before queuing, so the worker uses the values
            // in effect at this moment.
            string baseUrl = cfg.BaseUrl, host = cfg.ServerHost;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Stopwatch clock = Stopwatch.StartNew();
                long last = -1000;
                Action<string, int> prog = delegate(string msg, int pct)
                {
                    // A negative pct updates only the status text and is never throttled. Values
                    // from 0 to 99 are limited to one per 100 ms, and 100 always passes.
                    if (pct >= 0 && pct < 100 && clock.ElapsedMilliseconds - last < 100) return;
                    last = clock.ElapsedMilliseconds;
                    Ui(delegate { status = msg; if (pct >= 0) progress = Math.Max(2, pct); });
                };
                string error = null;
                try
                {
                    Installer.Install(baseUrl, dir, prog);
                    // Finish runs only after Install returns without throwing.
                    Installer.Finish(dir, host);
                }
                catch (Exception ex) { Program.Log(ex); error = ex.Message; }

                Ui(delegate
                {
                    busy = false; btnPlay.Label = "PLAY"; btnPlay.Enabled = true; btnRepair.Enabled = true;
                    // On failure PLAY stays enabled and installed stays false, so pressing PLAY
                    // opens the folder dialog again to continue.
                    if (error != null)
                    {
                        status = "Installation stopped: " + error + "  Press PLAY to continue it.";
                        progress = 0;
                        return;
                    }
                    // On success the chosen folder becomes the root and the current directory, so
                    // later paths and the game start resolve there.
                    Paths.Root = dir;
                    Directory.SetCurrentDirectory(dir);
                    installed = true;
                    status = "Zu Online is installed in " + dir + ". A desktop shortcut was added. Press PLAY.";
                    progress = 100;
                    RefreshStatus();
                });
            });
        }

        void StartGame(string ip)
        {
            // The server address sits between the fixed -rez entries in the argument string. The
            // client root is the working directory.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Paths.Root, "ZuOnline.exe"),
                "-rez data.rez -rez ltb.rez -rez dtx.rez -rez lto.rez -rez pk_ltb.rez -rez pk_dtx.rez " + ip + " -rez .. -rez .")
            { WorkingDirectory = Paths.Root, UseShellExecute = false };

            IniFile cfgfile = new IniFile(Paths.PlayerIni);
            // Fullscreen counts as set when the config's Borderless flag is on or the player
            // file's ScreenType is 0. A missing ScreenType reads as 1.
            bool fullscreen = cfg.Borderless || cfgfile.GetInt("display", "ScreenType", 1) == 0;
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            if (fullscreen)
            {
                // exclusive fullscreen fights the desktop on modern drivers; run a
                // borderless window at the desktop resolution instead (we show it ourselves)
                cfgfile.Set("display", "ScreenType", "1");
                cfgfile.Set("display", "ScreenWidth", screen.Width.ToString());
                cfgfile.Set("display", "ScreenHeight", screen.Height.ToString());
            }
            // Display.Repair edits the same file object before the single Save. The number of
            // changes it returns appears in the status text.
            List<string> fixes = Display.Repair(cfgfile);
            cfgfile.Save();

            // tell Windows this window manages its own DPI so it never stretches or
            // blurs it (done on the exe so every start is covered, not just ours)
            GameWindow.MarkDpiAware(Path.Combine(Paths.Root, "ZuOnline.exe"));

            Process game;
            try { game = Process.Start(psi); }
            catch (Exception ex) { MessageBox.Show(this, "Could not start the game: " + ex.Message, "Zu Online", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // The window is made borderless at the primary screen's size only after the process
            // has started.
            if (fullscreen) GameWindow.MakeBorderless(game, screen);
            status = fixes.Count > 0
                ? "Display settings repaired (" + fixes.Count + "). Starting the game..."
                : "Starting the game... the window appears in about 20 seconds.";
            btnPlay.Label = "STARTING...";

            WatchStart(game);
        }

        // Watch the first seconds of the game. A process that dies almost at once with a
        // non-zero code is the classic DEP/compatibility failure, which only Windows can
        // fix - so offer the fix instead of leaving the player with a silent click.
        void WatchStart(Process game)
        {
            // Waits up to 20 s on a worker thread. If reading the process fails, died stays false,
            // which counts as a normal start.
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool died = false; int code = 0;
                try { died = game.WaitForExit(20000); if (died) code = game.ExitCode; }
                catch { }
                Ui(delegate
                {
                    btnPlay.Label = "PLAY";
                    // A non-zero exit within 20 s offers the compatibility fix and, if it is
                    // applied, calls Play again.
                    if (died && code != 0)
                    {
                        status = "The game stopped at start (code 0x" + code.ToString("X8") + ").";
                        if (MessageBox.Show(this,
                                "Windows stopped the game right after it started (code 0x" + code.ToString("X8") + ").\n\n" +
                                "This is usually Data Execution Prevention blocking the game's old copy protection. " +
                                "Apply the compatibility fix for ZuOnline.exe now? Windows will ask for permission once.",
                                "Zu Online", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes
                            && GameWindow.ApplyDepFix(Path.Combine(Paths.Root, "ZuOnline.exe")))
                            Play();   // start again with the fix in place
                        return;
                    }
                    // A zero exit within 20 s only restores the PLAY label.
                    if (died) return;
                    // Once the game has run for 20 s, the launcher closes or minimizes, depending
                    // on CloseOnPlay.
                    if (cfg.CloseOnPlay) Close();
                    else WindowState = FormWindowState.Minimized;
                });
            });
        }

        void ShowSettings()
        {
            // Servers and news are reloaded only when the dialog is confirmed with OK.
            using (SettingsForm f = new SettingsForm(cfg))
                if (f.ShowDialog(this) == DialogResult.OK) LoadRemote();
        }

        void ShowSystemCheck()
        {
            using (SystemCheckForm f = new SystemCheckForm(cfg)) f.ShowDialog(this);
        }

        static void OpenUrl(string url)
        {
            Uri uri;
            // Only absolute http and https URLs are opened. Anything else is ignored, and a
            // failure to start the browser is swallowed.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
            try { Process.Start(uri.AbsoluteUri); } catch { }
        }
    }
}
