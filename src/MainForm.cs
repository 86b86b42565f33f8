/*
 * Runs one update pass and shows its status and progress, then lets the user start the game.
 * OnShown creates the Patcher and runs it on a background thread, while news loads on a second
 * thread. Both threads reach the controls only through Ui, which queues the work onto the UI
 * thread. Done turns the PatchResult into the process exit code and enables Play unless the pass
 * failed. Snap can save the window as a PNG, either from a timer or once the pass ends, and the
 * window can then close itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GallaLia.Launcher
{
    /// <summary>
    /// Hauptfenster: ein Update-Lauf mit Status und Fortschritt, News, Links und Spielstart.
    /// All controls sit on the form itself, so a snapshot can draw each of them.
    /// </summary>
    public sealed class MainForm : Form
    {
        private readonly LauncherConfig cfg;
        private readonly string clientDir;
        private Patcher patcher;
        private readonly Label status = new Label { Left = 12, Top = 8, Width = 456, Height = 36, Text = "Starte ..." };
        /// <summary>
        /// Maximum 1000 lets a fraction from 0 to 1 map to three decimal places of progress.
        /// </summary>
        private readonly ProgressBar bar = new ProgressBar { Left = 12, Top = 48, Width = 456, Maximum = 1000 };
        private readonly Label detail = new Label { Left = 12, Top = 74, Width = 456 };
        private readonly Button play = new Button { Left = 368, Top = 300, Width = 100, Height = 28, Text = "Spielen", Enabled = false };
        /// <summary>
        /// Next free y position for news labels. It is changed only inside Ui delegates, so only
        /// the UI thread touches it.
        /// </summary>
        private int newsTop = 104;

        public MainForm(LauncherConfig cfg, string clientDir)
        {
            this.cfg = cfg;
            this.clientDir = clientDir;
            Text = InstallInfo.Name + " " + Program.Version;
            ClientSize = new Size(480, 340);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Controls.AddRange(new Control[] { status, bar, detail, play });
            AddLink("Webseite", cfg.WebsiteUrl, 12);
            AddLink("Registrieren", cfg.RegisterUrl, 110);
            play.Click += delegate { Play(); };
            // A window placed at -10000,-10000 and kept off the taskbar still runs fully and can
            // be snapshotted.
            if (Program.Offscreen)
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-10000, -10000);
                ShowInTaskbar = false;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Created here rather than in the constructor, so the pass starts only once the window
            // is visible. Play stays disabled until Done, so patcher is set whenever Play runs.
            patcher = new Patcher(cfg, clientDir);
            patcher.Status = delegate(string s) { Ui(delegate { status.Text = s; }); };
            patcher.Progress = delegate(double f, string d)
            {
                // Clamps before scaling: f = 0.4567 gives 456, f = 1.2 gives 1000 and a negative f
                // gives 0, so bar.Value never leaves its range.
                Ui(delegate { bar.Value = (int)(Math.Max(0, Math.Min(1, f)) * 1000); detail.Text = d; });
            };
            // Background threads do not keep the process alive after the form closes.
            new Thread(delegate()
            {
                PatchResult r = patcher.Run();
                Ui(delegate { Done(r); });
            }) { IsBackground = true }.Start();
            new Thread(LoadNews) { IsBackground = true }.Start();
            if (Program.SnapPath != null)
            {
                // A Forms timer ticks on the UI thread. Max(1, ...) keeps Interval positive,
                // because an Interval below 1 throws.
                var t = new System.Windows.Forms.Timer { Interval = Math.Max(1, Program.SnapAfter) };
                t.Tick += delegate
                {
                    // Stopped first so the snapshot is taken only once.
                    t.Stop();
                    Snap(Program.SnapPath);
                    if (Program.SnapExit) Close();
                };
                t.Start();
            }
        }

        /// <summary>Hands a to the UI thread; once the window is gone there is nothing left to show.</summary>
        private void Ui(MethodInvoker a)
        {
            try { BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        private void Done(PatchResult r)
        {
            // The exit code is the enum's numeric value, which the tests compare against
            // (int)PatchResult.
            Environment.ExitCode = (int)r;
            // Der neue Launcher wartet auf das Ende dieses Prozesses.
            if (r == PatchResult.SelfUpdateStarted) { Close(); return; }
            if (r == PatchResult.Failed)
                status.Text = "Fehler: " + patcher.Error;
            else
            {
                // Any other result counts as success. Only then is Play enabled, so a failed pass
                // leaves it disabled.
                status.Text = r == PatchResult.Patched ? "Update abgeschlossen." : "Das Spiel ist aktuell.";
                play.Enabled = true;
            }
            // The snapshot comes before AutoPlay, so it shows the final state even if Play closes
            // the window.
            if (Program.DoneSnap != null) Snap(Program.DoneSnap);
            if (Program.AutoPlay && play.Enabled) Play();
            // Play with CloseOnPlay may already have closed and disposed the form, so Close is
            // skipped then.
            if (Program.DoneSnap != null && !IsDisposed) Close();
        }

        private void Play()
        {
            try
            {
                string token = patcher.FetchLaunchToken();
                // An empty token adds nothing. With ExeArgs "-lang de" and token "abc" the result
                // is "-lang de abc".
                string args = cfg.ExeArgs + (token == "" ? "" : " " + token);
                // Exe from the current manifest is resolved against clientDir. Without the shell,
                // the file is started directly with clientDir as its working folder.
                Process.Start(new ProcessStartInfo(Path.GetFullPath(Path.Combine(clientDir, patcher.Current.Exe)), args)
                { UseShellExecute = false, WorkingDirectory = clientDir });
                if (cfg.CloseOnPlay) Close();
            }
            catch (Exception ex)
            {
                // A failure in either the token fetch or the process start ends up here.
                status.Text = "Spielstart fehlgeschlagen: " + ex.Message;
            }
        }

        private void LoadNews()
        {
            List<NewsItem> news;
            // Fetched on the background thread. The labels are built afterwards inside Ui, on the
            // UI thread.
            try { news = Patcher.LoadNews(cfg.NewsUrl); }
            catch (Exception) { return; }   // keine News ist kein Fehler
            Ui(delegate
            {
                foreach (NewsItem n in news)
                {
                    // Only items with a URL become clickable.
                    Label l = string.IsNullOrEmpty(n.Url) ? new Label() : new LinkLabel();
                    l.SetBounds(12, newsTop, 456, 32);
                    l.Text = n.Date + "  " + n.Title + "\n" + n.Text;
                    // Copied into a local so each handler opens its own item's URL.
                    string url = n.Url;
                    if (l is LinkLabel) ((LinkLabel)l).LinkClicked += delegate { Process.Start(url); };
                    Controls.Add(l);
                    // 34 is the label height of 32 plus a 2-pixel gap.
                    newsTop += 34;
                }
            });
        }

        private void AddLink(string text, string url, int left)
        {
            // No label at all for a missing URL, so the other link keeps its fixed place.
            if (string.IsNullOrEmpty(url)) return;
            // Top 306 puts the links on the same row as the Play button, which starts at 300.
            var l = new LinkLabel { Left = left, Top = 306, Width = 90, Text = text };
            l.LinkClicked += delegate { Process.Start(url); };
            Controls.Add(l);
        }

        /// <summary>
        /// Mono draws no children in a form's DrawToBitmap, so each control is drawn onto the
        /// picture at its own place.
        /// </summary>
        private void Snap(string path)
        {
            using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                // A new bitmap starts transparent, so it is filled with the form's colour first.
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(BackColor);
                // Index 0 is the front of the z-order, so drawing from the last index back to 0
                // paints the frontmost control last.
                for (int i = Controls.Count - 1; i >= 0; i--)
                    Controls[i].DrawToBitmap(bmp, Controls[i].Bounds);
                bmp.Save(path, ImageFormat.Png);
            }
        }
    }
}
