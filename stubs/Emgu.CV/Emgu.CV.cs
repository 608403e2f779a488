// Stand-in for Emgu.CV (not served here): only the members RPAUtils calls, each handing on to OpenCvSharp4.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Cv = OpenCvSharp;

namespace Emgu.CV.CvEnum
{
    public enum ElementShape { Rectangle = 0 }
    public enum MorphOp { Dilate = 1 }
    public enum BorderType { Constant = 0, Reflect = 2 }
    public enum RetrType { External = 0 }
    public enum ChainApproxMethod { ChainApproxTc89Kcos = 4 }
    public enum Inter { Linear = 1, Cubic = 2 }
    public enum AdaptiveThresholdType { GaussianC = 1 }
    public enum ThresholdType { Binary = 0 }
    public enum TemplateMatchingType { CcoeffNormed = 5 }
}

namespace Emgu.CV.Structure
{
    public struct MCvScalar
    {
        public double V0, V1, V2, V3;
        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0) { V0 = v0; V1 = v1; V2 = v2; V3 = v3; }
        internal Cv.Scalar Cv => new Cv.Scalar(V0, V1, V2, V3);
    }

    public struct Gray : IColor
    {
        public Gray(double intensity) { Intensity = intensity; }
        public double Intensity { get; set; }
        public MCvScalar MCvScalar { get => new MCvScalar(Intensity); set => Intensity = value.V0; }
    }

    public struct Bgr : IColor
    {
        public double Blue, Green, Red;
        public MCvScalar MCvScalar { get => new MCvScalar(Blue, Green, Red); set { Blue = value.V0; Green = value.V1; Red = value.V2; } }
    }

    public struct LineSegment2D
    {
        public LineSegment2D(Point p1, Point p2) { P1 = p1; P2 = p2; }
        public Point P1 { get; set; }
        public Point P2 { get; set; }
    }
}

namespace Emgu.CV.Util
{
    public class VectorOfPoint
    {
        internal Cv.Point[] Points = new Cv.Point[0];
    }

    public class VectorOfVectorOfPoint
    {
        internal Cv.Point[][] Items = new Cv.Point[0][];
        public int Size => Items.Length;
        public VectorOfPoint this[int index] => new VectorOfPoint { Points = Items[index] };
    }
}

namespace Emgu.CV
{
    public interface IColor { MCvScalar MCvScalar { get; set; } }

    /// <summary>What Emgu's input and output arrays share here: the OpenCvSharp matrix behind them.</summary>
    public abstract class CvArray : IDisposable
    {
        internal Cv.Mat CvMat;
        public void Dispose() => CvMat.Dispose();

        internal static Bitmap ToBitmap(Cv.Mat mat)
        {
            Cv.Cv2.ImEncode(".png", mat, out byte[] png);
            return new Bitmap(new MemoryStream(png));
        }
    }

    public class Mat : CvArray
    {
        public Mat() { CvMat = new Cv.Mat(); }
        internal Mat(Cv.Mat mat) { CvMat = mat; }
        public Bitmap Bitmap => ToBitmap(CvMat);
    }

    public class Image<TColor, TDepth> : CvArray where TColor : struct, IColor
    {
        static readonly bool IsGray = typeof(TColor) == typeof(Gray);
        static readonly Cv.MatType Depth = typeof(TDepth) == typeof(float) ? Cv.MatType.CV_32F : Cv.MatType.CV_8U;

        internal Image(Cv.Mat mat) { CvMat = mat; }
        public Image(string fileName) : this(File.ReadAllBytes(fileName)) { }
        public Image(Bitmap bitmap) : this(PngBytes(bitmap)) { }
        Image(byte[] data)
        {
            CvMat = Cv.Cv2.ImDecode(data, IsGray ? Cv.ImreadModes.Grayscale : Cv.ImreadModes.Color);
            if (Depth != Cv.MatType.CV_8U) CvMat.ConvertTo(CvMat, Depth);
        }

        static byte[] PngBytes(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        Image<TColor, TDepth> Apply(Action<Cv.Mat, Cv.Mat> operation)
        {
            var result = new Cv.Mat();
            operation(CvMat, result);
            return new Image<TColor, TDepth>(result);
        }

        public int Width => CvMat.Width;
        public int Height => CvMat.Height;
        public Size Size => new Size(Width, Height);
        public Mat Mat => new Mat(CvMat);
        public Bitmap ToBitmap() => ToBitmap(CvMat);

        /// <summary>
        /// Only a getter here, which reads the pixel as the mean of a 1×1 region; Emgu's indexer
        /// also has a setter that writes a pixel.
        /// </summary>
        public TColor this[int row, int col]
        {
            get
            {
                var color = new TColor();
                var value = Cv.Cv2.Mean(new Cv.Mat(CvMat, new Cv.Rect(col, row, 1, 1)));
                color.MCvScalar = new MCvScalar(value.Val0, value.Val1, value.Val2, value.Val3);
                return color;
            }
        }

        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>() where TOtherColor : struct, IColor
        {
            var result = CvMat.Clone();
            bool toGray = typeof(TOtherColor) == typeof(Gray);
            if (toGray != IsGray)
                Cv.Cv2.CvtColor(result, result, toGray ? Cv.ColorConversionCodes.BGR2GRAY : Cv.ColorConversionCodes.GRAY2BGR);
            result.ConvertTo(result, typeof(TOtherDepth) == typeof(float) ? Cv.MatType.CV_32F : Cv.MatType.CV_8U);
            return new Image<TOtherColor, TOtherDepth>(result);
        }

        public Image<TColor, float> Sobel(int xorder, int yorder, int apertureSize)
        {
            var result = new Cv.Mat();
            Cv.Cv2.Sobel(CvMat, result, Cv.MatType.CV_32F, xorder, yorder, apertureSize);
            return new Image<TColor, float>(result);
        }

        public Image<TColor, TDepth> AbsDiff(TColor color) =>
            Apply((src, dst) => Cv.Cv2.Absdiff(src, color.MCvScalar.Cv, dst));

        public Image<TColor, TDepth> ThresholdBinary(TColor threshold, TColor maxValue) =>
            Apply((src, dst) => Cv.Cv2.Threshold(src, dst, threshold.MCvScalar.V0, maxValue.MCvScalar.V0, Cv.ThresholdTypes.Binary));

        public Image<TColor, TDepth> ThresholdAdaptive(TColor maxValue, AdaptiveThresholdType adaptiveType, ThresholdType thresholdType, int blockSize, TColor param1) =>
            Apply((src, dst) => Cv.Cv2.AdaptiveThreshold(src, dst, maxValue.MCvScalar.V0, (Cv.AdaptiveThresholdTypes)adaptiveType, (Cv.ThresholdTypes)thresholdType, blockSize, param1.MCvScalar.V0));

        public Image<TColor, TDepth> MorphologyEx(MorphOp operation, Mat kernel, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue) =>
            Apply((src, dst) => Cv.Cv2.MorphologyEx(src, dst, (Cv.MorphTypes)operation, kernel.CvMat, new Cv.Point(anchor.X, anchor.Y), iterations, (Cv.BorderTypes)borderType, borderValue.Cv));

        public Image<TColor, TDepth> Resize(int width, int height, Inter interpolationType) =>
            Apply((src, dst) => Cv.Cv2.Resize(src, dst, new Cv.Size(width, height), 0, 0, (Cv.InterpolationFlags)interpolationType));

        public Image<TColor, TDepth> Resize(double scale, Inter interpolationType) =>
            Resize((int)(Width * scale), (int)(Height * scale), interpolationType);

        public TColor GetAverage()
        {
            var value = Cv.Cv2.Mean(CvMat);
            var color = new TColor();
            color.MCvScalar = new MCvScalar(value.Val0, value.Val1, value.Val2, value.Val3);
            return color;
        }

        public Image<TColor, TDepth> SmoothGaussian(int kernelSize) =>
            Apply((src, dst) => Cv.Cv2.GaussianBlur(src, dst, new Cv.Size(kernelSize, kernelSize), 0));

        public Image<Gray, byte> Canny(double thresh, double threshLinking)
        {
            var result = new Cv.Mat();
            Cv.Cv2.Canny(CvMat, result, thresh, threshLinking);
            return new Image<Gray, byte>(result);
        }

        /// <summary>One array of segments for each channel; only single-channel images are used here.</summary>
        public LineSegment2D[][] HoughLinesBinary(double rhoResolution, double thetaResolution, int threshold, double minLineWidth, double gapBetweenLines) =>
            new[] { Cv.Cv2.HoughLinesP(CvMat, rhoResolution, thetaResolution, threshold, minLineWidth, gapBetweenLines)
                .Select(l => new LineSegment2D(new Point(l.P1.X, l.P1.Y), new Point(l.P2.X, l.P2.Y))).ToArray() };

        public void Draw(LineSegment2D line, TColor color, int thickness) =>
            Cv.Cv2.Line(CvMat, new Cv.Point(line.P1.X, line.P1.Y), new Cv.Point(line.P2.X, line.P2.Y), color.MCvScalar.Cv, thickness);

        public Image<TColor, TDepth> Copy(Rectangle roi) =>
            new Image<TColor, TDepth>(new Cv.Mat(CvMat, new Cv.Rect(roi.X, roi.Y, roi.Width, roi.Height)).Clone());

        public Image<Gray, float> MatchTemplate(Image<TColor, TDepth> template, TemplateMatchingType method)
        {
            var result = new Cv.Mat();
            Cv.Cv2.MatchTemplate(CvMat, template.CvMat, result, (Cv.TemplateMatchModes)method);
            return new Image<Gray, float>(result);
        }

        /// <summary>Values and locations for each channel; only single-channel images are used here.</summary>
        public void MinMax(out double[] minValues, out double[] maxValues, out Point[] minLocations, out Point[] maxLocations)
        {
            Cv.Cv2.MinMaxLoc(CvMat, out double min, out double max, out Cv.Point minLoc, out Cv.Point maxLoc);
            minValues = new[] { min };
            maxValues = new[] { max };
            minLocations = new[] { new Point(minLoc.X, minLoc.Y) };
            maxLocations = new[] { new Point(maxLoc.X, maxLoc.Y) };
        }
    }

    public static class CvInvoke
    {
        public static Mat GetStructuringElement(ElementShape shape, Size ksize, Point anchor) =>
            new Mat(Cv.Cv2.GetStructuringElement((Cv.MorphShapes)shape, new Cv.Size(ksize.Width, ksize.Height), new Cv.Point(anchor.X, anchor.Y)));

        public static void FindContours(CvArray image, VectorOfVectorOfPoint contours, Mat hierarchy, RetrType mode, ChainApproxMethod method)
        {
            // The hierarchy argument is ignored and the hierarchy is discarded, unlike Emgu, whose
            // FindContours writes the contour hierarchy into the Mat it is given. Only
            // contours.Items is replaced.
            Cv.Cv2.FindContours(image.CvMat, out contours.Items, out Cv.HierarchyIndex[] _, (Cv.RetrievalModes)mode, (Cv.ContourApproximationModes)method);
        }

        public static Rectangle BoundingRectangle(VectorOfPoint points)
        {
            var rect = Cv.Cv2.BoundingRect(points.Points);
            return new Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
        }

        /// <summary>dst may be src: its matrix is then replaced by the larger bordered one.</summary>
        public static void CopyMakeBorder(CvArray src, CvArray dst, int top, int bottom, int left, int right, BorderType borderType, MCvScalar value)
        {
            var result = new Cv.Mat();
            Cv.Cv2.CopyMakeBorder(src.CvMat, result, top, bottom, left, right, (Cv.BorderTypes)borderType, value.Cv);
            dst.CvMat = result;
        }
    }
}
