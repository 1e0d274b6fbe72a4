/*
 * Tests run the built TesseractTrainer.exe in-process against .lang files written to a temporary
 * folder, then check its console output, its .tif pages and its .box files. Each test gets its own
 * folder: the constructor creates it and Dispose deletes it. Run swaps the console writer so the
 * program's output can be returned as a string.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace TesseractTrainer.Tests
{
    // Runs the built TesseractTrainer.exe as a user does, in a fresh temporary folder.
    public class TesseractTrainerTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp path keeps tests from sharing files, since xUnit builds a
        /// new instance for each test.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public TesseractTrainerTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Deletes recursively, so an "out" subfolder made by a test is removed too.
            Directory.Delete(dir, true);
        }

        string Run(params string[] args)
        {
            // The original writer is restored in the finally block, so an exception from the
            // program doesn't leave Console.Out redirected for later tests.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TesseractTrainer.exe"), args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        void WriteLang(string name, string charSet, string fontName, int fontSize, string fontStyle)
        {
            // Writes four key=value lines in code page 1251, so Cyrillic characters are stored as
            // single bytes.
            File.WriteAllLines(Path.Combine(dir, name + ".lang"), new[] { "char-set=" + charSet, "font-name=" + fontName, "font-size=" + fontSize, "font-style=" + fontStyle }, Encoding.GetEncoding(1251));
        }

        [Fact]
        public void OneArgumentShowsHelpAndWritesNothing()
        {
            WriteLang("latin", "a b c", "DejaVu Sans", 12, "regular");
            Assert.Contains("TesseractTrainer input-directory output-directory", Run(dir));
            // Confirms that the help case created nothing, not even in subfolders, beyond the one
            // .lang file.
            Assert.Equal(new[] { Path.Combine(dir, "latin.lang") }, Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void EachLangFileGivesAnA4PageAndBoxesOfItsStrings()
        {
            WriteLang("latin", "a b c xyz", "DejaVu Sans", 12, "italic");
            WriteLang("cyrillic", "а б в АБВ жщ", "DejaVu Serif", 14, "bold");
            string output = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            Run(dir, output);
            foreach (string name in new[] { "latin", "cyrillic" })
            {
                // Reads back the first line and strips its "char-set=" prefix. Splitting on spaces
                // gives the strings a box may name, for example "a", "b", "c", "xyz".
                string[] charSet = File.ReadAllLines(Path.Combine(dir, name + ".lang"), Encoding.GetEncoding(1251))[0].Substring("char-set=".Length).Split(' ');
                using (Bitmap page = new Bitmap(Path.Combine(output, name + ".tif")))
                    Assert.Equal(new Size(2384, 3387), page.Size);
                string[] boxes = File.ReadAllLines(Path.Combine(output, name + ".box"), Encoding.UTF8);
                Assert.NotEmpty(boxes);
                foreach (string line in boxes)
                {
                    // A box line is the string followed by four integers, each checked to lie
                    // inside the 2384 by 3387 page.
                    string[] box = line.Split(' ');
                    Assert.Contains(box[0], charSet);
                    Assert.InRange(int.Parse(box[1]), 0, 2384);
                    Assert.InRange(int.Parse(box[2]), 0, 3387);
                    Assert.InRange(int.Parse(box[3]), 0, 2384);
                    Assert.InRange(int.Parse(box[4]), 0, 3387);
                }
            }
        }

        [Fact]
        public void EachPageIsNoisedToWhiteAndDarkGrey()
        {
            WriteLang("latin", "a b c xyz", "DejaVu Sans", 12, "regular");
            // Input and output are the same folder here.
            Run(dir, dir);
            using (Bitmap page = new Bitmap(Path.Combine(dir, "latin.tif")))
            {
                BitmapData data = page.LockBits(new Rectangle(0, 0, page.Width, page.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                byte[] row = new byte[page.Width * 3];
                int darkPixels = 0;
                for (int y = 0; y < page.Height; ++y)
                {
                    // Each row is read from Scan0 plus y times Stride, because Stride can include
                    // padding beyond Width times 3 bytes.
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < row.Length; x += 3)
                    {
                        // A pixel passes only if its three channels are equal and the value is
                        // either exactly 255 or below 200. For example, 180,180,180 passes and
                        // counts as dark, while 230,230,230 fails.
                        if (row[x] != row[x + 1] || row[x + 1] != row[x + 2] || (row[x] != 255 && row[x] >= 200))
                            Assert.Fail("pixel " + x / 3 + "," + y + " is not white nor dark grey");
                        if (row[x] < 200)
                            ++darkPixels;
                    }
                }
                page.UnlockBits(data);
                // At least one dark pixel must exist, so a page left all white fails.
                Assert.NotEqual(0, darkPixels);
            }
        }
    }
}
