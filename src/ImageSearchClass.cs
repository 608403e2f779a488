/*
 * Locates an image on screen and can click its centre; it also waits for an image to appear and
 * saves full or partial screenshots, all for COM callers. ScreenCapture copies the whole desktop
 * into a bitmap, and every other method starts from that bitmap. ImageSearch runs OpenCV template
 * matching against the capture at a series of scales. DoMouseClick then moves the real cursor and
 * clicks through user32 calls, and ImageWait repeats ImageSearch every half second.
 */
using System;
using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RPAUtils
{
    [ComVisible(true)]
    [ProgId("RPAUtils.ImageSearch")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("35FA4EE9-7582-456D-97C4-4E750DD319B7")]
    public class ImageSearchClass
    {
        /// <summary>
        /// mouse_event flags; each down flag is combined with its up flag to press and release in
        /// one call.
        /// </summary>
        private const int MOUSEEVENTF_LEFTDOWN = 0x02;
        private const int MOUSEEVENTF_LEFTUP = 0x04;
        private const int MOUSEEVENTF_RIGHTDOWN = 0x08;
        private const int MOUSEEVENTF_RIGHTUP = 0x10;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1303:不要将文本作为本地化参数传递", Justification = "<挂起>")]
        public string GetLocale()
        {
            // Three-letter Windows language code of the current keyboard input language, such as
            // "ENU" for US English.
            return System.Windows.Forms.InputLanguage.CurrentInputLanguage.Culture.ThreeLetterWindowsLanguageName;
        }
        public static string GetTempFilePathWithExtension(string extension)
        {
            var path = System.IO.Path.GetTempPath();
            // A GUID name keeps successive captures from overwriting each other in the temp
            // folder.
            var fileName = Guid.NewGuid().ToString() + extension;
            return System.IO.Path.Combine(path, fileName);
        }

        /// <summary>
        /// tolerance is compared with a normalized correlation score, where 1 is a perfect match.
        /// clicks 0 only searches. The result tells whether the image was found.
        /// </summary>
        public bool ImageSearch(string imagePath, double tolerance = 0.75, int clicks = 0, bool rightbutton=false)
        {
            double[] minValues, maxValues;
            System.Drawing.Point[] minLocations = null, maxLocations = null;
            // Uses passed tolerance and tries its best to find a match using different sizes
            using (var screen = ScreenCapture())
            using (var src = new Image<Bgr, byte>(screen))
            using (var template = new Image<Bgr, byte>(imagePath))
            {
                // Scales nearest 1.0 come first, alternating smaller and larger in steps of 0.1
                // out to 0.1 and 1.9. The first scale whose score beats tolerance wins, even if a
                // later scale would score higher.
                double[] scales = new double[] { 1.0, 0.9, 1.1, 0.8, 1.2, .7, 1.3, .6, 1.4, .5, 1.5, .4, 1.6, 0.3, 1.7, .2, 1.8, .1, 1.9 };
                bool found = false;
                double matchedSize = 1.0;
                foreach (double size in scales)
                {
                    // A scale that makes the template larger than the capture leaves nothing to
                    // match against, so it is skipped.
                    if ((int)(template.Width * size) > src.Width || (int)(template.Height * size) > src.Height)
                        continue;
                    using (var image = template.Resize(size, Emgu.CV.CvEnum.Inter.Linear))
                    using (var match = src.MatchTemplate(image, Emgu.CV.CvEnum.TemplateMatchingType.CcoeffNormed))
                    {
                        // For CcoeffNormed the best match is the maximum, and maxLocations[0] is
                        // that match's top-left corner in capture pixels.
                        match.MinMax(out minValues, out maxValues, out minLocations, out maxLocations);
                        if (maxValues[0] > tolerance)
                        {
                            found = true;
                            matchedSize = size;
                            break;
                        }
                    }
                }
                if (!found)
                {
                    return false;
                }
                // The centre is the top-left corner plus half the scaled template size. For
                // example, a 100x40 template at scale 1.1 covers 110x44, so a match at (500,300)
                // gives (555,322).
                int mid_x = maxLocations[0].X + ((int)(template.Size.Width * matchedSize) / 2);
                int mid_y = maxLocations[0].Y + ((int)(template.Size.Height * matchedSize) / 2);
                if (clicks > 0)
                {
                    // Capture pixel (0,0) is the virtual screen's top-left corner when
                    // ScreenCapture keeps that origin, so adding the offset gives screen
                    // coordinates. DoMouseClick casts the uint values back to int, which in the
                    // default unchecked context preserves negative offsets.
                    DoMouseClick((uint)(mid_x + System.Windows.Forms.SystemInformation.VirtualScreen.Left), (uint)(mid_y + System.Windows.Forms.SystemInformation.VirtualScreen.Top), clicks, rightbutton);
                }
            }
            return true;
        }
        public bool ImageWait(string imagePath, double tolerance = 0.75, int seconds = 30)
        {
            // With seconds 30, searches run at 0, 500 … 30500 ms of sleeping, 62 in all, before
            // false is returned. Time spent searching is not counted.
            int totalwaitms = seconds * 1000;
            int currwaitms = 0;
            while (true)
            {
                if (ImageSearch(imagePath, tolerance))
                {
                    return true;
                }
                if (currwaitms > totalwaitms)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(500);
                currwaitms += 500;
            }
        }
        public string CaptureScreen(int x, int y, int width, int height)
        {
            Bitmap src = ScreenCapture();
            Rectangle cloneRect = new Rectangle(x, y, width, height);
            // x and y are relative to the capture bitmap. A rectangle outside that bitmap makes
            // Clone throw.
            var bitmap = src.Clone(cloneRect, PixelFormat.Undefined);
            src.Dispose();
            var tempImage = GetTempFilePathWithExtension(".png");
            bitmap.Save(tempImage);
            bitmap.Dispose();
            // The caller owns the temporary PNG file and is responsible for deleting it.
            return tempImage;
        }
        public void SaveScreenshot(string FileName )
        {
            Bitmap src = ScreenCapture();
            src.Save(FileName);
            src.Dispose();
        }
        private Bitmap ScreenCapture()
        {
            // A Graphics for window handle zero supplies a device context for querying the
            // desktop's resolution.
            var screen = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            IntPtr hdc = screen.GetHdc();

            int PhysicalScreenHeight = GetDeviceCaps(hdc, (int)DeviceCap.Desktopvertres);

            int PhysicalScreenWidth = GetDeviceCaps(hdc, (int)DeviceCap.Desktophorzres);
            // The device context must be released before the Graphics can be used again.
            screen.ReleaseHdc(hdc);

            int screenHeight = System.Windows.Forms.SystemInformation.VirtualScreen.Height;
            int screenWidth = System.Windows.Forms.SystemInformation.VirtualScreen.Width;
            int screenX = System.Windows.Forms.SystemInformation.VirtualScreen.Left;
            int screenY = System.Windows.Forms.SystemInformation.VirtualScreen.Top;

            int currentwidth = screenWidth;
            int currentheight = screenHeight;

            // When the real desktop resolution exceeds what VirtualScreen reports, as can happen
            // in a process that is not DPI aware under display scaling, the real size is captured
            // from origin 0.
            if (PhysicalScreenHeight > currentheight)
            {
                currentheight = PhysicalScreenHeight;
                screenY = 0;
            }

            if (PhysicalScreenWidth > currentwidth)
            {
                currentwidth = PhysicalScreenWidth;
                screenX = 0;
            }

            var bmp = new System.Drawing.Bitmap(currentwidth, currentheight, PixelFormat.Format32bppArgb);
            using (var gfxScreenshot = System.Drawing.Graphics.FromImage(bmp))
            {
                gfxScreenshot.CopyFromScreen(screenX, screenY, 0, 0, bmp.Size);
            }
            // The caller owns the returned bitmap and must dispose it.
            return bmp;
        }

        void DoMouseClick(UInt32 X, UInt32 Y, int clicks = 1, bool rightclick=false)
        {
            // The cursor is moved once, and every click lands at that position. clicks 2 gives two
            // rapid clicks, which Windows may treat as a double click.
            SetCursorPos((int)X, (int)Y);
            for(int i=0; i<clicks; i++)
            {
                if (rightclick)
                {
                    mouse_event(MOUSEEVENTF_RIGHTDOWN | MOUSEEVENTF_RIGHTUP, 0, 0, 0, 0);
                } else
                {
                    mouse_event(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, 0, 0, 0, 0);
                }
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool SetCursorPos(int X, int Y);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint cButtons, uint dwExtraInfo);

        private enum DeviceCap
        {
            /// <summary>
            /// Vertical height of entire desktop in pixels
            /// </summary>
            Desktopvertres = 117,

            /// <summary>
            /// Horizontal width of entire desktop in pixels
            /// </summary>
            Desktophorzres = 118
        }

        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
    }
}
