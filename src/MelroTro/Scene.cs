/*
 * Draws an animated 320x180 pixel-art night scene in the instance's own colours. It also draws the
 * logo, text, progress bar, buttons, panels and a burst effect in the same palette. The
 * constructor fills the particle arrays from a fixed-seed Random and prebuilds bitmaps for ground,
 * fog, vignette and two pumpkin states. Update(dt) advances Time, moves leaves, bats and embers,
 * and schedules flashes. Draw(g) paints the layers back to front from that state. Instance drawing
 * methods take their fill brushes from Br's cache, while the static Text and TextW share two fonts
 * created on first use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MelroTro {
    /// <summary>
    /// Everything that can be drawn. Renders into a 320x180 back buffer;
    /// animation state is advanced in Update().
    /// </summary>
    public class Scene {
        public const int Width = 320, Height = 180;
        /// <summary>
        /// Advanced only by Update with a clamped dt; twinkle, flicker, bat bob, cloud and fog
        /// scroll are all computed from it, so drawing twice without Update gives the same frame.
        /// </summary>
        public double Time;                 // global clock, seconds
        /// <summary>
        /// Fixed seed, so the constructor produces the same initial stars, leaves, bats and embers
        /// on every run.
        /// </summary>
        private readonly Random rnd = new Random(1337);
        private readonly Leaf[] leaves = new Leaf[48];
        private readonly Bat[] bats = new Bat[5];
        private readonly Star[] stars = new Star[80];
        private readonly Ember[] embers = new Ember[30];
        private Bitmap groundBmp, fogBmp, vignette, pumpkinLit, pumpkinDim;
        /// <summary>
        /// flash is set to 1 at a strike and decays to 0; nextFlash counts seconds down to the next
        /// strike, the first one 6 s after start.
        /// </summary>
        private double flash, nextFlash = 6;
        /// <summary>
        /// Keyed by ToArgb, so any two Color values with equal ARGB share one brush; entries stay
        /// for the life of the Scene.
        /// </summary>
        private readonly Dictionary<int, SolidBrush> brushes = new Dictionary<int, SolidBrush>();

        public Scene() {
            // Passing true scatters the first leaves and bats across the screen instead of at the
            // edges, so the opening frame is already populated.
            for (int i = 0; i < leaves.Length; i++) leaves[i] = NewLeaf(true);
            for (int i = 0; i < bats.Length; i++) bats[i] = NewBat(true);
            // Stars stay in rows 0..94, above the hills, whose lowest top is row 107 (118 - 7 -
            // 4).
            for (int i = 0; i < stars.Length; i++) stars[i] = new Star { X = rnd.Next(Width), Y = rnd.Next(95), Phase = (float)(rnd.NextDouble() * 6) };
            // Embers start in rows 100..179 and rise from there at 6..16 px/s.
            for (int i = 0; i < embers.Length; i++) embers[i] = new Ember { X = rnd.Next(Width), Y = 100 + rnd.Next(80), VelocityY = 6 + (float)rnd.NextDouble() * 10, Phase = (float)(rnd.NextDouble() * 6) };
            // Built once; Draw only blits these bitmaps.
            BuildGround(); BuildFog(); BuildVignette();
            pumpkinLit = BuildPumpkin(true); pumpkinDim = BuildPumpkin(false);
        }

        private Leaf NewLeaf(bool anywhere) {
            // With anywhere false the leaf spawns at Y = -4, just above the top edge. It gets
            // VelocityX -6..6 and VelocityY 10..24 px/s. ColorIndex indexes the four LeafCols, and
            // SizeKind 0 or 1 selects a 2 or 3 px width.
            return new Leaf { X = rnd.Next(Width), Y = anywhere ? rnd.Next(Height) : -4, VelocityX = -6 + (float)rnd.NextDouble() * 12, VelocityY = 10 + (float)rnd.NextDouble() * 14, Phase = (float)(rnd.NextDouble() * 6.28), ColorIndex = rnd.Next(4), SizeKind = rnd.Next(2) };
        }
        private Bat NewBat(bool anywhere) {
            // l picks a side: the bat spawns 12 px off the left edge flying right, or off the
            // right edge flying left, at 14..35 px/s.
            bool l = rnd.Next(2) == 0;
            // BaseY is 18..87 and Amplitude 4..11, for the vertical bob in DrawBat; one bat in
            // three gets Size 2.
            return new Bat { X = anywhere ? rnd.Next(Width) : (l ? -12 : Width + 12), BaseY = 18 + rnd.Next(70), VelocityX = (l ? 1 : -1) * (14 + rnd.Next(22)), Phase = (float)(rnd.NextDouble() * 6.28), Amplitude = 4 + rnd.Next(8), Size = rnd.Next(3) == 0 ? 2 : 1 };
        }

        /// <summary>
        /// Returns the cached brush for c's ARGB, creating and storing it on first request.
        /// </summary>
        private SolidBrush Br(Color c) { int k = c.ToArgb(); SolidBrush b; if (!brushes.TryGetValue(k, out b)) { b = new SolidBrush(c); brushes[k] = b; } return b; }
        /// <summary>
        /// t is clamped to [0,1] and each channel, alpha included, is interpolated then truncated;
        /// Lerp(Black, White, 0.5) gives 127 per colour channel.
        /// </summary>
        private static Color Lerp(Color a, Color b, double t) { if (t < 0) t = 0; if (t > 1) t = 1; return Color.FromArgb((int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t)); }
        /// <summary>
        /// Parses "#RRGGBB" strings; Draw calls it every frame, and Br then reuses the brush by
        /// ARGB.
        /// </summary>
        private static Color Hex(string h) { return ColorTranslator.FromHtml(h); }
        /// <summary>
        /// Keeps RGB and replaces only alpha.
        /// </summary>
        private static Color WithAlpha(Color c, int a) { return Color.FromArgb(a, c.R, c.G, c.B); }

        // ---- building the static elements on start --------------------------

        private void BuildGround() {
            // 44 rows, blitted at y = 136, so it covers rows 136..179 of the screen.
            groundBmp = new Bitmap(Width, 44);
            // Own seed, so the speckle pattern does not consume or depend on rnd.
            Random rr = new Random(77);
            Color d1 = Hex("#3A220F"), d2 = Hex("#2C190B"), h1 = Hex("#6B4A18"), h2 = Hex("#8A5E1E"), dot = Hex("#6A4220");
            for (int y = 0; y < 44; y++) for (int x = 0; x < Width; x++) {
                    Color c;
                    // Top 5 rows form a diagonal stripe: at y = 0, columns 0-1 give (0)%3 = 0 and
                    // take h2, columns 2-5 take h1, columns 6-7 take h2 again.
                    if (y < 5) c = (x / 2 + y) % 3 == 0 ? h2 : h1;
                    else {
                        // Below that, 16x16 checker tiles, one pixel in nine speckled halfway
                        // toward dot. Grid lines at x % 16 == 0 and y % 16 == 5 are darkened 35%,
                        // giving a tiled look.
                        c = (x / 16 + y / 16) % 2 == 0 ? d1 : d2;
                        if (rr.Next(9) == 0) c = Lerp(c, dot, 0.5);
                        if (x % 16 == 0 || y % 16 == 5) c = Lerp(c, Color.Black, 0.35);
                    }
                    groundBmp.SetPixel(x, y, c);
                }
        }
        private void BuildFog() {
            // 640px wide, scrolled gently: gives the illusion of drifting mist
            fogBmp = new Bitmap(640, 34);
            // Own seed, so the fog shape is fixed regardless of rnd.
            Random rr = new Random(9);
            double[] ph = new double[6];
            for (int i = 0; i < ph.Length; i++) ph[i] = rr.NextDouble() * 6;
            for (int y = 0; y < 34; y++) for (int x = 0; x < 640; x++) {
                    // w is vertical density: 1 at row 17 and falling linearly to 1/17 at row 0.
                    double w = 1 - Math.Abs(y - 17) / 17.0;
                    // u2 uses x % Width, so columns 320..639 repeat 0..319. Because the sine
                    // frequencies are whole numbers per 320 px (2 and 5), the pattern also joins
                    // seamlessly at the wrap.
                    double u2 = (x % Width) / (double)Width * Math.PI * 2, v2 = u2 * 5 + ph[3];
                    double b2 = 0.5 + 0.3 * Math.Sin(u2 * 2 + ph[2]) + 0.2 * Math.Sin(v2);
                    // b2 ranges 0..1, so alpha peaks at 62 in the middle row; Math.Max only guards
                    // rounding below zero.
                    int a = (int)(Math.Max(0, b2 * w) * 62);
                    fogBmp.SetPixel(x, y, Color.FromArgb(a, 205, 180, 232));
                }
        }
        private void BuildVignette() {
            vignette = new Bitmap(Width, Height);
            for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) {
                    // Distance from the centre (160,90), normalised per axis, with dx weighted 0.8
                    // so the clear area is wider than tall.
                    double dx = (x - 160) / 160.0, dy = (y - 90) / 90.0;
                    double d = Math.Sqrt(dx * dx * 0.8 + dy * dy);
                    // Alpha is 0 up to d = 0.55 and ramps to 150 at d = 1.45. At a corner d =
                    // sqrt(1.8) ≈ 1.342, giving (0.792 / 0.9) * 150 ≈ 131.
                    int a = (int)(Math.Max(0, Math.Min(1, (d - 0.55) / 0.9)) * 150);
                    vignette.SetPixel(x, y, Color.FromArgb(a, 6, 2, 12));
                }
        }
        /// <summary>
        /// 18x16 sprite: body ellipse in rows 2..15, stem in rows 0..2. Pixels not set stay
        /// transparent in a new Bitmap, so only the pumpkin shape blits.
        /// </summary>
        private Bitmap BuildPumpkin(bool lit) {
            Bitmap p = new Bitmap(18, 16);
            Color o1 = Hex("#F28A1E"), o2 = Hex("#E8731A"), o3 = Hex("#B04E0C"), o4 = Hex("#7A3008"), st = Hex("#4A6B1E"), glow = Hex("#FFD84A"), dk = Hex("#1A0A04");
            for (int yy = 0; yy < 14; yy++) for (int xx = 0; xx < 18; xx++) {
                    double fx = (xx - 8.5) / 8.6, fy = (yy - 7.2) / 6.8;
                    if (fx * fx + fy * fy > 1) continue;
                    // Vertical ribs repeat every 6 columns: columns 0 and 5 dark, 2 and 3 bright,
                    // 1 and 4 mid.
                    int band = xx % 6;
                    Color c = band == 0 || band == 5 ? o3 : band == 2 || band == 3 ? o1 : o2;
                    // The lowest three body rows are pulled 40% toward o4 as underside shading.
                    if (yy > 10) c = Lerp(c, o4, 0.4);
                    p.SetPixel(xx, yy + 2, c);
                }
            // Two-pixel-wide stem in rows 0..2, plus one pixel at (10,0).
            for (int s = 0; s < 3; s++) { p.SetPixel(8, s, st); p.SetPixel(9, s, st); } p.SetPixel(10, 0, st);
            Color eye = lit ? glow : dk;
            // Row e of each eye draws e + 1 pixels; the left eye grows right from x = 4 and the
            // right grows left from x = 13, so the eyes mirror each other. Glow when lit,
            // near-black when not.
            for (int e = 0; e < 3; e++) for (int i = 0; i <= e; i++) { p.SetPixel(4 + i, 7 + e, eye); p.SetPixel(13 - i, 7 + e, eye); }
            // Mouth: row 12 solid across x 4..13, row 13 only on even x, which gives teeth.
            for (int m = 4; m < 14; m++) { p.SetPixel(m, 12, eye); if (m % 2 == 0) p.SetPixel(m, 13, eye); }
            return p;
        }

        public void Update(double dt) {
            // A long frame gap is capped at 0.1 s, so particles cannot jump far past their respawn
            // bounds in one step.
            if (dt > 0.1) dt = 0.1;
            Time += dt;
            for (int i = 0; i < leaves.Length; i++) {
                Leaf l = leaves[i];
                // Besides its drift, each leaf sways sideways at up to ±14 px/s, with its own
                // Phase.
                l.Y += l.VelocityY * (float)dt; l.X += (l.VelocityX + (float)Math.Sin(Time * 1.7 + l.Phase) * 14f) * (float)dt;
                // A fresh object replaces the leaf once it is 4 px below the bottom or 8 px past
                // either side; it respawns at the top.
                if (l.Y > Height + 4 || l.X < -8 || l.X > Width + 8) leaves[i] = NewLeaf(false);
            }
            for (int i = 0; i < bats.Length; i++) {
                Bat b = bats[i];
                // Only X moves here; the bat's height is recomputed in DrawBat from Time.
                b.X += b.VelocityX * (float)dt;
                // Respawn margin (20) exceeds the spawn offset (12), so a new bat is not
                // immediately respawned again.
                if (b.X < -20 || b.X > Width + 20) bats[i] = NewBat(false);
            }
            for (int i = 0; i < embers.Length; i++) {
                Ember e = embers[i];
                e.Y -= e.VelocityY * (float)dt; e.X += (float)Math.Sin(Time + e.Phase) * 4 * (float)dt;
                // Embers are recycled in place: above row 20 they restart at row 174 with a new X.
                if (e.Y < 20) { e.Y = 174; e.X = rnd.Next(Width); }
            }
            nextFlash -= dt;
            // After a strike, flash falls by 3.2 per second, so it fades in about 0.31 s; the next
            // strike comes 9..18 s later.
            if (nextFlash <= 0) { flash = 1; nextFlash = 9 + rnd.NextDouble() * 9; }
            if (flash > 0) flash = Math.Max(0, flash - dt * 3.2);
        }

        /// <summary>
        /// Top edge of a hill at x: layer 0 is the far ridge around 118 ± 11, any other layer the
        /// near ridge around 130 ± 9. Draw uses it both to paint the hills and to seat the house
        /// and trees on them.
        /// </summary>
        public static double HillY(double x, int layer) {
            if (layer == 0) return 118 + 7 * Math.Sin(x / 23.0 + 0.4) + 4 * Math.Sin(x / 9.7);
            return 130 + 6 * Math.Sin(x / 31.0 + 2.1) + 3 * Math.Sin(x / 12.3 + 1.0);
        }

        public void Draw(Graphics g) {
            // No antialiasing and nearest-neighbour scaling keep edges on whole pixels.
            g.SmoothingMode = SmoothingMode.None; g.PixelOffsetMode = PixelOffsetMode.Half;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;

            // ciel dans l'ordre
            Color[] stops = { Hex("#120A24"), Hex("#2E1446"), Hex("#6A2442"), Hex("#C4552B"), Hex("#F08A32") }; // ciel dégradé
            // Rows 0..141 of sky. u reaches 1 at row 130, so rows 130..141 take the last stop. k
            // snaps each segment to 6 bands: at y = 50, u = 0.385, seg = 1.54, i = 1, k = 3, a
            // blend 3/5 of the way from stop 1 to stop 2. At u = 1, i is clamped to 3 and k = 6
            // gives t = 1.2, which Lerp clamps to 1.
            for (int y = 0; y < 142; y++) {
                double u = (double)y / 130;
                if (u > 1) u = 1;
                double seg = u * (stops.Length - 1);
                int i = (int)seg;
                if (i >= stops.Length - 1) i = stops.Length - 2;
                int k = (int)((seg - i) * 6); // quantize to 6 levels -> dithered look
                Color c = Lerp(stops[i], stops[i + 1], k / 5.0);
                g.FillRectangle(Br(c), 0, y, Width, 1);
            }
            //étoiles clignotantes
            foreach (Star s in stars) {
                // Twinkle alpha runs 80..255.
                double a = (Math.Sin(Time * 2 + s.Phase) + 1) / 2;
                g.FillRectangle(Br(WithAlpha(Color.White, (int)(80 + 175 * a))), s.X, s.Y, 1, 1);
            }
            int mx = 236, my = 46; // moon anchored high (clear of the logo)
            
            // Four halo rings (radii 34, 30, 26, 22), each at alpha 16, stack so the glow thickens
            // toward the disc. Then come the 20 px disc and three craters.
            for (int r = 34; r > 20; r -= 4) g.FillEllipse(Br(WithAlpha(Hex("#FFB45A"), 16)), mx - r, my - r, r * 2, r * 2);
            g.FillEllipse(Br(Hex("#FFE3A8")), mx - 20, my - 20, 40, 40);
            g.FillEllipse(Br(Hex("#F2C97C")), mx - 9, my - 11, 9, 8);
            g.FillEllipse(Br(Hex("#F2C97C")), mx + 4, my + 3, 11, 9);
            g.FillEllipse(Br(Hex("#F7D690")), mx - 14, my + 5, 6, 5);
            
            for (int c = 0; c < 4; c++) { // 4 minces nuages horizontaux
                // Cloud c moves at 3 + c px/s, offset by 90c. The modulo 460, minus 70, runs x
                // from -70 to 389, so each cloud fully enters and leaves the screen.
                double px = (Time * (3 + c) + c * 90) % (Width + 140) - 70, py = 26 + c * 17;
                g.FillRectangle(Br(WithAlpha(Hex("#1C0C2A"), 200)), (int)px, (int)py, 60 + c * 8, 6);
                g.FillRectangle(Br(WithAlpha(Hex("#1C0C2A"), 200)), (int)px + 8, (int)py - 3, 34, 4);
                g.FillRectangle(Br(WithAlpha(Hex("#7A3050"), 150)), (int)px, (int)py + 5, 60 + c * 8, 1);
            }
            
            // Two-pixel columns from the ridge down to row 150. The far hill is painted first and
            // the house on it, so the near hill then covers the lower house.
            for (int x = 0; x < Width; x += 2) { int y = (int)HillY(x, 0); g.FillRectangle(Br(Hex("#2A1033")), x, y, 2, 150 - y); }
            // +2 sinks the house base into the ridge so no gap shows on slopes.
            DrawHouse(g, 86, (int)HillY(86, 0) + 2);
            
            for (int x = 0; x < Width; x += 2) { int y = (int)HillY(x, 1); g.FillRectangle(Br(Hex("#1B0A24")), x, y, 2, 150 - y); }
            // Last argument scales tree size.
            DrawTree(g, 24, (int)HillY(24, 1) + 3, 1.25f);
            DrawTree(g, 296, (int)HillY(296, 1) + 3, 1.10f);
            DrawTree(g, 176, (int)HillY(176, 1) + 3, 0.70f);
            
            foreach (Bat b in bats) DrawBat(g, b);
           
            g.DrawImageUnscaled(groundBmp, 0, 136);
            DrawPumpkin(g, 10, 138, 0);
            DrawPumpkin(g, 288, 140, 1.3);
            DrawPumpkin(g, 252, 150, 2.1);
            DrawPumpkin(g, 44, 152, 0.7);
            
            foreach (Leaf l in leaves) {
                Color c = LeafCols[l.ColorIndex];
                // k flips every 0.2 s, switching the leaf between 2 and 1 px tall as a flutter.
                int k = ((int)(Time * 5 + l.Phase * 3)) % 2;
                g.FillRectangle(Br(c), (int)l.X, (int)l.Y, l.SizeKind == 0 ? 2 : 3, k == 0 ? 2 : 1);
            }
          
            foreach (Ember e in embers) {
                double a = (Math.Sin(Time * 3 + e.Phase) + 1) / 2;
                // Ember alpha runs 60..220.
                g.FillRectangle(Br(WithAlpha(Hex("#FFB347"), (int)(60 + 160 * a))), (int)e.X, (int)e.Y, 1, 1);
            }
            // mist + flash + vignette on top of everything
            int off = (int)((Time * 5) % Width);
            // off is in 0..319. The fog bitmap is 640 wide and repeats every 320 px, so drawing it
            // at -off covers the full width with no seam.
            g.DrawImageUnscaled(fogBmp, -off, 122); g.DrawImageUnscaled(fogBmp, -off + 0, 122);
            // Full-screen warm flash overlay at up to alpha 70.
            if (flash > 0) g.FillRectangle(Br(WithAlpha(Hex("#FFE7C2"), (int)(70 * flash))), 0, 0, Width, Height);
            // Vignette goes last, so it also darkens the flash and fog at the edges.
            g.DrawImageUnscaled(vignette, 0, 0);
        }

        /// <summary>
        /// x is the house centre and gy the ground row; all parts are offsets from these two.
        /// </summary>
        private void DrawHouse(Graphics g, int x, int gy) {
            Color sil = Hex("#0F0616");
            g.FillRectangle(Br(sil), x - 24, gy - 28, 46, 30);            // mur
            // toit
            for (int i = 0; i < 18; i += 2) g.FillRectangle(Br(sil), x - 28 + i, gy - 28 - 3 - i / 2, 54 - i * 2, 2);
            // This second stepped layer overlaps the first to widen and step the roof.
            for (int i = 0; i < 9; i++) g.FillRectangle(Br(sil), x - 28 + i * 3, gy - 30 - i * 2, 56 - i * 6, 2);
            // Tower to the right of the wall, 48 px tall, with a stepped pointed cap drawn next.
            g.FillRectangle(Br(sil), x + 24, gy - 46, 12, 48);            // corps
            for (int i = 0; i < 6; i++) g.FillRectangle(Br(sil), x + 22 + i * 2, gy - 48 - i * 2, 16 - i * 4, 2);
            //fenetres
            double flick = 0.6 + 0.4 * Math.Sin(Time * 7 + 1.3) * Math.Sin(Time * 3.1);
            // flick ranges 0.2..1.0, blending the window colour from amber toward yellow.
            Color w = Lerp(Hex("#B8741A"), Hex("#FFD24A"), flick);
            g.FillRectangle(Br(w), x - 18, gy - 20, 5, 7);
            g.FillRectangle(Br(w), x - 6, gy - 20, 5, 7);
            // Uses 1 - flick, so this window brightens while the others dim.
            g.FillRectangle(Br(Lerp(Hex("#B8741A"), Hex("#FFD24A"), 1 - flick)), x + 6, gy - 20, 5, 7);
            g.FillRectangle(Br(w), x + 27, gy - 38, 4, 6);
            // porte
            g.FillRectangle(Br(Hex("#2A1030")), x - 2, gy - 10, 6, 12);
        }

        /// <summary>
        /// by is the base row and s a scale; every length is multiplied by s and truncated.
        /// </summary>
        private void DrawTree(Graphics g, int x, int by, float s) {
            Color d = Hex("#0A0410");
            using (Pen pn = new Pen(d, 2)) {
                // Limbs branch at 30%, 60% and 80% of the trunk and at its top; the 60% and 80%
                // limbs bend upward in a second segment. For s = 1.25, h = 57 and the 60% branch
                // sits 34 px up.
                int h = (int)(46 * s);
                g.DrawLine(pn, x, by, x, by - h);
                g.DrawLine(pn, x, by - h * 6 / 10, x - (int)(16 * s), by - h * 6 / 10 - (int)(12 * s));
                g.DrawLine(pn, x - (int)(16 * s), by - h * 6 / 10 - (int)(12 * s), x - (int)(22 * s), by - h * 6 / 10 - (int)(26 * s));
                g.DrawLine(pn, x, by - h * 8 / 10, x + (int)(14 * s), by - h * 8 / 10 - (int)(10 * s));
                g.DrawLine(pn, x + (int)(14 * s), by - h * 8 / 10 - (int)(10 * s), x + (int)(20 * s), by - h * 8 / 10 - (int)(22 * s));
                g.DrawLine(pn, x, by - h, x - (int)(6 * s), by - h - (int)(14 * s));
                g.DrawLine(pn, x, by - h, x + (int)(7 * s), by - h - (int)(12 * s));
                g.DrawLine(pn, x, by - h * 3 / 10, x + (int)(10 * s), by - h * 3 / 10 - (int)(6 * s));
            }
        }

        private void DrawBat(Graphics g, Bat b) {
            // Vertical position is recomputed each frame as a sine bob of ±Amplitude around BaseY.
            double yy = b.BaseY + Math.Sin(Time * 2 + b.Phase) * b.Amplitude;
            // Switches between the two wing frames every 0.125 s, offset by Phase so bats flap out
            // of step.
            string[] spr = (int)(Time * 8 + b.Phase * 2) % 2 == 0 ? BatA : BatB;
            Color c = Hex("#0A0410");
            // Each 'b' becomes a Size x Size block; '.' cells are skipped, so they stay
            // transparent.
            for (int y = 0; y < spr.Length; y++) for (int x = 0; x < spr[y].Length; x++)
                    if (spr[y][x] == 'b') g.FillRectangle(Br(c), (int)b.X + x * b.Size, (int)yy + y * b.Size, b.Size, b.Size);
            // Red eyes at sprite cells (3,2) and (5,2), always 1 px whatever the Size.
            g.FillRectangle(Br(Hex("#FF3A1A")), (int)b.X + 3 * b.Size, (int)yy + 2 * b.Size, 1, 1);
            g.FillRectangle(Br(Hex("#FF3A1A")), (int)b.X + 5 * b.Size, (int)yy + 2 * b.Size, 1, 1);
        }

        private void DrawPumpkin(Graphics g, int x, int y, double ph) {
            // The candle pulses: brightness 0.5..1.0 and a warm halo whose alpha
            // climbs with it. Two sines out of phase read as irregular flicker.
            double f = 0.75 + 0.25 * Math.Sin(Time * 9 + ph) * Math.Sin(Time * 4.3 + ph * 2);
            // Halo alpha follows f, from 17 to 34.
            int a = (int)(34 * f);
            // Four rings, radii 24 down to 12, centred on the sprite centre (x+9, y+8).
            for (int r = 24; r >= 12; r -= 4) g.FillEllipse(Br(WithAlpha(Hex("#FFB030"), a)), x + 9 - r, y + 8 - r, r * 2, r * 2);
            // Drops to the dark-eyed sprite only when f ≤ 0.55, the deepest dips, which reads as a
            // brief gutter.
            g.DrawImageUnscaled(f > 0.55 ? pumpkinLit : pumpkinDim, x, y);
        }

        // ---- UI drawings ----------------------------------------------------
        public void DrawLogo(Graphics g, int cx, int top, double t) {
            string s = "MELROTRO";
            // Each glyph is 5 cells of 2 px plus a 2 px gap; eight letters make 8*10 + 7*2 = 94
            // px, so x0 = cx - 47.
            int pix = 2, gap = 2, totalW = s.Length * (5 * pix) + (s.Length - 1) * gap;
            int x0 = cx - totalW / 2;
            for (int letter = 0; letter < s.Length; letter++) {

                // Letters start 0.08 s apart, each taking 0.55 s to land; letters not yet started
                // are not drawn.
                double e = (t - letter * 0.08) / 0.55;
                if (e < 0) continue;
                if (e > 1) e = 1;
                // easeOutBack : léger "overshoot" puis atterrissage => effet élastique
                double c1 = 1.70158, c3 = c1 + 1, u = e - 1;
                // At e = 0, u = -1 and k = 1 - 2.70158 + 1.70158 = 0, so the letter starts 70 px
                // up. k passes 1 before e = 1, so it dips below its rest row before settling.
                double k = 1 + c3 * Math.Pow(u, 3) + c1 * Math.Pow(u, 2);
                double dy = -70 * (1 - k);
                // Once landed, the bob uses the scene clock rather than t, so letters keep moving
                // after the intro.
                if (e >= 1) dy = Math.Sin(Time * 2.2 + letter * 0.55) * 1.2; // gentle bob once landed
                // Every character of s must be a key in Glyphs.
                string[] glyph = Glyphs[s[letter]];
                int lx = x0 + letter * (5 * pix + gap);
                int ly = top + (int)Math.Round(dy); //arrondi pour éviter le scintillement

                
                // Drop shadow: four copies offset 4..1 px diagonally, farthest drawn first and
                // darkest (d/4 = 1 gives the second colour).
                for (int d = 4; d >= 1; d--)

                    for (int r = 0; r < 7; r++) for (int cc = 0; cc < 5; cc++)
                                if (glyph[r][cc] == '1') g.FillRectangle(Br(Lerp(Hex("#8A3A0C"), Hex("#3A1405"), d / 4.0)), lx + cc * pix + d, ly + r * pix + d, pix, pix);
                
                // A dark cell 1 px larger on each side gives a border; the core, drawn after it,
                // fades from light at the top row to orange (t = 12/13 at the bottom). A bright 1
                // px line goes on cells with nothing above them.
                for (int r = 0; r < 7; r++) for (int cc = 0; cc < 5; cc++)
                            if (glyph[r][cc] == '1') { g.FillRectangle(Br(Hex("#14070A")), lx + cc * pix - 1, ly + r * pix - 1, pix + 2, pix + 2); }
                // core color plus bright top edge
                for (int r = 0; r < 7; r++) for (int cc = 0; cc < 5; cc++)
                            if (glyph[r][cc] == '1') { Color c = Lerp(Hex("#FFE3A0"), Hex("#E8731A"), (r * pix) / 13.0); g.FillRectangle(Br(c), lx + cc * pix, ly + r * pix, pix, pix); if (r == 0 || glyph[r - 1][cc] == '0') g.FillRectangle(Br(Hex("#FFF4D2")), lx + cc * pix, ly + r * pix, pix, 1); }
            }
        }

        /// <summary>
        /// Draws with 8 px Verdana; with shadow, a dark copy goes 1 px down-right first. Brushes
        /// are made and disposed per call rather than taken from the instance cache.
        /// </summary>
        public static void Text(Graphics g, string s, int x, int y, Color c, bool bold, bool shadow) {
            // Both fonts are created together, so fontB is set whenever font is.
            if (font == null) { font = new Font("Verdana", 8, FontStyle.Regular, GraphicsUnit.Pixel); fontB = new Font("Verdana", 8, FontStyle.Bold, GraphicsUnit.Pixel); }
            // Unantialiased glyphs fit the pixel look; TextW sets the same hint so its widths
            // match.
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            Font f = bold ? fontB : font;
            if (shadow) using (SolidBrush b = new SolidBrush(Color.FromArgb(220, 10, 4, 14))) g.DrawString(s, f, b, x + 1, y + 1);
            using (SolidBrush b = new SolidBrush(c)) g.DrawString(s, f, b, x, y);
        }
        static Font font, fontB;
        public static int TextW(Graphics g, string s, bool bold) {
            // An empty Text call just creates the shared fonts.
            if (font == null) Text(g, "", 0, 0, Color.White, false, false);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            // GenericTypographic measures without extra padding; the width is truncated to int.
            return (int)g.MeasureString(s, bold ? fontB : font, 2000, StringFormat.GenericTypographic).Width;
        }

        /// <summary>
        /// p is clamped to [0,1]; a dark 2 px frame and a 1 px border surround an 8 px trough.
        /// </summary>
        public void ProgressBar(Graphics g, int x, int y, int w, double p) {
            g.FillRectangle(Br(Hex("#0A0410")), x - 2, y - 2, w + 4, 12);
            g.FillRectangle(Br(Hex("#3A2A48")), x - 1, y - 1, w + 2, 10);
            g.FillRectangle(Br(Hex("#1A0E22")), x, y, w, 8);
            int fill = (int)(w * Math.Max(0, Math.Min(1, p)));
            // Segments are 5 px wide every 6 px, the last trimmed to the fill: w = 100 and p =
            // 0.33 give fill 33, segments at 0..30 and a 3 px final one. Colour follows position
            // i/w, so segments keep their colour as the bar grows.
            for (int i = 0; i < fill; i += 6) {
                int bw = Math.Min(5, fill - i);
                double u = (double)i / w;
                Color c = Lerp(Hex("#F2B134"), Hex("#E8731A"), u);
                g.FillRectangle(Br(c), x + i, y, bw, 8);
                g.FillRectangle(Br(Lerp(c, Color.White, 0.45)), x + i, y, bw, 2);
                g.FillRectangle(Br(Lerp(c, Color.Black, 0.35)), x + i, y + 6, bw, 2);
            }
            // A 10 px shine moves 60 px/s over a cycle of fill + 30, starting 15 px left of the
            // bar. Its width shrinks to 0 past the fill's end.
            if (fill > 8) { int sweep = ((int)(Time * 60) % (fill + 30)) - 15; g.FillRectangle(Br(WithAlpha(Color.White, 70)), x + Math.Max(0, sweep), y, Math.Min(10, Math.Max(0, fill - Math.Max(0, sweep))), 8); }
            // The lit pumpkin rides the fill front, capped at x + w - 14 so it stays within the
            // right end, 6 px above the bar.
            if (fill > 0) g.DrawImageUnscaled(pumpkinLit, Math.Min(x + fill - 9, x + w - 14), y - 6);
        }

        /// <summary>
        /// hot picks the lighter palette: a 1 px dark frame, lower colour, upper half, a top
        /// highlight and a 2 px dark base.
        /// </summary>
        public void Button(Graphics g, Rectangle r, string label, bool hot) {
            Color top = hot ? Hex("#FFB347") : Hex("#F2922A");
            Color bot = hot ? Hex("#E8731A") : Hex("#C85A12");
            g.FillRectangle(Br(Hex("#0A0410")), r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2);
            g.FillRectangle(Br(bot), r);
            g.FillRectangle(Br(top), r.X, r.Y, r.Width, r.Height / 2);
            g.FillRectangle(Br(Hex("#FFE3A0")), r.X, r.Y, r.Width, 1);   // top highlight
            g.FillRectangle(Br(Hex("#7A3008")), r.X, r.Bottom - 2, r.Width, 2);
            int tw = TextW(g, label, true);
            // Centred using TextW's bold width, with the label treated as 9 px tall.
            Text(g, label, r.X + (r.Width - tw) / 2, r.Y + (r.Height - 9) / 2, Color.White, true, true);
        }

        public void Panel(Graphics g, Rectangle r) {
            // Translucent fill at alpha 200 with a 1 px orange border drawn inside r.
            g.FillRectangle(Br(WithAlpha(Hex("#0A0410"), 200)), r);
            g.FillRectangle(Br(Hex("#E8731A")), r.X, r.Y, r.Width, 1);
            g.FillRectangle(Br(Hex("#E8731A")), r.X, r.Bottom - 1, r.Width, 1);
            g.FillRectangle(Br(Hex("#E8731A")), r.X, r.Y, 1, r.Height);
            g.FillRectangle(Br(Hex("#E8731A")), r.Right - 1, r.Y, 1, r.Height);
        }

        /// <summary>
        /// t is seconds since the burst began, centred at (160,70).
        /// </summary>
        public void Burst(Graphics g, double t) {
            int cx = 160, cy = 70;
            for (int i = 0; i < 4; i++) {
                // Ring i starts 0.18i s late and grows 150 px/s. Its alpha 200(1 - s/1.6) is
                // quartered when drawn, so it peaks at 50 and is gone at s = 1.6.
                double s = t - i * 0.18; if (s <= 0) continue;
                double rr = s * 150; int a = (int)Math.Max(0, 200 * (1 - s / 1.6));
                if (a > 0) g.FillEllipse(Br(WithAlpha(i % 2 == 0 ? Hex("#FFB347") : Hex("#E8731A"), a / 4)), (int)(cx - rr), (int)(cy - rr), (int)(rr * 2), (int)(rr * 2));
            }
            for (int i = 0; i < 28; i++) {
                // 28 sparks spaced 0.2244 rad (about one full turn in total) rotate together at
                // 1.6 rad/s. They fly at 60..132 px/s in five speed groups, squashed vertically by
                // 0.6.
                double ang = i * 0.2244 + t * 1.6, dist = t * (60 + (i % 5) * 18);
                int px = cx + (int)(Math.Cos(ang) * dist), py = cy + (int)(Math.Sin(ang) * dist * 0.6);
                g.FillRectangle(Br(LeafCols[i % 4]), px, py, 2, 2);
            }
        }

        // ---- sprite data ----------------------------------------------------
        static readonly Color[] LeafCols = { Hex("#E8731A"), Hex("#C23B1A"), Hex("#F2B134"), Hex("#8A4A1A") };
        /// <summary>
        /// Two 9x5 flap frames: 'b' is filled, '.' empty.
        /// </summary>
        static readonly string[] BatA = { "b.......b", "bb.bbb.bb", "bbbbbbbbb", ".b.bbb.b.", "...b.b..." };
        static readonly string[] BatB = { ".........", "bb.....bb", ".bbbbbbb.", "..bbbbb..", "...b.b..." };
        /// <summary>
        /// 5x7 letter bitmaps: '1' is filled, and DrawLogo's top-edge check treats '0' as empty.
        /// </summary>
        static readonly Dictionary<char, string[]> Glyphs = new Dictionary<char, string[]>() {
            {'T',new[]{"11111","00100","00100","00100","00100","00100","00100"}},{'R',new[]{"11110","10001","10001","11110","10100","10010","10001"}},
            {'I',new[]{"11111","00100","00100","00100","00100","00100","11111"}},{'G',new[]{"01111","10000","10000","10011","10001","10001","01110"}},
            {'E',new[]{"11111","10000","10000","11110","10000","10000","11111"}},{'N',new[]{"10001","11001","10101","10101","10011","10001","10001"}},
            {'H',new[]{"10001","10001","10001","11111","10001","10001","10001"}},{'M',new[]{"10001","11011","10101","10101","10001","10001","10001"}},
            {'L',new[]{"10000","10000","10000","10000","10000","10000","11111"}},{'O',new[]{"01110","10001","10001","10001","10001","10001","01110"}}};
        /// <summary>
        /// Mutable classes, so Update changes particles through the array references.
        /// </summary>
        private class Leaf { public float X, Y, VelocityX, VelocityY, Phase; public int ColorIndex, SizeKind; }
        /// <summary>
        /// DrawBat derives the drawn height from BaseY, Amplitude and Phase each frame.
        /// </summary>
        private class Bat { public float X, Y, VelocityX, Phase, Amplitude, BaseY; public int Size; }
        /// <summary>
        /// Integer coordinates put stars on whole pixels.
        /// </summary>
        private class Star { public int X, Y; public float Phase; }
        private class Ember { public float X, Y, VelocityY, Phase; }
    }
}
