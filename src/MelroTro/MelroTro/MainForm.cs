/*
 * Runs the launcher window. A timer advances the Scene about 30 times a second and repaints. Each
 * paint renders the scene, logo and UI into a bitmap at Scene size, stretches it threefold, and
 * rebuilds the clickable zones that mouse clicks are matched against. Background threads fetch the
 * news and the remote version once, ping the server every 15 seconds, and run the game through
 * MinecraftLauncher. They report back through shared fields such as Status and progress, which the
 * next paint shows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MelroTro
{
    public class MainForm : Form
    {
        static readonly Color TitleColor = Color.FromArgb(255, 179, 71), TextColor = Color.FromArgb(255, 238, 210), DimColor = Color.FromArgb(175, 150, 180);

        readonly Scene scene = new Scene();
        readonly MinecraftLauncher launcher;
        /// <summary>
        /// All drawing happens at Scene.Width by Scene.Height and is enlarged 3 times in OnPaint,
        /// so mouse coordinates are divided by 3 to match.
        /// </summary>
        readonly Bitmap buffer = new Bitmap(Scene.Width, Scene.Height);
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Rectangles in buffer coordinates with their click actions, cleared and refilled by
        /// DrawUi on every paint, so only buttons drawn in the latest frame respond.
        /// </summary>
        readonly List<KeyValuePair<Rectangle, Action>> zones = new List<KeyValuePair<Rectangle, Action>>();
        /// <summary>
        /// burstAt holds the scene time of the last game launch and stays -1 until one happens;
        /// progress is a fraction from 0 to 1.
        /// </summary>
        double last, progress, burstAt = -1;
        Point mouse;
        /// <summary>
        /// prepared turns true once Run has fetched files without starting the game, which makes
        /// the next Play launch it; pinged stays false until the first ping returns.
        /// </summary>
        bool running, prepared, settingsOpen, pinged, online;
        int players, maxPlayers, pingMs;
        /// <summary>
        /// Each entry is read as three strings: a dim first part, a bold part beside it, and a line
        /// beneath.
        /// </summary>
        List<string[]> news = new List<string[]>();
        string remote = "";
        internal string Status = "";

        public MainForm() : this(new MinecraftLauncher())
        {
        }

        internal MainForm(MinecraftLauncher launcher)
        {
            this.launcher = launcher;
            Text = "MelroTro " + MinecraftLauncher.AppVersion;
            ClientSize = new Size(Scene.Width * 3, Scene.Height * 3);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            DoubleBuffered = true;
            launcher.LoadCfg();
            // The launcher may call this from a worker thread; the values appear on the next timer
            // repaint.
            launcher.Report = delegate(string s, double d) { Status = s; progress = d; };

            Background(delegate
            {
                news = MinecraftLauncher.FetchNews();
                remote = MinecraftLauncher.RemoteVersion();
            });
            Background(delegate
            {
                // This loop never ends, but the thread is a background one, so it does not keep
                // the process alive.
                while (true)
                {
                    int on, max, ms;
                    online = MinecraftLauncher.PingServer(launcher.Server, out on, out max, out ms);
                    players = on;
                    maxPlayers = max;
                    pingMs = ms;
                    pinged = true;
                    Thread.Sleep(15000);
                }
            });

            timer.Interval = 33;
            timer.Tick += delegate
            {
                // Update gets the real seconds since the previous tick, so animation speed holds
                // even when ticks arrive late; the first step counts from construction, because
                // last starts at 0.
                double now = clock.Elapsed.TotalSeconds;
                scene.Update(now - last);
                last = now;
                Invalidate();
            };
            timer.Start();
        }

        static void Background(ThreadStart work)
        {
            Thread t = new Thread(work);
            t.IsBackground = true;
            t.Start();
        }

        // === действия ===
        internal void Key(char c)
        {
            // Backspace drops the last character, Enter plays, and any other non-control character
            // is appended only while the nick is shorter than 16.
            string nick = launcher.Nick ?? "";
            if (c == '\b')
            {
                if (nick.Length > 0) launcher.Nick = nick.Substring(0, nick.Length - 1);
            }
            else if (c == '\r') Play();
            else if (!char.IsControl(c) && nick.Length < 16) launcher.Nick = nick + c;
        }

        internal void Play()
        {
            // A click during a run only sets Stop; the worker thread notices it and ends the run.
            if (running)
            {
                launcher.Stop = true;
                return;
            }
            if (!MinecraftLauncher.ValidNick(launcher.Nick))
            {
                Status = "Ник: от 3 до 16 символов, латинские буквы, цифры и _";
                return;
            }
            launcher.SaveCfg();
            launcher.Stop = false;
            running = true;
            // Without AutoStart, the first run only prepares files, and a later click, now with
            // prepared true, launches the game.
            bool launch = launcher.AutoStart || prepared;
            Background(delegate
            {
                try
                {
                    string cmd;
                    Process game = launcher.Run(false, launch, out cmd);
                    running = false;
                    // A null process means the files are ready but the game was not started.
                    if (game == null)
                    {
                        prepared = true;
                        Status = "Файлы готовы: нажмите «Играть», чтобы запустить игру";
                        return;
                    }
                    burstAt = scene.Time;
                    Status = "Minecraft запущен";
                    // Hide, Close and MessageBox go through Invoke because this code runs on the
                    // worker thread.
                    if (launcher.CloseAfter) Invoke((MethodInvoker)Hide);
                    game.WaitForExit();
                    int code = game.ExitCode;
                    Invoke((MethodInvoker)delegate
                    {
                        Status = "Игра завершена";
                        // A non-zero exit code shows what LogTail returns for the game root and
                        // 20.
                        if (code != 0)
                            MessageBox.Show(MinecraftLauncher.LogTail(launcher.Root, 20), "Игра завершилась с ошибкой (код " + code + ")");
                        if (launcher.CloseAfter) Application.Exit();
                    });
                }
                catch (OperationCanceledException) { Status = "Отменено"; }
                catch (Exception e) { Status = "Ошибка: " + e.Message; }
                finally { running = false; }
            });
        }

        internal void StepRam(int d)
        {
            // RamGb is clamped to 0..16, where 0 is shown as automatic: 16 plus 1 stays 16 and 0
            // minus 1 stays 0. Each step is saved at once.
            launcher.RamGb = Math.Max(0, Math.Min(16, launcher.RamGb + d));
            launcher.SaveCfg();
        }

        void SelfUpdate()
        {
            Status = "Скачиваем MelroTro " + remote + "…";
            Background(delegate
            {
                try
                {
                    // The download goes beside the exe, the running exe is moved to .old and the
                    // new file takes its name before being started. A leftover .old is deleted
                    // first, because File.Move throws when the target exists.
                    string exe = Application.ExecutablePath, fresh = exe + ".new", old = exe + ".old";
                    launcher.DownloadTo(MinecraftLauncher.UpdateBase + "MelroTro.exe", fresh);
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(exe, old);
                    File.Move(fresh, exe);
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
                    Invoke((MethodInvoker)Close);
                }
                catch (Exception e) { Status = "Обновление не удалось: " + e.Message; }
            });
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            Key(e.KeyChar);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            mouse = new Point(e.X / 3, e.Y / 3);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Point p = new Point(e.X / 3, e.Y / 3);
            // Zones are searched from last added to first, so where rectangles overlap the button
            // drawn later, on top, wins.
            for (int i = zones.Count - 1; i >= 0; i--)
                if (zones[i].Key.Contains(p))
                {
                    zones[i].Value();
                    return;
                }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stop asks a run in progress to end when the window closes.
            launcher.Stop = true;
            base.OnFormClosing(e);
        }

        // === рисование ===
        protected override void OnPaint(PaintEventArgs e)
        {
            using (Graphics g = Graphics.FromImage(buffer))
            {
                scene.Draw(g);
                scene.DrawLogo(g, Scene.Width / 2, 8, clock.Elapsed.TotalSeconds);
                DrawUi(g);
            }
            // Nearest-neighbour scaling with a half-pixel offset keeps each enlarged pixel a sharp
            // 3 by 3 square aligned to the window edge.
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(buffer, 0, 0, ClientSize.Width, ClientSize.Height);
        }

        void DrawUi(Graphics g)
        {
            zones.Clear();

            // While open, the settings panel replaces the news and server panels; the nick field,
            // buttons and status line below are drawn in both cases.
            if (settingsOpen)
            {
                Rectangle pr = new Rectangle(80, 30, 160, 98);
                scene.Panel(g, pr);
                Scene.Text(g, "Настройки", pr.X + 6, pr.Y + 4, TitleColor, true, true);
                Scene.Text(g, "Память: " + (launcher.RamGb > 0 ? launcher.RamGb + " ГБ" : "авто"), pr.X + 6, pr.Y + 22, TextColor, false, true);
                Btn(g, new Rectangle(pr.Right - 40, pr.Y + 20, 16, 13), "-", delegate { StepRam(-1); });
                Btn(g, new Rectangle(pr.Right - 20, pr.Y + 20, 16, 13), "+", delegate { StepRam(1); });
                Toggle(g, pr, 36, "Запускать игру сразу", launcher.AutoStart, delegate { launcher.AutoStart = !launcher.AutoStart; launcher.SaveCfg(); });
                Toggle(g, pr, 52, "Закрывать лаунчер", launcher.CloseAfter, delegate { launcher.CloseAfter = !launcher.CloseAfter; launcher.SaveCfg(); });
                Toggle(g, pr, 68, "Проверять файлы", launcher.Verify, delegate { launcher.Verify = !launcher.Verify; });
                Btn(g, new Rectangle(pr.X + 50, pr.Bottom - 16, 60, 13), "Готово", delegate { settingsOpen = false; });
            }
            else
            {
                Rectangle nr = new Rectangle(6, 32, 160, 94);
                scene.Panel(g, nr);
                // Clipping keeps long news text inside its panel; the server panel does the same.
                g.SetClip(nr);
                Scene.Text(g, "Новости", nr.X + 5, nr.Y + 3, TitleColor, true, true);
                int y = nr.Y + 16;
                foreach (string[] item in news)
                {
                    // Each entry takes 24 pixels, and drawing stops once y passes 22 above the
                    // bottom. With the bottom at 126, entries at 48, 72 and 96 fit and one at 120
                    // is dropped, so at most three show.
                    if (y > nr.Bottom - 22) break;
                    Scene.Text(g, item[0], nr.X + 5, y, DimColor, false, true);
                    Scene.Text(g, item[1], nr.X + 9 + Scene.TextW(g, item[0], false), y, TextColor, true, true);
                    Scene.Text(g, item[2], nr.X + 5, y + 10, TextColor, false, true);
                    y += 24;
                }
                g.ResetClip();

                Rectangle sr = new Rectangle(172, 32, 142, 62);
                scene.Panel(g, sr);
                g.SetClip(sr);
                Scene.Text(g, "Сервер", sr.X + 5, sr.Y + 3, TitleColor, true, true);
                // Before the first ping a placeholder shows. After it, online chooses between
                // player count, MOTD, version and up to four names, or the ping error.
                if (!pinged)
                    Scene.Text(g, "Проверяем…", sr.X + 5, sr.Y + 16, DimColor, false, true);
                else if (online)
                {
                    Scene.Text(g, "Онлайн: " + players + "/" + maxPlayers + "   " + pingMs + " мс", sr.X + 5, sr.Y + 16, TextColor, true, true);
                    Scene.Text(g, MinecraftLauncher.LastMotd, sr.X + 5, sr.Y + 26, TextColor, false, true);
                    Scene.Text(g, "Версия " + MinecraftLauncher.LastVersion, sr.X + 5, sr.Y + 36, DimColor, false, true);
                    Scene.Text(g, string.Join(", ", MinecraftLauncher.LastNames.Take(4).ToArray()), sr.X + 5, sr.Y + 46, TextColor, false, true);
                }
                else
                {
                    Scene.Text(g, "Сервер офлайн", sr.X + 5, sr.Y + 16, Color.FromArgb(255, 110, 90), true, true);
                    Scene.Text(g, MinecraftLauncher.PingError, sr.X + 5, sr.Y + 26, DimColor, false, true);
                }
                g.ResetClip();
                // remote stays empty until the background fetch finishes, and the button appears
                // only when Newer reports it above this build.
                if (MinecraftLauncher.Newer(remote, MinecraftLauncher.AppVersion))
                    Btn(g, new Rectangle(172, 100, 142, 16), "Обновить до " + remote, SelfUpdate);
            }

            Rectangle kr = new Rectangle(6, 132, 110, 16);
            scene.Panel(g, kr);
            string nick = launcher.Nick ?? "";
            // An empty nick shows a dim hint under the caret.
            if (nick.Length == 0) Scene.Text(g, "ваш ник", kr.X + 5, kr.Y + 4, DimColor, false, false);
            Scene.Text(g, nick, kr.X + 5, kr.Y + 4, TextColor, true, true);
            // The caret shows for half a second and hides for half a second: at 1.3 s the value is
            // 2 and it shows, at 1.6 s it is 3 and it hides.
            if ((int)(clock.Elapsed.TotalSeconds * 2) % 2 == 0)
                g.FillRectangle(Brushes.White, kr.X + 6 + Scene.TextW(g, nick, true), kr.Y + 4, 1, 9);
            Btn(g, new Rectangle(122, 132, 80, 16), running ? "Отмена" : "Играть", Play);
            Btn(g, new Rectangle(208, 132, 106, 16), "Настройки", delegate { settingsOpen = !settingsOpen; });

            // between Report calls the bar follows the bytes as they come
            if (running && launcher.TotalBytes > 0) progress = Math.Min(1, (double)launcher.DoneBytes / launcher.TotalBytes);
            // The bar stays visible after a run for as long as progress is above 0.
            if (running || progress > 0) scene.ProgressBar(g, 12, 156, 296, progress);
            string line = Status;
            if (running && launcher.TotalBytes > 0)
                line += string.Format("   {0:0.0} / {1:0.0} МБ", launcher.DoneBytes / 1048576.0, launcher.TotalBytes / 1048576.0);
            Scene.Text(g, line, 10, 167, TextColor, false, true);
            // The burst effect plays for 2.5 seconds after a launch and is given its age in
            // seconds.
            if (burstAt >= 0 && scene.Time - burstAt < 2.5) scene.Burst(g, scene.Time - burstAt);
        }

        void Btn(Graphics g, Rectangle r, string label, Action click)
        {
            // Hover is judged from the last mouse position, already in buffer coordinates.
            scene.Button(g, r, label, r.Contains(mouse));
            zones.Add(new KeyValuePair<Rectangle, Action>(r, click));
        }

        void Toggle(Graphics g, Rectangle pr, int dy, string label, bool on, Action click)
        {
            Scene.Text(g, label, pr.X + 6, pr.Y + dy + 2, TextColor, false, true);
            Btn(g, new Rectangle(pr.Right - 40, pr.Y + dy, 36, 13), on ? "да" : "нет", click);
        }
    }
}
