/*
 * Builds the main window, runs an Updater on a background thread and turns its result into the
 * status text, buttons and process exit code. Progress calls from the worker arrive through
 * IUpdateUi and are queued onto the window thread with BeginInvoke; only the busy flag is set
 * directly. The running and busy flags, shared between both threads, decide whether Cancel and
 * closing the window are allowed. closeAfterRun makes a close requested mid-update happen once Run
 * returns. After a result, the window can start the game, restart the launcher, or offer retry and
 * installer links.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace RalteVio.Launcher
{
    /// <summary>
    /// Главное окно: проверка и установка обновления, затем «Играть».
    /// Updater работает в фоновом потоке; его вызовы IUpdateUi переносятся в поток окна.
    /// </summary>
    public sealed class LauncherForm : Form, IUpdateUi
    {
        private readonly LaunchArgs args;
        private readonly Label status = new Label();
        private readonly Label detail = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Label message = new Label();
        private readonly ThemeButton play = new ThemeButton();
        private readonly ThemeButton retry = new ThemeButton();
        private readonly ThemeButton cancel = new ThemeButton();
        private readonly LinkLabel whatsNew = new LinkLabel();
        private readonly LinkLabel installer = new LinkLabel();
        private Updater updater;
        private UpdateResult result;
        /// <summary>
        /// True from thread start until ShowResult; read by the Cancel handler and by
        /// OnFormClosing.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// Set by the worker through IUpdateUi.Busy while a critical step runs; cancelling and
        /// closing are refused meanwhile.
        /// </summary>
        private volatile bool busy;
        /// <summary>
        /// Set when the user closes the window during an update; ShowResult then closes the window
        /// instead of showing the result.
        /// </summary>
        private bool closeAfterRun;

        /// <summary>Те же коды, что у --headless (0, 2, 3, 4, 5).</summary>
        public int ExitCode { get; private set; }

        public LauncherForm(LaunchArgs launchArgs)
        {
            args = launchArgs;
            // Until a result arrives, the exit code is that of a canceled run, so closing before
            // any result reports a cancel.
            ExitCode = Program.ExitCodeOf(Outcome.Canceled);
            Text = "RalteVio";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 300);
            BackColor = Theme.Cocoa;
            ForeColor = Theme.Cream;
            Font = new Font("Segoe UI", 9.75f);

            Panel top = new Panel { BackColor = Theme.Cocoa2, Bounds = new Rectangle(0, 0, 560, 136) };
            status.SetBounds(24, 20, 512, 30);
            status.Font = new Font(Font.FontFamily, 14f, FontStyle.Bold);
            detail.SetBounds(24, 54, 512, 22);
            detail.ForeColor = Theme.Muted;
            bar.SetBounds(24, 88, 512, 18);
            top.Controls.AddRange(new Control[] { status, detail, bar });

            message.SetBounds(24, 148, 512, 72);
            message.ForeColor = Theme.Cream;

            Panel bottom = new Panel { BackColor = Theme.Deep, Bounds = new Rectangle(0, 232, 560, 68) };
            play.Text = "Играть";
            play.SetBounds(396, 14, 140, 40);
            play.Main = true;
            play.Click += delegate { Play(); };
            retry.Text = "Повторить";
            retry.SetBounds(250, 14, 136, 40);
            retry.Click += delegate { StartUpdate(); };
            cancel.Text = "Отмена";
            // Retry and Cancel share the same bounds; StartUpdate and ShowResult keep at most one
            // of them visible.
            cancel.SetBounds(250, 14, 136, 40);
            // A click during a critical step or after the run is ignored, and the button is
            // disabled so a second click cannot call Cancel again.
            cancel.Click += delegate { if (running && !busy) { cancel.Enabled = false; updater.Cancel(); } };
            whatsNew.Text = "Что нового";
            whatsNew.SetBounds(24, 14, 200, 20);
            // Uses the remote version if known, otherwise the local one; before any result exists,
            // it opens the page without a version.
            whatsNew.LinkClicked += delegate { ProcessUtil.OpenUrl(LauncherInfo.WhatsNewUrl(result != null ? result.RemoteVersion ?? result.LocalVersion : null)); };
            installer.Text = "Скачать установщик";
            installer.SetBounds(24, 38, 200, 20);
            // result is not null here, because ShowResult makes the link visible only for a
            // Blocked result with an InstallerUrl.
            installer.LinkClicked += delegate { ProcessUtil.OpenUrl(result.InstallerUrl.ToString()); };
            foreach (LinkLabel link in new[] { whatsNew, installer })
            {
                link.LinkColor = Theme.Cream;
                link.ActiveLinkColor = Theme.Apricot;
                link.VisitedLinkColor = Theme.Muted;
            }
            bottom.Controls.AddRange(new Control[] { play, retry, cancel, whatsNew, installer });
            bottom.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Theme.Line)) e.Graphics.DrawLine(pen, 0, 0, bottom.Width, 0);
            };
            Controls.AddRange(new Control[] { top, message, bottom });
            // The first update starts only once the window is on screen, so its handle exists and
            // Post can deliver results.
            Shown += delegate { StartUpdate(); };
        }

        /// <summary>Запускает Updater.Run в фоновом потоке; по окончании — <see cref="ShowResult"/>.</summary>
        private void StartUpdate()
        {
            // Clearing result also makes Play do nothing until a new result is shown.
            result = null;
            message.Text = string.Empty;
            play.Enabled = false;
            retry.Visible = false;
            installer.Visible = false;
            cancel.Visible = true;
            cancel.Enabled = true;
            try
            {
                updater = new Updater(args.ToOptions(Program.SelfPath), this);
            }
            catch (Exception ex)
            {
                // A bad --latest-url or --api-url ends here, before any thread is started.
                Log.Error("options", ex);
                ShowResult(new UpdateResult { Outcome = Outcome.Blocked, Message = ex.Message });
                return;
            }
            running = true;
            // The worker captures this instance rather than the field, so it runs the Updater it
            // was created for even if the field is replaced.
            Updater current = updater;
            Thread worker = new Thread(delegate()
            {
                UpdateResult r;
                try { r = current.Run(); }
                catch (Exception ex)
                {
                    Log.Error("update thread", ex);
                    // Exceptions that escape Run are mapped to a Blocked result, so the window
                    // still leaves the running state.
                    r = new UpdateResult { Outcome = Outcome.Blocked, Message = "Непредвиденная ошибка: " + ex.Message };
                }
                // ShowResult touches controls, so it is queued onto the window thread.
                Post(delegate { ShowResult(r); });
            });
            // A background thread does not keep the process alive after the window closes.
            worker.IsBackground = true;
            worker.Name = "update";
            worker.Start();
        }

        private void ShowResult(UpdateResult r)
        {
            running = false;
            busy = false;
            result = r;
            // Set before the early close, so a close after a cancel still reports the actual
            // outcome.
            ExitCode = Program.ExitCodeOf(r.Outcome);
            Log.Info("window result " + r.Outcome);
            cancel.Visible = false;
            if (closeAfterRun)
            {
                // running is already false at this point, so OnFormClosing lets this close
                // through.
                Close();
                return;
            }
            bool ok = r.Outcome == Outcome.UpToDate || r.Outcome == Outcome.Updated;
            status.Text = ok ? "Игра готова" : (r.CanPlay ? "Можно играть" : "Играть пока нельзя");
            detail.Text = string.Empty;
            // The bar is full when the game can start and empty otherwise.
            SetProgress(r.CanPlay ? 1 : 0);
            message.Text = r.Message ?? string.Empty;
            message.ForeColor = ok || r.Outcome == Outcome.Canceled ? Theme.Cream : Theme.Error;
            play.Enabled = r.CanPlay;
            retry.Visible = !ok;
            // Only a Blocked outcome with a known installer address shows the download link.
            installer.Visible = r.Outcome == Outcome.Blocked && r.InstallerUrl != null;

            if (r.Outcome == Outcome.RestartLauncher)
            {
                try
                {
                    // The restart is skipped when NoRestart is set or when the self-replace script
                    // restarts the launcher itself; either way, the window closes.
                    if (!args.NoRestart && !SelfReplace.ScriptWillRestart)
                        ProcessUtil.Restart(Program.SelfPath, SelfReplace.RestartArgs, args.GameDir);
                    Close();
                }
                catch (Exception ex)
                {
                    Log.Error("restart", ex);
                    ShowError("Не удалось перезапустить лаунчер: " + ex.Message);
                }
                return;
            }
            // ThenPlay starts the game automatically unless NoLaunch is set.
            if (r.CanPlay && args.ThenPlay && !args.NoLaunch) Play();
        }

        private void Play()
        {
            if (result == null || !result.CanPlay) return;
            // StartGame returns null on success and an error text otherwise.
            string failure = ProcessUtil.StartGame(args.GameDir, ProcessUtil.Quote(args.GameArgs), args.WaitPid);
            if (failure == null)
            {
                Close();
                return;
            }
            // Exit code 3 marks a failed game start and overrides the update outcome.
            ExitCode = 3;
            ShowError(failure);
        }

        private void ShowError(string text)
        {
            message.ForeColor = Theme.Error;
            message.Text = text;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (running)
            {
                // Closing cancels the update and waits for Run to return; while files are being
                // replaced it is refused.
                e.Cancel = true;
                // During a critical step the close is refused outright and nothing is remembered,
                // so the user has to close again afterwards.
                if (!busy)
                {
                    closeAfterRun = true;
                    cancel.Enabled = false;
                    status.Text = "Отменяем…";
                    updater.Cancel();
                }
            }
            // The base method still runs, so FormClosing handlers see the cancelled event.
            base.OnFormClosing(e);
        }

        private void Post(MethodInvoker action)
        {
            try
            {
                // Without a handle, or once the window is disposed, the update is dropped;
                // BeginInvoke can still throw if the window closes in between.
                if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
            }
            catch (InvalidOperationException) { }   // окно уже закрыто
        }

        private void SetProgress(double fraction)
        {
            // A negative fraction means unknown progress and switches the bar to an animated
            // marquee.
            if (fraction < 0)
            {
                bar.Style = ProgressBarStyle.Marquee;
                return;
            }
            bar.Style = ProgressBarStyle.Continuous;
            // Values above 1 are clamped; with the default Maximum of 100, 0.456 becomes 46.
            bar.Value = (int)Math.Round(Math.Min(1, fraction) * bar.Maximum);
        }

        void IUpdateUi.Status(string text) { Post(delegate { status.Text = text; }); }

        void IUpdateUi.Detail(string text) { Post(delegate { detail.Text = text; }); }

        void IUpdateUi.Progress(double fraction) { Post(delegate { SetProgress(fraction); }); }

        void IUpdateUi.Busy(bool critical)
        {
            // Set at once, not through the queue, so a click already waiting is refused too.
            busy = critical;
            // Cancel stays disabled if a close is already pending, since Cancel has already been
            // sent.
            Post(delegate { cancel.Enabled = !critical && !closeAfterRun; });
        }

        /// <summary>Мегабайты, скорость и остаток Updater уже пишет в Detail.</summary>
        void IUpdateUi.Transfer(long done, long total, double bytesPerSecond, double secondsLeft) { }

        /// <summary>Плоская кнопка в цветах Theme, в том числе выключенная.</summary>
        private sealed class ThemeButton : Button
        {
            private bool hover;
            public bool Main;

            public ThemeButton()
            {
                FlatStyle = FlatStyle.Flat;
                Cursor = Cursors.Hand;
            }

            protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }

            protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

            protected override void OnPaint(PaintEventArgs e)
            {
                // Disabled buttons get their own colors; the Main button is peach and turns
                // apricot on hover, while the others are cocoa and turn to the line color on
                // hover.
                Color fill = !Enabled ? Theme.DisabledFill : Main ? (hover ? Theme.Apricot : Theme.Peach) : (hover ? Theme.Line : Theme.Cocoa2);
                Color text = !Enabled ? Theme.DisabledText : Main ? Theme.Ink : Theme.Cream;
                e.Graphics.Clear(fill);
                // Width - 1 and Height - 1 keep the right and bottom border lines inside the
                // control.
                using (Pen pen = new Pen(Theme.Line)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
