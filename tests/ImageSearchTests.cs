/*
 * Tests ImageSearchClass against pictures it must find on the real screen. Picture draws a seeded
 * grid of coloured blocks and saves the same image as a template file. Show puts a picture in a
 * borderless, topmost window at (300, 200) on its own UI thread. MouseDown events on that window
 * go into a concurrent queue, which the test thread reads to see where and with which button the
 * search clicked. Each test closes its window through Close, which marshals the call to the
 * window's own thread.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RPAUtils.Tests
{
    /// <summary>Runs under an X server (xvfb-run); the windows are borderless, with no window manager.</summary>
    [Collection("Screen")]
    public class ImageSearchTests
    {
        /// <summary>A picture of coloured blocks drawn from seed, saved as a PNG template too.</summary>
        static Bitmap Picture(int seed, out string template)
        {
            // A fixed seed gives the same colours on every run. The loops fill a 6×4 grid of
            // 20-pixel blocks (120/20 by 80/20), 24 blocks in all.
            var random = new Random(seed);
            var bitmap = new Bitmap(120, 80);
            using (var graphics = Graphics.FromImage(bitmap))
                for (int x = 0; x < 120; x += 20)
                    for (int y = 0; y < 80; y += 20)
                        using (var brush = new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256))))
                            graphics.FillRectangle(brush, x, y, 20, 20);
            template = Path.Combine(Fixtures.NewFolder(), "template.png");
            bitmap.Save(template);
            return bitmap;
        }

        /// <summary>Shows picture at (300, 200) after delay on a UI thread of its own; clicks on it are queued.</summary>
        static Form Show(Bitmap picture, ConcurrentQueue<MouseEventArgs> clicks, int delay = 0)
        {
            // Manual start position is needed for Location to be used. With no border and no
            // window manager, the picture's top-left pixel sits exactly at screen point (300,
            // 200).
            var form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                Location = new Point(300, 200), ClientSize = picture.Size, BackgroundImage = picture, TopMost = true };
            form.MouseDown += (sender, e) => clicks.Enqueue(e);
            var shown = new ManualResetEventSlim();
            form.Shown += (sender, e) => shown.Set();
            // Application.Run gives the form a message loop on this thread, so it paints and takes
            // clicks while the test thread blocks in the search calls.
            var thread = new Thread(() => { Thread.Sleep(delay); Application.Run(form); });
            thread.Start();
            // Only without a delay does Show wait, up to 5 s for Shown plus 500 ms for painting.
            // With a delay it returns at once, so ImageWait starts before the picture appears.
            if (delay == 0)
            {
                shown.Wait(5000);
                Thread.Sleep(500);
            }
            return form;
        }

        static void Close(Form form) => form.Invoke(new Action(form.Close));

        [Fact]
        public void ImageSearchFindsTheShownPictureAndClicksItsCentre()
        {
            var clicks = new ConcurrentQueue<MouseEventArgs>();
            var form = Show(Picture(1, out string shown), clicks);
            // Seed 2 is never shown; only its template file is used, as a picture that must not be
            // found.
            Picture(2, out string absent);
            var search = new ImageSearchClass();
            try
            {
                Assert.True(search.ImageSearch(shown, 0.75, 1));
                // The click reaches the form asynchronously. SpinUntil gives up after 3 s without
                // failing, and the exact count at the end catches a missing click.
                SpinWait.SpinUntil(() => clicks.Count > 0, 3000);
                Assert.True(search.ImageSearch(shown, 0.75, 1, rightbutton: true));
                SpinWait.SpinUntil(() => clicks.Count > 1, 3000);
                // A failed search must not click, because exactly two clicks are expected
                // afterwards.
                Assert.False(search.ImageSearch(absent));
            }
            finally { Close(form); }

            Assert.Equal(2, clicks.Count);
            clicks.TryDequeue(out var left);
            clicks.TryDequeue(out var right);
            Assert.Equal(MouseButtons.Left, left.Button);
            Assert.Equal(MouseButtons.Right, right.Button);
            // MouseEventArgs.Location is in client coordinates, so (60, 40) is the centre of the
            // 120×80 picture.
            Assert.Equal(new Point(60, 40), left.Location);
        }

        [Fact]
        public void ImageWaitWaitsForThePictureAndGivesUpAfterItsSeconds()
        {
            // The picture appears about 1.5 s after ImageWait starts, well within its 10-second
            // limit.
            var form = Show(Picture(3, out string late), new ConcurrentQueue<MouseEventArgs>(), delay: 1500);
            Picture(4, out string never);
            var search = new ImageSearchClass();
            try
            {
                Assert.True(search.ImageWait(late, 0.75, 10));
                var started = DateTime.Now;
                Assert.False(search.ImageWait(never, 0.75, 1));
                // At least 1 s must pass, showing that ImageWait kept looking for its full time
                // before returning false.
                Assert.True((DateTime.Now - started).TotalSeconds >= 1);
            }
            finally { Close(form); }
        }

        [Fact]
        public void CaptureScreenAndSaveScreenshotWriteTheScreen()
        {
            var form = Show(Picture(5, out string template), new ConcurrentQueue<MouseEventArgs>());
            var search = new ImageSearchClass();
            string region, whole = Path.Combine(Fixtures.NewFolder(), "screen.png");
            try
            {
                // The region matches the window exactly, and the result is read back as a file
                // path.
                region = search.CaptureScreen(300, 200, 120, 80);
                search.SaveScreenshot(whole);
            }
            finally { Close(form); }

            using (var picture = new Bitmap(template))
            using (var captured = new Bitmap(region))
            {
                Assert.Equal(picture.Size, captured.Size);
                // (10, 10) lies in the top-left block and (110, 70) in the bottom-right one, so
                // the capture is neither shifted nor scaled.
                Assert.Equal(picture.GetPixel(10, 10).ToArgb(), captured.GetPixel(10, 10).ToArgb());
                Assert.Equal(picture.GetPixel(110, 70).ToArgb(), captured.GetPixel(110, 70).ToArgb());
            }
            using (var screen = new Bitmap(whole))
                Assert.Equal(Screen.PrimaryScreen.Bounds.Size, screen.Size);
        }

        [Fact]
        public void GetLocaleNamesTheInputLanguage()
        {
            // GetLocale must give the three-letter Windows language name of the current input
            // language.
            Assert.Equal(InputLanguage.CurrentInputLanguage.Culture.ThreeLetterWindowsLanguageName, new ImageSearchClass().GetLocale());
        }
    }
}
