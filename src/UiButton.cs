/*
 * Draws one on-screen button in one of four styles chosen by Kind, reading its state fields on
 * each call. Hover acts as a blend weight that fades colours, borders and underlines in. Down
 * shifts the drawing down by one pixel. The caller's phase value animates the primary style's glow
 * pulse and gradient scroll. All the shapes are built from Bounds and the rounded paths that Theme
 * returns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace IxlaVan {
    internal class UiButton {
        public RectangleF Bounds;
        public string Label;
        public string Tip;
        public ButtonKind Kind;
        public bool Enabled = true;
        public Action Click;
        public bool Down;
        /// <summary>
        /// Paint turns this into alpha values such as 255 * Hover, so Color.FromArgb stays in range
        /// only while Hover is between 0 and 1.
        /// </summary>
        public float Hover;
        public bool HoverTarget;

        public void Paint(Graphics g, Font font, double phase) {
            RectangleF b = Bounds;
            float hv = Hover;
            // Only the local copy moves, so the label and every shape shift together while Bounds
            // stays unchanged.
            if (Down) b = new RectangleF(b.X, b.Y + 1f, b.Width, b.Height);
            switch (Kind) {
                case ButtonKind.Primary: {
                    // A corner radius of half the height gives fully round ends.
                    using (GraphicsPath path = Theme.Round(b, b.Height / 2f)) {
                        if (Enabled) {
                            float pulse = (float)(0.5 + 0.5 * Math.Sin(phase));
                            // The rings are drawn from the widest (12 px out on each side) inward,
                            // and alpha is divided by i: with pulse 1 and hover 0 the outer ring
                            // gets 30/3 = 10 and the inner one 30.
                            for (int i = 3; i >= 1; i--) {
                                RectangleF glow = RectangleF.Inflate(b, i * 4, i * 4);
                                using (GraphicsPath gp = Theme.Round(glow, glow.Height / 2f))
                                using (SolidBrush sb = new SolidBrush(Color.FromArgb((int)((14f + 16f * pulse + 20f * hv) / i), 255, 210, 140)))
                                    g.FillPath(sb, gp);
                            }
                        }
                        // The offset wraps at four widths, the period of the flip-tiled gradient
                        // (a rectangle twice the width and its mirror), so it scrolls without a jump.
                        float shift = (float)((phase * 20) % (b.Width * 4f));
                        // A zero angle makes a horizontal Teal-to-Gold ramp twice the button's
                        // width, starting shift pixels to the left of it.
                        using (LinearGradientBrush br = new LinearGradientBrush(new RectangleF(b.X - shift, b.Y, b.Width * 2f, b.Height), Theme.Teal, Theme.Gold, 0f)) {
                            br.WrapMode = WrapMode.TileFlipX;
                            // A disabled button keeps the scrolling geometry but swaps in muted
                            // end colours.
                            if (!Enabled) br.LinearColors = new Color[] { Color.FromArgb(40, 90, 88), Color.FromArgb(90, 80, 60) };
                            g.FillPath(br, path);
                        }
                        // The sheen fades from white at the top, with alpha 60 rising to 110 on
                        // hover, to clear at the bottom.
                        using (LinearGradientBrush hi = new LinearGradientBrush(b, Color.FromArgb((int)(60f + 50f * hv), 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
                            g.FillPath(hi, path);
                    }
                    // The label is drawn after the fills so it sits on top.
                    Theme.Draw(g, Label, font, Enabled ? Color.FromArgb(6, 32, 38) : Color.FromArgb(150, 20, 40, 44), b, StringAlignment.Center, StringAlignment.Center);
                    break;
                }
                case ButtonKind.Ghost: {
                    using (GraphicsPath path = Theme.Round(b, 12)) {
                        // As hover goes from 0 to 1, fill alpha rises from 150 to 210 and border
                        // alpha from 90 to 230.
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb((int)(150f + 60f * hv), 4, 20, 24)))
                        using (Pen border = new Pen(Color.FromArgb((int)(90f + 140f * hv), 70, 230, 220), 1f)) {
                            g.FillPath(fill, path);
                            g.DrawPath(border, path);
                        }
                    }
                    Theme.Draw(g, Label, font, Enabled ? Theme.Text : Theme.Dim, b, StringAlignment.Center, StringAlignment.Center);
                    break;
                }
                case ButtonKind.Link: {
                    // Each channel is interpolated from Dim to Gold, so hover 0.5 lands midway.
                    Color c = Color.FromArgb((int)(Theme.Dim.R + (Theme.Gold.R - Theme.Dim.R) * hv), (int)(Theme.Dim.G + (Theme.Gold.G - Theme.Dim.G) * hv), (int)(Theme.Dim.B + (Theme.Gold.B - Theme.Dim.B) * hv));
                    Theme.Draw(g, Label, font, c, b, StringAlignment.Center, StringAlignment.Center);
                    // The underline grows out from the centre, 0.35 × width × hover on each side,
                    // so full hover covers 70% of the width.
                    if (hv > 0.01f)
                        using (Pen p = new Pen(Color.FromArgb((int)(255 * hv), Theme.Teal), 2f))
                            g.DrawLine(p, b.X + b.Width * (0.5f - 0.35f * hv), b.Bottom - 4f, b.X + b.Width * (0.5f + 0.35f * hv), b.Bottom - 4f);
                    break;
                }
                case ButtonKind.Window: {
                    // The hover backdrop is red-tinted for "x" and blue-grey for any other label.
                    if (hv > 0.01f)
                        using (GraphicsPath path = Theme.Round(b, 8))
                        using (SolidBrush sb = new SolidBrush(Color.FromArgb((int)(140 * hv), Label == "x" ? 200 : 60, Label == "x" ? 60 : 90, Label == "x" ? 50 : 100)))
                            g.FillPath(sb, path);
                    using (Pen p = new Pen(Theme.Text, 1.6f)) {
                        float cx = b.X + b.Width / 2f, cy = b.Y + b.Height / 2f;
                        // Label picks the glyph: "x" draws a 10 px cross, "?" draws a ringed
                        // question mark, and anything else draws a 12 px dash.
                        if (Label == "x") { g.DrawLine(p, cx - 5f, cy - 5f, cx + 5f, cy + 5f); g.DrawLine(p, cx + 5f, cy - 5f, cx - 5f, cy + 5f); }
                        else if (Label == "?") { g.DrawEllipse(p, cx - 8f, cy - 8f, 16f, 16f); Theme.Draw(g, "?", font, Theme.Text, new RectangleF(b.X, b.Y + 1f, b.Width, b.Height), StringAlignment.Center, StringAlignment.Center); }
                        else g.DrawLine(p, cx - 6f, cy + 1f, cx + 6f, cy + 1f);
                    }
                    break;
                }
            }
        }
    }
}
