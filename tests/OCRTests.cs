/*
 * Tests OCRClass on images it draws itself. TextImage paints words at known pixel positions into a
 * PNG, and TwoPagePdf has ghostscript write a two-page PDF. Each test passes one of these to
 * ConvertToImg, GetText, GetTextBlocks, or PrepareImage and then Getselectedtext. It checks the
 * text that is read or, for blocks and selections, where that text lies in the image's own pixels.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RPAUtils.Tests
{
    public class OCRTests
    {
        /// <summary>Black words on white, each at its given place, in a 1200x500 PNG.</summary>
        static string TextImage(params (string Text, int X, int Y)[] words)
        {
            string path = Path.Combine(Fixtures.NewFolder(), "page.png");
            using (var bitmap = new Bitmap(1200, 500))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font("DejaVu Sans", 40))
            {
                graphics.Clear(Color.White);
                foreach (var word in words)
                    graphics.DrawString(word.Text, font, Brushes.Black, word.X, word.Y);
                bitmap.Save(path);
            }
            return path;
        }

        /// <summary>A PDF with one line of text on each of two pages, made by ghostscript.</summary>
        static string TwoPagePdf()
        {
            string dir = Fixtures.NewFolder();
            File.WriteAllText(Path.Combine(dir, "page.ps"), "%!PS\n<< /PageSize [612 792] >> setpagedevice /Helvetica findfont 40 scalefont setfont\n" +
                "72 700 moveto (FIRST PAGE HERE) show showpage\n72 700 moveto (SECOND PAGE THERE) show showpage\n");
            // gs runs in dir so that the relative names page.ps and page.pdf resolve there, and
            // WaitForExit ensures page.pdf is written before its path is returned.
            Process.Start(new ProcessStartInfo("gs", "-q -dNOPAUSE -dBATCH -sDEVICE=pdfwrite -sOutputFile=page.pdf page.ps")
                { WorkingDirectory = dir, UseShellExecute = false }).WaitForExit();
            return Path.Combine(dir, "page.pdf");
        }

        [Fact]
        public void ConvertToImgStacksThePdfPagesInOnePng()
        {
            string png = new OCRClass().ConvertToImg(TwoPagePdf());

            using (var image = new Bitmap(png))
            {
                Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(png) + Path.DirectorySeparatorChar);
                // Each page is 612x792 points, so at 300 dpi it is 792*300/72 = 3300 pixels tall
                // and 2550 wide, and the two stacked pages make 6600 by 2550.
                Assert.Equal(2 * 792 * 300 / 72, image.Height);
                Assert.Equal(612 * 300 / 72, image.Width);
            }
        }

        [Fact]
        public void GetTextReadsTheWordsOfAnImage()
        {
            string text = new OCRClass().GetText(TextImage(("INVOICE TOTAL", 60, 60), ("PAID IN FULL", 60, 260)), lang: "eng", resolution: 2400);

            Assert.Contains("INVOICE TOTAL", text);
            Assert.Contains("PAID IN FULL", text);
            // A blank white page must give nothing but whitespace.
            Assert.Equal("", new OCRClass().GetText(TextImage(), lang: "eng", resolution: 2400).Trim());
        }

        [Fact]
        public void GetTextReadsThePagesOfAPdf()
        {
            string text = new OCRClass().GetText(TwoPagePdf(), lang: "eng", resolution: 2550);

            Assert.Contains("FIRST PAGE HERE", text);
            Assert.Contains("SECOND PAGE THERE", text);
        }
    
        [Fact]
        public void GetTextBlocksGivesEachBlockInOriginalPixels()
        {
            string json = new OCRClass().GetTextBlocks(TextImage(("INVOICE", 60, 60), ("TOTAL", 700, 60), ("PAID", 60, 260)), lang: "eng", resolution: 2400);

            var total = JArray.Parse(json).Single(b => ((string)b["Text"]).Contains("TOTAL"));
            // TOTAL was drawn at (700, 60) in the 1200x500 image, so these ranges show that
            // positions come back in the drawn image's pixels, not in pixels at resolution 2400.
            Assert.InRange((int)total["X"], 670, 710);
            Assert.InRange((int)total["Y"], 60, 85);
            Assert.InRange((int)total["Width"], 160, 220);
            Assert.Contains(JArray.Parse(json), b => ((string)b["Text"]).Contains("PAID") && (int)b["Y"] > 250);
        }

        [Fact]
        public void GetselectedtextReadsTheWordInsideTheSelection()
        {
            var ocr = new OCRClass();
            // PrepareImage is called on the same instance before the selections are read.
            ocr.PrepareImage(TextImage(("INVOICE", 60, 60), ("TOTAL", 700, 60), ("PAID", 60, 260)), lang: "eng", resolution: 2400);

            // The box spans x 680 to 940 and y 50 to 140, which takes in TOTAL at (700, 60) but
            // not INVOICE at x 60, and the second box likewise catches only PAID at (60, 260).
            Assert.Equal("TOTAL", ocr.Getselectedtext("{left: 680, top: 50, width: 260, height: 90}").Trim());
            Assert.Equal("PAID", ocr.Getselectedtext("{left: 40, top: 250, width: 200, height: 90}").Trim());
        }
    }
}
