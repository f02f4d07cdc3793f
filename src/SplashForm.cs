/*
 * Shows the install progress window and runs the install on a background thread, while the UI
 * thread owns all drawing state. The job calls OnPhase, OnProgress and OnCommit from its own
 * thread. Each posts its change through BeginInvoke and repaints, while CancelRequested reads a
 * volatile flag directly. Closing is held back until RunJob posts Finish, which sets ExitCode and
 * then closes for real. PaintContent draws the whole window, including the Cancel button, so
 * OnPaint and SavePreview produce the same picture.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Threading;
using System.Windows.Forms;

namespace DraneMex
{
    /// <summary>
    /// The installer's window: DraneMex's name, the current step, a progress bar and a Cancel
    /// button.  It runs the InstallJob on a worker thread once shown and reports to itself.
    ///
    /// Everything is painted by PaintContent, so SavePreview draws the same picture without
    /// showing the window (Mono's DrawToBitmap leaves out child controls).
    /// </summary>
    internal sealed class SplashForm : Form, IInstallReporter
    {
        /// <summary>
        /// The bar and the button are painted rectangles in client coordinates, not child controls,
        /// so OnMouseClick hit-tests CancelBounds itself.
        /// </summary>
        static readonly Rectangle BarBounds = new Rectangle(24, 92, 392, 12);
        static readonly Rectangle CancelBounds = new Rectangle(316, 124, 100, 28);
        static readonly Color Accent = Color.FromArgb(0, 120, 215);

        readonly SetupOptions options;
        readonly Font titleFont;
        InstallPhase phase = InstallPhase.Preparing;
        bool update;
        double progress;
        /// <summary>
        /// Each of these flags is written on one thread and read on the other, hence volatile;
        /// phase, update and progress change only on the UI thread.
        /// </summary>
        volatile bool cancelRequested;
        volatile bool committed;
        bool finished;

        /// <summary>0 after a successful install, 1 when it failed or was cancelled.</summary>
        public int ExitCode { get; private set; }

        public SplashForm(SetupOptions options)
        {
            this.options = options;
            update = options.Updated;
            // Stays 1 unless Finish receives 0 from a job that returned normally.
            ExitCode = 1;
            Text = "Instalando DraneMex";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(440, 170);
            BackColor = Color.White;
            DoubleBuffered = true;
            titleFont = new Font(Font.FontFamily, 16f, FontStyle.Bold);
        }

        public bool CancelRequested
        {
            get { return cancelRequested; }
        }

        public void OnPhase(InstallPhase newPhase, bool isUpdate)
        {
            OnUiThread(() =>
            {
                phase = newPhase;
                // Once the options mark an update, the status stays on the updating text even if
                // the job reports false.
                update = isUpdate || options.Updated;
            });
        }

        public void OnProgress(double fraction)
        {
            OnUiThread(() => progress = fraction);
        }

        public void OnCommit()
        {
            // Set here on the worker, so a click that arrives before the posted repaint is already
            // refused; the empty action only triggers Invalidate to gray the button.
            committed = true;
            OnUiThread(() => { });
        }

        /// <summary>Writes a PNG of the window in <paramref name="state"/> ("install" or "update"), scaled by dpi/96.</summary>
        public void SavePreview(string file, string state, double fraction, int dpi)
        {
            // Sets the state fields without BeginInvoke, since the window is not shown. At dpi 144
            // the scale is 1.5, and the 440x170 client area becomes a 660x255 bitmap.
            phase = InstallPhase.Installing;
            update = state == "update";
            progress = fraction;
            float scale = dpi / 96f;
            using (var bitmap = new Bitmap((int)Math.Round(ClientSize.Width * scale), (int)Math.Round(ClientSize.Height * scale)))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.ScaleTransform(scale, scale);
                PaintContent(g);
                bitmap.Save(file, ImageFormat.Png);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The thread starts only after the window is shown, so the job's BeginInvoke calls
            // have a window handle to post to; as a background thread it does not keep the process
            // alive.
            new Thread(RunJob) { IsBackground = true, Name = "InstallJob" }.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            PaintContent(e.Graphics);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (CancelBounds.Contains(e.Location))
            {
                RequestCancel();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing asks the job to stop; the window goes away once the job has ended.
            if (!finished)
            {
                RequestCancel();
                // Refusing the close keeps the window up. Finish sets finished before calling
                // Close, so that second close goes through.
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                titleFont.Dispose();
            }
            base.Dispose(disposing);
        }

        void RequestCancel()
        {
            // Ignored after the commit point or when a cancel is already pending, so the log gets
            // one line.
            if (!committed && !cancelRequested)
            {
                Log.Write("Cancelamento pedido.");
                cancelRequested = true;
                Invalidate();
            }
        }

        void RunJob()
        {
            int code = 1;
            string error = null;
            try
            {
                // An OperationCanceledException leaves code 1 and shows no message; any other
                // exception is logged and turned into the text that Finish shows.
                new InstallJob(options, this).Run();
                code = 0;
            }
            catch (OperationCanceledException)
            {
                Log.Write("Instalação cancelada pelo usuário.");
            }
            catch (Exception ex)
            {
                Log.Write("Falha na instalação: {0}", ex);
                error = InstallJob.DescribeError(ex);
            }
            // Posted back to the UI thread because the message box and Close must run there.
            BeginInvoke((Action)(() => Finish(code, error)));
        }

        void Finish(int code, string error)
        {
            if (error != null)
            {
                MessageBox.Show(this, error, "DraneMex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            ExitCode = code;
            finished = true;
            Close();
        }

        void OnUiThread(Action change)
        {
            BeginInvoke((Action)(() =>
            {
                change();
                Invalidate();
            }));
        }

        string StatusText()
        {
            // A pending cancel overrides the phase text, and Preparing falls to the default
            // branch.
            if (cancelRequested)
            {
                return "Cancelando...";
            }
            switch (phase)
            {
                case InstallPhase.Installing:
                    return update ? "Atualizando o DraneMex..." : "Instalando o DraneMex...";
                case InstallPhase.CreatingShortcuts:
                    return "Criando atalhos...";
                case InstallPhase.Launching:
                    return "Abrindo o DraneMex...";
                case InstallPhase.Done:
                    return "Concluído.";
                default:
                    return "Preparando...";
            }
        }

        void PaintContent(Graphics g)
        {
            g.Clear(BackColor);
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.DrawString("DraneMex", titleFont, Brushes.Black, 20, 20);
            g.DrawString(StatusText(), Font, Brushes.DimGray, 24, 66);

            g.FillRectangle(Brushes.Gainsboro, BarBounds);
            using (var fill = new SolidBrush(Accent))
            {
                // Progress is clamped to 0..1: a fraction of 0.5 fills 196 of the 392 pixels, and
                // 1.3 fills all 392.
                int width = (int)Math.Round(BarBounds.Width * Math.Max(0, Math.Min(1, progress)));
                g.FillRectangle(fill, BarBounds.X, BarBounds.Y, width, BarBounds.Height);
            }

            // The button looks inactive in the same cases that RequestCancel ignores: after the
            // commit, or while a cancel is pending.
            bool canCancel = !committed && !cancelRequested;
            ControlPaint.DrawButton(g, CancelBounds, canCancel ? ButtonState.Normal : ButtonState.Inactive);
            using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.DrawString("Cancelar", Font, canCancel ? Brushes.Black : Brushes.Gray, CancelBounds, center);
            }
        }
    }
}
