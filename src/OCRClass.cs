/*
 * Turns a scanned image or PDF into OCR text for COM clients. ImageMagick renders and deskews the
 * page, Emgu CV enlarges, binarises, removes ruled lines and finds text lines, and Tesseract
 * recognises the text. PrepareImage is the step every reading method depends on: it builds the
 * Tesseract engine, cleans and enlarges the page, and leaves the result in preparedimage together
 * with the scale factor k. GetText and GetTextBlocks call it themselves, while Getselectedtext
 * reads the prepared page, k and engine left by an earlier call, so PrepareImage must run first on
 * the same instance. Block and selection coordinates are exchanged as JSON in pixels of the page
 * before enlargement, and k converts between those and the enlarged page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Emgu.CV;
using ImageMagick;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Tesseract;
using Newtonsoft.Json;

namespace RPAUtils
{   
    /// <summary>
    /// ProgId lets late-bound COM clients create the class as "RPAUtils.OCR", and AutoDispatch
    /// exposes its public methods only through IDispatch.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    [ProgId("RPAUtils.OCR")]
    [Guid("3A372E13-8DDC-4B75-BA97-9798E76AE4C3")]
    public class OCRClass
    {
        /// <summary>
        /// One recognised region as serialised by GetTextBlocks; position and size are in pixels of
        /// the deskewed page before enlargement, obtained by dividing by k.
        /// </summary>
        public struct TextBlock
        {

            public int X;
            public int Y;
            public int Width;
            public int Height;
            public string Text;
        }
        /// <summary>
        /// Builds a unique name in the temp folder from a new GUID without creating the file; the
        /// extension is appended as given, so it must include the dot.
        /// </summary>
        public static string GetTempFilePathWithExtension(string extension)
        {
            var path = Path.GetTempPath();
            var fileName = Guid.NewGuid().ToString() + extension;
            return Path.Combine(path, fileName);
        }

        
        /// <summary>
        /// Stacks every page top to bottom into one tall PNG, so a multi-page PDF is treated as a
        /// single page by everything after it; PrepareImage deletes the returned file once loaded.
        /// </summary>
        public string ConvertToImg(string pdffile)
        {
            int resolutionscale = 300;
            string tempfilename = GetTempFilePathWithExtension(".png");
            MagickReadSettings settings = new MagickReadSettings();
            // Settings the density to 300 dpi will create an image with a better quality
            settings.Density = new Density(resolutionscale);
            using (MagickImageCollection images = new MagickImageCollection())
            {
                // Add all the pages of the pdf file to the collection
                images.Read(pdffile, settings);
                // Join all pages into one image and write it to the file
                using (var image = images.AppendVertically())
                {
                    image.Format = MagickFormat.Png;
                    image.Quality = 100;
                    image.Density = new Density(resolutionscale);
                    image.Write(tempfilename);
                }   
            } 
            return tempfilename;
        }


        /// <summary>
        /// Target width in pixels for the enlarged page; Init overwrites it with the caller's
        /// resolution.
        /// </summary>
        float resolutiontoresize = 8000;
        /// <summary>
        /// Scale factor from the deskewed page to the enlarged one, set by PrepareImage and used to
        /// convert coordinates in both directions; never below 1.
        /// </summary>
        float k;

        Bitmap preparedimage = null;
        int fontsize = 0;
        int midcolor = 0;

        /// <summary>
        /// Replaced on each Init call; RecognizeText and Getselectedtext use whichever engine the
        /// last PrepareImage built.
        /// </summary>
        TesseractEngine engine;

        /// <summary>
        /// EngineMode.TesseractOnly runs the legacy engine, so the language data must include it;
        /// page segmentation is fixed to sparse text.
        /// </summary>
        private void Init(string lang = "rus", int psm = 6, float resolution = 8000)
        {
            
            // Needs the TESSDATA_PREFIX environment variable pointing at the folder that contains
            // "tessdata".
            engine = new TesseractEngine(Environment.GetEnvironmentVariable("TESSDATA_PREFIX") + @"\tessdata", lang, EngineMode.TesseractOnly);
            //Blacklist errors chars
            engine.SetVariable("tessedit_char_blacklist", "'#%^&~`№|[]{}<>‹‘’");

            resolutiontoresize = resolution;  
            engine.DefaultPageSegMode = PageSegMode.SparseText;
        }

        
        /// <summary>
        /// A horizontal Sobel gradient marks the vertical strokes of characters, threshold 50 keeps
        /// strong edges, and the wide 50x10 dilation merges a line's letters into one blob whose
        /// height approximates line height. For example, blobs 40, 44 and 12 pixels tall give
        /// (40+44)/2 = 42, the 12-pixel blob being dropped as noise.
        /// </summary>
        private int getfontsize(Image<Gray, byte> image)
        {
            
            Image<Gray, byte> sobel_abs_thresh = image.Convert<Gray, Byte>().Sobel(1, 0, 3)
                .AbsDiff(new Gray(0.0))
                .Convert<Gray, byte>()
                .ThresholdBinary(new Gray(50.0), new Gray(255.0));

            Mat element = CvInvoke.GetStructuringElement(Emgu.CV.CvEnum.ElementShape.Rectangle, new System.Drawing.Size(50, 10), new System.Drawing.Point(-1, -1));

            Image<Gray, byte> dilated_thresh = sobel_abs_thresh.MorphologyEx(MorphOp.Dilate,
                element, new System.Drawing.Point(-1, -1), 1, BorderType.Reflect, new MCvScalar(255.0));

            Emgu.CV.Util.VectorOfVectorOfPoint contours = new Emgu.CV.Util.VectorOfVectorOfPoint();
            Mat hier = new Mat();


            CvInvoke.FindContours(dilated_thresh, contours,
                   hier, RetrType.External,
                   Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxTc89Kcos);

            int totallinescount = 0;
            int totalheight = 0;
            for (int i = 0; i < contours.Size; i++)
            {


                System.Drawing.Rectangle rectangle = CvInvoke.BoundingRectangle(contours[i]);

                if (rectangle.Height> 18)
                {
                    totallinescount++;
                    totalheight += (rectangle.Height);

                }

            }
            image = null;
            GC.Collect();
            
            // Average height of the counted line blobs. A page with none, such as a blank one,
            // gets the 18-pixel noise limit.
            if (totallinescount == 0)
                return 18;
            return Convert.ToInt32(Math.Round((double)totalheight/(double)totallinescount,0));
        }
        /// <summary>
        /// Averages only pixels brighter than 128, which on a dark-on-light page approximates the
        /// background level.
        /// </summary>
        private int GetBgColor(Image<Gray, byte> img)
        {
            int count = 0;
            long sum = 0;
            for (int i = 0; i < img.Width - 1; i++)
            {
                for (int j = 0; j < img.Height - 1; j++)
                {
                    if (img[j, i].Intensity > 128)
                    {
                        count++;
                        sum = sum + (int)img[j, i].Intensity;
                    }
                }
            }
            return Convert.ToInt32( Math.Round((double)sum / (double)count,0));
            
        }
        

        public void PrepareImage(string filename, bool removelines = true, int psm = 6, string lang = "rus", float resolution = 8000)
        {
            Init(lang, psm, resolution);

            string fileToOpen = filename;
            // The suffix check is case-sensitive, so only names ending in lowercase "pdf" are
            // rendered; anything else is loaded directly as an image.
            if (filename.Substring(filename.Length - 3) == "pdf")
            {
                fileToOpen = ConvertToImg(filename);
            }
            // Loaded as grayscale, then passed through a Bitmap to ImageMagick for deskewing and
            // tone reduction.
            MagickImage magickimage = new Image<Gray, byte>(fileToOpen).Convert<Gray, byte>().ToBitmap().ToMagickImage();
            // The page rendered from a PDF is only needed until it is read.
            if (fileToOpen != filename)
                File.Delete(fileToOpen);
            magickimage.Deskew(new Percentage(60));
            magickimage.Alpha(AlphaOption.Off);
            magickimage.ContrastStretch(new Percentage(0));
            // Two bits per sample leaves four gray levels, flattening background texture before
            // binarisation.
            magickimage.Depth = 2;

            Bitmap finimage = magickimage.ToBitmap();
            magickimage.Dispose();

            // For example, a 2480-pixel-wide page with resolution 8000 gives k ≈ 3.23; a page
            // wider than the target keeps k = 1, so it is never shrunk.
            k = resolutiontoresize / finimage.Width;
            if (k < 1)
            {
                k = 1;
            }

            Image<Gray, byte> inputImage = new Image<Gray, byte>(finimage);
            

            inputImage = inputImage.Resize(Convert.ToInt32(Math.Round(finimage.Width * k, 0)), Convert.ToInt32(Math.Round(finimage.Height *k,0)), Emgu.CV.CvEnum.Inter.Cubic);

            int colorgray = (int)inputImage.GetAverage().Intensity;
            // Darker pages get a larger constant, so fewer pixels fall below the local mean minus
            // the constant and more noise turns white. For example, average 215 gives
            // (255-215+40)/6 ≈ 13.3, rounded to 13, which is already odd.
            int thresholdconstant = Convert.ToInt32(Math.Round((255 - colorgray + 40) / 6.0, 0));
            if (thresholdconstant % 2 == 0)
            {
                thresholdconstant = thresholdconstant + 1;
            }
            // OpenCV requires an odd block size above 1 for adaptive thresholding. For example, a
            // measured line height of 42 gives 20, bumped to 21; the blank-page fallback of 18
            // gives 9.
            int blocksize = Convert.ToInt32(Math.Round(getfontsize(inputImage) / 2.1, 0));
            if (blocksize % 2 == 0)
            {
                blocksize = blocksize + 1;
            }
            inputImage = inputImage.SmoothGaussian(11);
            inputImage = inputImage.ThresholdAdaptive(new Gray(255), AdaptiveThresholdType.GaussianC, ThresholdType.Binary, blocksize, new Gray(thresholdconstant));
            Bitmap completePageBitmap = inputImage.ToBitmap();
            inputImage = null;

            completePageBitmap.SetResolution(completePageBitmap.Width * k, completePageBitmap.Height * k);
            // Without line removal the binarised page becomes the prepared image as it is.
            if (removelines==false) { preparedimage = completePageBitmap; return; }
         
            Image<Gray, byte> pageimage = new Image<Gray, byte>(completePageBitmap);

            

            completePageBitmap = null;


            

            // Probabilistic Hough keeps only edge segments at least 1000 pixels long, bridging
            // gaps up to 20 pixels; letter strokes are far shorter, so mostly ruled lines and
            // underlines qualify.
            var lines = pageimage.Canny(16, 16).HoughLinesBinary(1, Math.PI / 16, 10, 1000, 20);

            

            foreach (LineSegment2D line in lines[0])
            {

                // Painting each segment white, 13 pixels thick, erases the rule together with its
                // edge pixels; lines[0] holds the segments of the single gray channel.
                pageimage.Draw(line, new Gray(255.0), 13);
            }

            Bitmap removelinesimage = pageimage.ToBitmap();
            pageimage = null;
            GC.Collect();
            preparedimage = removelinesimage; 


        }

        /// <summary>
        /// The using blocks dispose the Tesseract page before returning, and the engine accepts a
        /// new image only after the previous page is disposed.
        /// </summary>
        private string RecognizeText(Bitmap imgsource, int psm = 6 )
        {
            string textout = string.Empty;
            using (var pix = PixConverter.ToPix(imgsource))
            {
                using (var page = engine.Process(pix))
                {
                    textout = page.GetText();
                }
            }
            return textout;
        }
        
        /// <summary>
        /// Needs PrepareImage to have run on this instance. The selection is a JSON object with
        /// left, top, width and height in original-page pixels; delta moves the left and top edges
        /// outward while the right and bottom stay put. For example, left 100, width 50, delta 10
        /// gives left 93 and width 57, still ending at 150 before scaling.
        /// </summary>
        public string Getselectedtext(string selection,  int delta=0, int leftoffset=0, int topoffset = 0, int addwidth=0, int addheight = 0  )
        {
            
            string text = string.Empty;

            Image<Gray, byte> output = new Image<Gray, byte>(preparedimage);
            
            dynamic region = JsonConvert.DeserializeObject(selection);
        
            int inset = 3;
            // The selection is given in original-page coordinates and scaled by k into the
            // enlarged page. For example, left 100 with delta 0, offset 0 and k 2 gives (100+3)*2
            // = 206. inset trims 3 pixels off the left and top and shrinks width and height by the
            // same amount.
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(Convert.ToInt32(Math.Round((Convert.ToInt32(region.left) - delta + inset + leftoffset) * k)), Convert.ToInt32(Math.Round((Convert.ToInt32(region.top) - delta + inset + topoffset) * k)), Convert.ToInt32(Math.Round((Convert.ToInt32(region.width) + addwidth - inset + delta) * k)), Convert.ToInt32(Math.Round((Convert.ToInt32(region.height) + addheight - inset + delta) * k)));
            Image<Gray, byte> cropped = output.Copy(rect);
            output = null;
            // The white border, 50 pixels on the left and 5 elsewhere, keeps glyphs off the crop
            // edge before recognition.
            CvInvoke.CopyMakeBorder(cropped, cropped, 5, 5, 50, 5, BorderType.Constant, new MCvScalar(255));

            Bitmap imgInBitMap = cropped.Mat.Bitmap;
            cropped = null;
            using (var pix = PixConverter.ToPix(imgInBitMap))
            {
                using (var page = engine.Process(pix))
                {
                    text = page.GetText();
                }
            }
            GC.Collect();

            return text;


      }
        /// <summary>
        /// Runs the full preparation with line removal, finds line blobs with the same Sobel and
        /// dilation steps as getfontsize, and recognises each blob separately.
        /// </summary>
        public string GetTextBlocks(string filename,  int psm = 6, string lang = "rus", float resolution = 10000 )
        {

            PrepareImage(filename, true,  psm, lang,  resolution);


            Image<Gray, byte> completePageImage = new Image<Gray, byte>(preparedimage);
            List<TextBlock> textBlocks = new List<TextBlock>();

            Image<Gray, byte> sobel_abs_thresh = completePageImage.Convert<Gray, Byte>().Sobel(1, 0, 3)
                .AbsDiff(new Gray(0.0))
                .Convert<Gray, byte>()
                .ThresholdBinary(new Gray(50.0), new Gray(255.0));

            Mat element = CvInvoke.GetStructuringElement(Emgu.CV.CvEnum.ElementShape.Rectangle, new System.Drawing.Size(50, 10), new System.Drawing.Point(-1, -1));

            Image<Gray, byte> dilated_thresh = sobel_abs_thresh.MorphologyEx(MorphOp.Dilate,
                element, new System.Drawing.Point(-1, -1), 1, BorderType.Reflect, new MCvScalar(255.0));

            Emgu.CV.Util.VectorOfVectorOfPoint contours = new Emgu.CV.Util.VectorOfVectorOfPoint();
            Mat hier = new Mat();


            CvInvoke.FindContours(dilated_thresh, contours,
                   hier, RetrType.External,
                   Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxTc89Kcos);



            for (int i = 0; i < contours.Size; i++)
            {


                System.Drawing.Rectangle rectangle = CvInvoke.BoundingRectangle(contours[i]);

                // Keeps blobs wider than 70 and between 21 and 199 pixels tall on the enlarged
                // page, dropping specks, narrow marks and tall non-text regions.
                if (rectangle.Width > 70 && rectangle.Height > 20 && rectangle.Height<200)
                    {
                    Image<Gray, byte> cropped = completePageImage.Copy(rectangle);
                    CvInvoke.CopyMakeBorder(cropped, cropped, 5, 5, 50, 5, BorderType.Constant, new MCvScalar(255));
                    Bitmap imgInBitMap = cropped.Mat.Bitmap;

                    string text = RecognizeText(imgInBitMap, psm);

                    TextBlock textblock;
                    // Dividing by k maps back to the page before enlargement; for example, X 4032
                    // with k 4.032 becomes 1000.
                    textblock.X = Convert.ToInt32(Math.Round(rectangle.X / k));
                    textblock.Y = Convert.ToInt32(Math.Round(rectangle.Y / k));
                    textblock.Width = Convert.ToInt32(Math.Round(rectangle.Width / k));
                    textblock.Height = Convert.ToInt32(Math.Round(rectangle.Height / k));
                    textblock.Text = text;
                    textBlocks.Add(textblock);
                    
                }

            }


            // Produces a JSON array of objects with X, Y, Width, Height and Text, in contour order
            // rather than reading order.
            return JsonConvert.SerializeObject(textBlocks);
        }
        /// <summary>
        /// Recognises the whole prepared page in one Tesseract pass.
        /// </summary>
        public string GetText(string filename,  int psm = 6, bool removelines = true, string lang = "rus", float resolution = 10000 ) 
        {
           
            PrepareImage(filename, removelines, psm, lang, resolution);

            return RecognizeText(preparedimage, psm);
            
        }
    }        
    
}
