/*
 * Drives the setup's window: a windowed install, a SplashForm closed as soon as it is shown, and
 * PNG previews rendered at a given DPI and compared pixel by pixel.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DraneMex.Tests
{
    public class WindowTests : SetupTest
    {
        [Fact]
        public void WindowedInstallEndsWithExitCodeZeroAndTheFilesInPlace()
        {
            // Without --silent the install goes through the window, and it must still end with 0
            // and the exe in place.
            Assert.Equal(0, Setup("--dir", Dir, "--no-launch", "--no-shortcuts", "--no-registry"));
            Assert.True(File.Exists(Path.Combine(Dir, "SolmeTix.exe")));
        }

        [Fact]
        public void ClosingTheWindowBeforeTheCommitCancelsAndLeavesNothing()
        {
            string error;
            using (var form = new SplashForm(SetupOptions.Parse(new[] { "--dir", Dir, "--no-launch" }, out error)))
            {
                form.Shown += (sender, e) => form.Close();
                Application.Run(form);
                Assert.Equal(1, form.ExitCode);
            }
            // Only tmp may remain under Root, so the install folder D must never have been
            // created.
            Assert.Equal(new[] { Temp }, Directory.GetDirectories(Root));
        }

        [Fact]
        public void PreviewOfEachStateIsScaledByTheDpiAndDrawsTheBar()
        {
            Size size;
            using (var form = new SplashForm(new SetupOptions()))
                size = new Size(form.ClientSize.Width * 3 / 2, form.ClientSize.Height * 3 / 2);
            var full = new Bitmap[2];
            string[] states = { "install", "update" };
            for (int i = 0; i < states.Length; i++)
            {
                string emptyPng = Path.Combine(Root, states[i] + "-0.png"), fullPng = Path.Combine(Root, states[i] + "-1.png");
                Assert.Equal(0, Setup("--preview", emptyPng, "--preview-state", states[i], "--preview-progress", "0", "--preview-dpi", "144"));
                Assert.Equal(0, Setup("--preview", fullPng, "--preview-state", states[i], "--preview-progress", "1", "--preview-dpi", "144"));
                full[i] = new Bitmap(fullPng);
                using (var empty = new Bitmap(emptyPng))
                {
                    Assert.Equal(size, empty.Size);
                    Assert.Equal(size, full[i].Size);
                    // More than 3000 changed pixels between progress 0 and progress 1 shows that
                    // the bar was drawn.
                    Assert.True(Differing(empty, full[i]) > 3000, states[i]);
                }
            }
            // The install and update states must also differ when the bar is full.
            Assert.True(Differing(full[0], full[1]) > 0);
            full[0].Dispose();
            full[1].Dispose();

            string error;
            SetupOptions options = SetupOptions.Parse(new[] { "--preview", "p.png", "--preview-progress", "x", "--preview-dpi", "y" }, out error);
            Assert.Null(error);
            // Unparsable progress and DPI values fall back to 0.32 and 96 without an error.
            Assert.Equal(0.32, options.PreviewProgress);
            Assert.Equal(96, options.PreviewDpi);
        }

        /// <summary>
        /// Counts differing pixels over a's size; the sizes were asserted equal before each call.
        /// </summary>
        static int Differing(Bitmap a, Bitmap b)
        {
            int count = 0;
            for (int y = 0; y < a.Height; y++)
                for (int x = 0; x < a.Width; x++)
                    if (a.GetPixel(x, y) != b.GetPixel(x, y)) count++;
            return count;
        }
    }
}
