// Stand-in for the two Bitmap bridges that Magick.NET 14 moved to Magick.NET.SystemDrawing (not served):
// a MagickImage from a Bitmap and ToBitmap(), both through PNG bytes.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ImageMagick
{
    public static class BitmapBridge
    {
        public static MagickImage ToMagickImage(this Bitmap bitmap)
        {
            var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            stream.Position = 0;
            return new MagickImage(stream, MagickFormat.Png);
        }

        public static Bitmap ToBitmap(this IMagickImage<byte> image)
        {
            using (var copy = image.Clone())
            {
                copy.Depth = 8;
                return new Bitmap(new MemoryStream(copy.ToByteArray(MagickFormat.Png32)));
            }
        }
    }
}
