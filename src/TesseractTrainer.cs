/*
 * Builds OCR training pages from each .lang file in an input directory. Main reads four header
 * lines, fills the shared strings pool and calls GenerateTrainingImageAndBox. That method fills a
 * white page with lines taken from GenerateRandomSequenceFromStrings and writes one box line for
 * each string it draws. It then passes the page through AddNoise and saves an uncompressed TIFF
 * with the same base name. The static random and strings fields are shared state: strings must be
 * filled before a page is generated, and random is recreated for each page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
 
namespace TesseractTrainer
{
    class TesseractTrainer
    {
        /// <summary>
        /// Page size in pixels; SaveToUncompressedTiff tags the saved image as 300 dpi.
        /// </summary>
        private static readonly int A4_WIDTH = 2384;
        private static readonly int A4_HEIGHT = 3387;
        /// <summary>
        /// Margin in pixels; the right and bottom limits subtract it twice.
        /// </summary>
        private static readonly int OFFSET = 30;
        private static readonly int NOISE_AMOUNT = 30;
        /// <summary>
        /// Thresholds used by IsCloseToBlack to decide which noisy pixels count as ink.
        /// </summary>
        private static readonly int MAX_RGB = 200;
        private static readonly int MAX_RGB_DISTANCE = 200;
 
        static Random random;
        /// <summary>
        /// Pool of strings not yet placed; each is removed when used and the pool is refilled from
        /// the set once empty.
        /// </summary>
        static List<string> strings;

        static void ShowHelp()
        {
            Console.WriteLine("Alex Morgan's TesseractTrainer");
            Console.WriteLine("TesseractTrainer input-directory output-directory");
        }
 
        /// <summary>
        /// Linear scan of the installed encoders; returns null when no MIME type matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
            for (int j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        /// <summary>
        /// Remove drops the prefix's length of characters without checking the text, so the line
        /// must start with the prefix; "char-set=a b  c" yields ["a","b","c"].
        /// </summary>
        static string[] GetStringSet(string input)
        {
            string set = input.Remove(0, "char-set=".Length);
            return set.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static string GetFontName(string input)
        {
            return input.Remove(0, "font-name=".Length);
        }

        /// <summary>
        /// Convert.ToInt32 accepts only whole numbers, so "font-size=12" gives 12 * 3.125 = 37.5.
        /// </summary>
        static float GetFontSize(string input)
        {
            input = input.Remove(0, "font-size=".Length);
            return Convert.ToInt32(input) * 3.125f;
        }

        /// <summary>
        /// Matching ignores case; any value other than bold or italic gives Regular, and styles
        /// cannot be combined.
        /// </summary>
        static FontStyle GetFontStyle(string input)
        {
            input = input.Remove(0, "font-style=".Length).ToLower();
            switch (input)
            {
                case "bold":
                    return FontStyle.Bold;
                case "italic":
                    return FontStyle.Italic;
                default:
                    return FontStyle.Regular;
            }
        }

        /// <summary>
        /// Keeps appending until the measured line reaches maxLineWidth, so the last string usually
        /// overshoots and the caller drops whatever no longer fits. strings must be non-empty on
        /// entry, because the index is taken modulo its count. stringSet is used only to refill the
        /// pool.
        /// </summary>
        static List<string> GenerateRandomSequenceFromStrings(string[] stringSet, Graphics g, Font font, int maxLineWidth)
        {                        
            StringBuilder line = new StringBuilder();
            List<string> result = new List<string>();
            while (g.MeasureString(line.ToString(), font).Width < maxLineWidth) 
            {
                int stringIndex = random.Next() % strings.Count;
                line.Append(strings[stringIndex]);
                result.Add(strings[stringIndex]);
                strings.RemoveAt(stringIndex);
                if (strings.Count == 0)
                    strings.AddRange(stringSet);
            }
            return result; 
        }

        /// <summary>
        /// Writes outputFileName plus ".tif" with no compression, a colour-depth parameter of 8 and
        /// 300 dpi resolution tags.
        /// </summary>
        public static void SaveToUncompressedTiff(Bitmap image, string outputFileName)
        {
            ImageCodecInfo tiffEncoder = GetEncoderInfo("image/tiff");
            EncoderParameters encoderParams = new EncoderParameters(2);
            encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionNone);
            encoderParams.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.ColorDepth, 8L);
            image.SetResolution(300, 300);
            image.Save(outputFileName + ".tif", tiffEncoder, encoderParams);
        }

        /// <summary>
        /// True only when every channel is below MAX_RGB and each pair of channels differs by less
        /// than MAX_RGB_DISTANCE.
        /// </summary>
        private static bool IsCloseToBlack(Color color)
        {
            return color.R < MAX_RGB && 
                   color.G < MAX_RGB && 
                   color.B < MAX_RGB &&
                   Math.Abs(color.R - color.G) < MAX_RGB_DISTANCE &&
                   Math.Abs(color.G - color.B) < MAX_RGB_DISTANCE &&
                   Math.Abs(color.B - color.R) < MAX_RGB_DISTANCE;
        }

        /// <summary>
        /// Adds independent uniform noise in [-amount, amount] to each channel, clamps it to
        /// 0..255, then turns ink-like pixels into gray and everything else into white. With amount
        /// 30, a black pixel ends at gray 30 or less. A white background pixel drops to 225 at
        /// worst, which is above 200, so it stays pure white.
        /// </summary>
        public static unsafe Bitmap AddNoise(Bitmap original, int amount)
        {
            Bitmap output = new Bitmap(original.Width, original.Height);
            BitmapData originalData = original.LockBits(new Rectangle(0, 0, original.Width, original.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            BitmapData outputData = output.LockBits(new Rectangle(0, 0, original.Width, original.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            int bytesPerPixel = 3;
            Random rand = new Random();
            for (int y = 0; y < original.Height; ++y)
            {
                // Rows are addressed through Stride because rows may be padded; 24bpp pixels are
                // stored as B, G, R bytes.
                byte* originalRow = (byte*)originalData.Scan0 + (y * originalData.Stride);
                byte* outputRow = (byte*)outputData.Scan0 + (y * outputData.Stride);
                for (int x = 0; x < original.Width; ++x)
                {
                    Color color = Color.FromArgb(originalRow[x * bytesPerPixel + 2], originalRow[x * bytesPerPixel + 1], originalRow[x * bytesPerPixel]);
                    var r = color.R + rand.Next(-amount, amount + 1);
                    var g = color.G + rand.Next(-amount, amount + 1);
                    var b = color.B + rand.Next(-amount, amount + 1);
                    r = r > 255 ? 255 : r;
                    r = r < 0 ? 0 : r;
                    g = g > 255 ? 255 : g;
                    g = g < 0 ? 0 : g;
                    b = b > 255 ? 255 : b;
                    b = b < 0 ? 0 : b;
                    Color c = Color.FromArgb(r, g, b);
                    if (IsCloseToBlack(c))
                    {
                        // The luminance weights add up to 1, so the result never exceeds the
                        // largest channel, which is below 200.
                        byte bw = (byte)(c.B * 0.11 + c.G * 0.59 + c.R * 0.3);
                        c = Color.FromArgb(bw, bw, bw);
                    }
                    else
                        c = Color.White;
                    outputRow[x * bytesPerPixel] = c.B;
                    outputRow[x * bytesPerPixel + 1] = c.G;
                    outputRow[x * bytesPerPixel + 2] = c.R;
                }
            }
            // Both bitmaps must be unlocked before the output is returned or saved.
            output.UnlockBits(outputData);
            original.UnlockBits(originalData);
            return output;
        }

        static void GenerateTrainingImageAndBox(string[] stringSet, string fontName, float fontSize, FontStyle fontStyle, string outputFileName)
        {
            using (Bitmap image = new Bitmap(A4_WIDTH, A4_HEIGHT, PixelFormat.Format24bppRgb))
            using (Graphics g = Graphics.FromImage(image))
            {
                using (StreamWriter boxFile = new StreamWriter(outputFileName + ".box"))
                {
                    // Paints the whole page white so later drawing starts on a white background.
                    g.FillRectangle(Brushes.White, 0, 0, image.Width, image.Height);
                    using (Font font = new Font(fontName, fontSize, fontStyle, GraphicsUnit.Point))
                    {
                        random = new Random();

                        float y = OFFSET;
                        // New lines start only while y is more than two margins above the bottom.
                        while (y < image.Height - OFFSET * 2)
                        {
                            // generate random sequence 
                            List<string> lineCharacters = GenerateRandomSequenceFromStrings(stringSet, g, font, image.Width - OFFSET * 2);
                            // print random sequence, box chars; go to next line
                            float x = OFFSET;
                            
                            for (int i = 0; i < lineCharacters.Count; ++i)                    
                            {
                                string character = lineCharacters[i];
                                var size = g.MeasureString(character, font);                                                
                                // Stops the line at the first string that would cross the right
                                // limit; the remaining strings were already taken from the pool,
                                // so none of them appear on this line.
                                if (x + size.Width > image.Width - OFFSET * 2)
                                    break;
                                g.DrawString(character, font, Brushes.Black, new PointF(x, y));
                                // Coordinates are flipped so they count from the image bottom,
                                // with fixed insets of 6 on the left and 13 on the right. For
                                // example, y=30 and a height of 50 give bottom = 3387 - 80 = 3307
                                // and top = 3357.
                                int left = Convert.ToInt32(x) + 6;
                                int bottom = Convert.ToInt32(image.Height - (y + size.Height));
                                int right = Convert.ToInt32(x + size.Width) - 13;
                                int top = Convert.ToInt32(image.Height - y);
                                boxFile.WriteLine(string.Format("{0} {1} {2} {3} {4}", character, left, bottom, right, top));
                                x += size.Width;
                            }
                            // Every line advances by the height of ".", so line spacing does not
                            // depend on the line's content.
                            y += g.MeasureString(".", font).Height;
                        }
                    }
                }
                // Boxes were measured on the clean page; only the noisy copy is saved.
                using (Bitmap noisyImage = AddNoise(image, NOISE_AMOUNT))
                    SaveToUncompressedTiff(noisyImage, outputFileName);
            }
        }
        
        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                ShowHelp();
                return;
            }

            string input = args[0];
            string output = args[1];
            string[] langFileNames = Directory.GetFiles(input, "*.lang");
            foreach (string fileName in langFileNames)
            {
                // Decodes the file with Windows code page 1251. Lines must come in the order
                // char-set, font-name, font-size, font-style, and a file with fewer than four
                // lines fails on indexing.
                string[] data = File.ReadAllLines(fileName, Encoding.GetEncoding(1251));
                string outputFileName = Path.GetFileNameWithoutExtension(fileName);
                string[] stringSet = GetStringSet(data[0]);
                string fontName = GetFontName(data[1]);
                float fontSize = GetFontSize(data[2]);
                FontStyle fontStyle = GetFontStyle(data[3]);
                // Resets the pool so strings left over from the previous file are not carried into
                // this one.
                strings = new List<string>();
                strings.AddRange(stringSet);
                GenerateTrainingImageAndBox(stringSet, fontName, fontSize, fontStyle, Path.Combine(output, outputFileName));
            }
        }
    }
}
