using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelroTro
{
    public class MainForm : Form
    {
        readonly Scene scene = new Scene();
        readonly MinecraftLauncher launcher = new MinecraftLauncher();
        readonly Bitmap buffer = new Bitmap(Scene.Width, Scene.Height);
        readonly Timer timer = new Timer();
        readonly Stopwatch clock = Stopwatch.StartNew();
        double last;

        public MainForm()
        {
            Text = "MelroTro " + MinecraftLauncher.AppVersion;
            ClientSize = new Size(Scene.Width * 3, Scene.Height * 3);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            DoubleBuffered = true;
            launcher.LoadCfg();

            timer.Interval = 33;
            timer.Tick += delegate
            {
                double now = clock.Elapsed.TotalSeconds;
                scene.Update(now - last);
                last = now;
                Invalidate();
            };
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (Graphics g = Graphics.FromImage(buffer))
            {
                scene.Draw(g);
                scene.DrawLogo(g, Scene.Width / 2, 12, clock.Elapsed.TotalSeconds);
            }
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(buffer, 0, 0, ClientSize.Width, ClientSize.Height);
        }
    }
}
