/*
 * Runs XpsStatistics.Main in process on a two-page XPS package built with System.IO.Packaging,
 * then checks its exit code, its console text and the HTML or XML report written beside the input.
 * The constructor makes a fresh temporary folder and moves the process's current folder there;
 * Dispose moves it back and deletes the folder, together with every report and font file a test
 * leaves. Run swaps Console.Out for a StringWriter around each call. MakeXps writes doc.xps before
 * Run, and the reports checked are named after it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Packaging;
using System.Text;
using System.Xml;
using Xunit;

namespace XpsPerformance
{
    /// <summary>
    /// Each job run through XpsStatistics.Main on a small XPS file made in a fresh folder, which is
    /// also the current folder where the decoded fonts are written.
    /// </summary>
    public class XpsStatisticsTests : IDisposable
    {
        /// <summary>
        /// Default namespace of every markup part in the package.
        /// </summary>
        const string Xps = "http://schemas.microsoft.com/xps/2005/06";
        /// <summary>
        /// A system font read from this fixed path; it must be installed for these tests, and
        /// DecodedFontIsKept compares the decoded output with these exact bytes.
        /// </summary>
        const string FontFile = "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf";
        /// <summary>
        /// Names the font part, and its hex digits are also the XOR key for the font's first 32
        /// bytes, so a reader can recover the key from the part name alone.
        /// </summary>
        const string FontGuid = "0B5E5E43-1C2D-4E5F-8A9B-0C1D2E3F4A5B";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the folder from before
        /// the change.
        /// </summary>
        readonly string _cwd = Environment.CurrentDirectory;

        public XpsStatisticsTests()
        {
            Directory.CreateDirectory(_dir);
            Environment.CurrentDirectory = _dir;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _cwd;
            // Recursive, so doc.xps, the reports and any written .ttf go too.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Returns Main's exit code. The finally block restores the console and captures the text
        /// even if Main throws, so later tests don't keep writing into this StringWriter.
        /// </summary>
        static int Run(out string console, params string[] args)
        {
            TextWriter saved = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return XpsStatistics.Main(args);
            }
            finally
            {
                Console.SetOut(saved);
                console = output.ToString();
            }
        }

        static void AddPart(Package package, string name, string contentType, byte[] data)
        {
            // CompressionOption.Normal stores each part as a deflated entry, which the page table
            // shows as Normal.
            PackagePart part = package.CreatePart(new Uri(name, UriKind.Relative), contentType, CompressionOption.Normal);
            using (Stream stream = part.GetStream())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        static void AddPart(Package package, string name, string contentType, string xml)
        {
            // Encoding.UTF8.GetBytes writes no byte order mark, so each part begins with its root
            // element.
            AddPart(package, name, contentType, Encoding.UTF8.GetBytes(xml));
        }

        /// <summary>
        /// Two pages, each with a Glyphs element in an obfuscated DejaVu font and a Path filled with a
        /// 2x2 PNG; a resource dictionary; a fixed document whose PageContent entries take the
        /// given sources.
        /// </summary>
        string MakeXps(params string[] pageSources)
        {
            string path = Path.Combine(_dir, "doc.xps");
            using (Package package = Package.Open(path, FileMode.Create))
            {
                package.CreateRelationship(new Uri("/FixedDocumentSequence.fdseq", UriKind.Relative), TargetMode.Internal,
                                           "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation");
                // The package relationship above marks this sequence as the start part; it refers
                // to the one fixed document.
                AddPart(package, "/FixedDocumentSequence.fdseq", "application/vnd.ms-package.xps-fixeddocumentsequence+xml",
                        "<FixedDocumentSequence xmlns=\"" + Xps + "\"><DocumentReference Source=\"/Documents/1/FixedDoc.fdoc\"/></FixedDocumentSequence>");
                string doc = "<FixedDocument xmlns=\"" + Xps + "\">";
                // Sources are written as given and resolve against /Documents/1/FixedDoc.fdoc:
                // Pages/2.fpage becomes /Documents/1/Pages/2.fpage, and ../1/Pages/1.fpage becomes
                // /Documents/1/Pages/1.fpage.
                foreach (string source in pageSources)
                {
                    doc += "<PageContent Source=\"" + source + "\"/>";
                }
                AddPart(package, "/Documents/1/FixedDoc.fdoc", "application/vnd.ms-package.xps-fixeddocument+xml", doc + "</FixedDocument>");
                // Both pages are created whatever the sources list, so a page no PageContent names
                // is still a fixedpage+xml part.
                for (int page = 1; page <= 2; page++)
                {
                    AddPart(package, "/Documents/1/Pages/" + page + ".fpage", "application/vnd.ms-package.xps-fixedpage+xml",
                            "<FixedPage Width=\"816\" Height=\"1056\" xmlns=\"" + Xps + "\">" +
                            "<Glyphs Fill=\"#FF000000\" FontUri=\"/Resources/" + FontGuid + ".odttf\" FontRenderingEmSize=\"12\"" +
                            " OriginX=\"10\" OriginY=\"20\" UnicodeString=\"Hello\"/>" +
                            "<Path Data=\"M 0,0 L 10,0 10,10 Z\"><Path.Fill><ImageBrush ImageSource=\"/Resources/img.png\"" +
                            " Viewbox=\"0,0,2,2\" ViewboxUnits=\"Absolute\" Viewport=\"0,0,2,2\" ViewportUnits=\"Absolute\"/>" +
                            "</Path.Fill></Path></FixedPage>");
                }
                // No page refers to this dictionary; it still gets a row in the page table, after
                // the pages.
                AddPart(package, "/Resources/a.dict", "application/vnd.ms-package.xps-resourcedictionary+xml",
                        "<ResourceDictionary xmlns=\"" + Xps + "\" xmlns:x=\"http://schemas.microsoft.com/xps/2005/06/resourcedictionary-key\">" +
                        "<SolidColorBrush x:Key=\"b\" Color=\"#FF0000FF\"/></ResourceDictionary>");

                // The XPS font obfuscation: the first 32 bytes XORed with the GUID's bytes, in the
                // order of its hex digits, taken from the last one back.
                byte[] font = File.ReadAllBytes(FontFile);
                string hex = FontGuid.Replace("-", "");
                for (int i = 0; i < 32; i++)
                {
                    // i % 16 wraps the key: i = 0 takes hex digits 30 and 31, i = 15 digits 0 and
                    // 1, and i = 16 starts again at 30.
                    font[i] ^= Convert.ToByte(hex.Substring(2 * (15 - i % 16), 2), 16);
                }
                AddPart(package, "/Resources/" + FontGuid + ".odttf", "application/vnd.ms-package.obfuscated-opentype", font);

                using (Bitmap bitmap = new Bitmap(2, 2, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                using (MemoryStream png = new MemoryStream())
                {
                    bitmap.SetPixel(0, 0, Color.Red);
                    bitmap.SetPixel(1, 0, Color.Red);
                    // Three distinct colors with alphas 255 and 128 give the 3 [128 .. 255] the
                    // image row must show.
                    bitmap.SetPixel(0, 1, Color.FromArgb(128, 0, 0, 255));
                    bitmap.SetPixel(1, 1, Color.Lime);
                    bitmap.Save(png, ImageFormat.Png);
                    AddPart(package, "/Resources/img.png", "image/png", png.ToArray());
                }
            }
            return path;
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            string console;
            // With no arguments Main prints usage and still returns 0.
            Assert.Equal(0, Run(out console));
            Assert.Contains("Usage: XpsStat", console);
        }

        [Fact]
        public void MissingFileOrFileNameFails()
        {
            string console;
            Assert.Equal(-1, Run(out console, "nofile.xps"));
            Assert.Contains("File nofile.xps does not exist", console);

            // Switches with no file name make Main print an exception and usage, and return -1.
            Assert.Equal(-1, Run(out console, "/x", "/a"));
            Assert.Contains("Exception: ", console);
            Assert.Contains("Usage: XpsStat", console);
        }

        [Fact]
        public void HtmlReportHoldsPagesFontsAndImages()
        {
            string console;
            // One source is relative and the other absolute, so the report must resolve both and
            // keep the fixed document's order, page 2 first.
            Assert.Equal(0, Run(out console, MakeXps("Pages/2.fpage", "/Documents/1/Pages/1.fpage")));
            string html = File.ReadAllText(Path.Combine(_dir, "doc.html"));

            Assert.Contains("<td>fixedpage+xml</td> <td align=\"right\">2</td>", html);
            Assert.DoesNotContain("Container Parts", html);
            // Pages in document order, then the dictionary; Glyphs, Path, IB and Fill counted.
            int page2 = html.IndexOf("<tr><td>/Documents/1/Pages/2.fpage</td>");
            int page1 = html.IndexOf("<tr><td>/Documents/1/Pages/1.fpage</td>");
            // A lower bound of 0 also checks that each row was found at all.
            Assert.InRange(page2, 0, page1);
            Assert.InRange(page1, 0, html.IndexOf("<tr><td>/Resources/a.dict</td>"));
            Assert.Contains("<td>Normal</td> <td align=\"right\">1</td> <td align=\"right\">1</td> <td align=\"right\">0</td>" +
                            " <td align=\"right\">0</td> <td align=\"right\">1</td> <td align=\"right\">0</td> <td align=\"right\">1</td>", html);
            Assert.Contains("Other elements: FixedPage 2, ResourceDictionary 1,", console);

            Assert.Contains("<td>opentype</td>", html);
            // 2 equals the pages that use the font, and 4 the distinct characters of Hello: H, e,
            // l, o.
            Assert.Contains("<td align=\"right\">2</td> <td>4</td>", html);
            Assert.Contains("<td>DejaVu Sans Mono Book</td>", html);
            // Without /d the decoded font is not left in the current folder.
            Assert.Empty(Directory.GetFiles(_dir, "*.ttf"));

            // Width 2, height 2, then the format text from BitmapImage.Format.
            Assert.Contains("<td align=\"right\">2</td> <td align=\"right\">2</td> <td>Format32bppArgb 32 bpp</td>", html);
            Assert.Contains("<td align=\"right\">2</td> <td>3 [128 .. 255]</td>", html);
        }

        [Fact]
        public void XmlReportHoldsTheSameTables()
        {
            string console;
            // /x writes doc.xml instead of doc.html.
            Assert.Equal(0, Run(out console, "/x", MakeXps("Pages/1.fpage")));
            XmlDocument xml = new XmlDocument();
            xml.Load(Path.Combine(_dir, "doc.xml"));

            // Only page 1 is referenced here, yet the summary still counts both page parts.
            Assert.Equal("2", xml.SelectSingleNode("/XpsDocument/SummaryTable/ContentType[@Type='fixedpage+xml']/@Count").Value);
            Assert.NotNull(xml.SelectSingleNode("/XpsDocument/PageTable/Page[@PageUri='/Documents/1/Pages/1.fpage'][@elm_Glyphs='1']"));
            Assert.Equal("DejaVu Sans Mono Book", xml.SelectSingleNode("/XpsDocument/FontTable/Font/@Typeface").Value);
            Assert.Equal("3 [128 .. 255]", xml.SelectSingleNode("/XpsDocument/ImageTable/Image[@ImageUri='/Resources/img.png']/@Color").Value);
        }

        [Fact]
        public void PartTableListsEveryPart()
        {
            string console;
            // /a adds the Container Parts table, which shows each part's full content type.
            Assert.Equal(0, Run(out console, "/a", MakeXps("Pages/1.fpage")));
            string html = File.ReadAllText(Path.Combine(_dir, "doc.html"));

            Assert.Contains("Container Parts", html);
            Assert.Contains("<tr><td>/Resources/" + FontGuid + ".odttf</td> <td>application/vnd.ms-package.obfuscated-opentype</td>", html);
        }

        [Fact]
        public void DecodedFontIsKept()
        {
            string console;
            Assert.Equal(0, Run(out console, "/d", MakeXps("Pages/1.fpage")));

            Assert.Contains("DejaVu Sans Mono Book written to " + _dir, console);
            byte[] font = File.ReadAllBytes(Assert.Single(Directory.GetFiles(_dir, "*.ttf")));
            // A byte-for-byte match shows that undoing the XOR on the first 32 bytes restores the
            // whole font.
            Assert.Equal(File.ReadAllBytes(FontFile), font);
        }

        [Fact]
        public void PageSourceWithParentFolderIsFound()
        {
            string console;
            // A source that climbs out with .. must still land on the same page part.
            Assert.Equal(0, Run(out console, MakeXps("../1/Pages/1.fpage")));

            Assert.Contains("<tr><td>/Documents/1/Pages/1.fpage</td>", File.ReadAllText(Path.Combine(_dir, "doc.html")));
        }
    }
}
