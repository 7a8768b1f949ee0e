/*
 * Supplies report output and shared helpers for the package analysis. Reporter writes either an
 * XML document or an HTML page. In XML each table is an element, each row a child element and each
 * cell an attribute named from the list given to SetXmlAttributes. Callers go BeginTable,
 * TableHeader, SetXmlAttributes, then BeginRow, AddData and EndRow per row, then EndTable, and
 * Close ends the document. HashtableExt sums counts per name and reports them per column. Utility
 * holds path helpers and the font copy that unmasks GUID-named fonts, and ImageUsage counts image
 * references and builds the image table by decoding each image with WPF imaging.
 */
using System;
using System.IO;
using System.Collections;
using System.Windows.Media.Imaging;

namespace XpsPerformance {

/// <summary>
/// Simple XmlTextWriter wrapper
/// </summary>

class Reporter {
    /// <summary>
    /// Which writer is non-null picks the mode for every method: _writer for HTML, _xmlWriter for
    /// XML.
    /// </summary>
    protected StreamWriter _writer;
    protected System.Xml.XmlTextWriter _xmlWriter;
    /// <summary>
    /// _xmlAttributes names the cells of the current table; _xmlSeq is the index of the next cell
    /// in the current row.
    /// </summary>
    protected string[] _xmlAttributes;
    protected int _xmlSeq;

    public Reporter(string filename, bool xml) {
        if (xml) {
            _xmlWriter = new System.Xml.XmlTextWriter(filename, System.Text.Encoding.UTF8);
            _xmlWriter.Formatting = System.Xml.Formatting.Indented;
            _xmlWriter.Indentation = 4;
            _xmlWriter.IndentChar = ' ';
            _xmlWriter.WriteStartDocument();
            // The root stays open until Close, so attributes from Header land on it if no child
            // element was written yet.
            _xmlWriter.WriteStartElement("XpsDocument");
        }
        else {
            _writer = new StreamWriter(filename);
            _writer.WriteLine("<html>");
            _writer.WriteLine();
        }
    }

    public void Close() {
        if (_xmlWriter != null) {
            _xmlWriter.WriteEndElement();
            _xmlWriter.WriteEndDocument();
            _xmlWriter.Flush();
            _xmlWriter.Close();
        }
        else {
            _writer.WriteLine();
            _writer.WriteLine("</html>");
            _writer.Close();
        }
    }

    /// <summary>
    /// In XML the pair becomes an attribute of the open element, which XmlTextWriter only accepts
    /// before its content. level matters only in HTML: ("Pages", "12", 2) gives
    /// &lt;h2&gt;&lt;center&gt;Pages 12 &lt;/center&gt;&lt;/h2&gt;.
    /// </summary>
    public void Header(string attribute, string value, int level) {
        if (_xmlWriter != null) {
            _xmlWriter.WriteAttributeString(attribute, value);
        }
        else {
            _writer.WriteLine("<h{2}><center>{0} {1} </center></h{2}>", attribute, value, level);
        }
    }

    public void BeginTable(string caption, int colspan, string xmlCaption) {
        if (_xmlWriter != null) {
            _xmlWriter.WriteStartElement(xmlCaption);
            _xmlAttributes = null;  // reset until SetXmlAttributes() call
        }
        else {
            _writer.WriteLine();
            _writer.WriteLine();
            _writer.WriteLine("<p><p><p><p><p>");
            _writer.WriteLine("<table border=\"1\" cellspacing=\"0\" cellpadding=\"3\">");
            // Caption row spanning colspan columns.
            _writer.WriteLine("<tr> <th colspan=\"{0}\">{1}</th> </tr>", colspan, caption);
        }
    }

    public void SetXmlAttributes(string[] attributes) {
        _xmlAttributes = attributes;
    }

    public void TableHeader(string[] columns) {
        if (_xmlWriter != null)
            return;

        _writer.Write("<tr>");
        foreach (string column in columns) {
            // A column such as "<2>Sizes" becomes a header cell "Sizes" spanning two columns.
            if (column.Length > 3 && column[0] == '<') {
                int p = column.IndexOf('>');
                string c = column.Substring(1, p-1);
                _writer.Write("<th colspan=\"{1}\">{0}</th>", column.Substring(p + 1), c);
            }
            else {
               _writer.Write("<th>{0}</th>", column);
            }
        }
        _writer.WriteLine("</tr>");
    }

    public void EndTable() {
        if (_xmlWriter != null) {
            _xmlWriter.WriteEndElement();
        }
        else {
            _writer.WriteLine("</table>");
            _writer.WriteLine();
        }
    }

    public void BeginRow(string element) {
        if (_xmlWriter != null) {
            _xmlWriter.WriteStartElement(element);
            _xmlSeq = 0;
        }
        else {
            _writer.Write("<tr>");
        }
    }

    public void EndRow() {
        if (_xmlWriter != null) {
            _xmlWriter.WriteEndElement();
        }
        else {
            _writer.WriteLine("</tr>");
        }
    }

    /// <summary>
    /// Same as AddData in XML mode; in HTML it right-aligns any value with no number formatting.
    /// </summary>
    public void AddDataR(object obj) {
        if (_xmlWriter != null) {
            if (_xmlAttributes != null) {
                string value = obj.ToString();
                // Empty and "0" values are not written, but the index still advances so later
                // values keep their names.
                if (value != "" && value != "0")
                    _xmlWriter.WriteAttributeString(_xmlAttributes[_xmlSeq], value);
                _xmlSeq++;
            }
        }
        else {
            _writer.Write("<td align=\"right\">");
            _writer.Write(obj);
            _writer.Write("</td> ");
        }
    }

    public void AddData(object obj) {
        if (_xmlWriter != null) {
            if (_xmlAttributes != null) {
                string value = obj.ToString();
                // More cells than names in one row runs past the array and throws.
                if (value != "" && value != "0")
                    _xmlWriter.WriteAttributeString(_xmlAttributes[_xmlSeq], value);
                _xmlSeq++;
            }
        }
        else {
            // int, long and uint are right-aligned with group separators, e.g. 1234567 as
            // 1,234,567 under an English culture; all other types are written as is.
            if (obj is int || obj is long  || obj is uint) {
                _writer.Write("<td align=\"right\">");
                _writer.Write("{0:N0}", obj);
            }
            else {
                _writer.Write("<td>");
                _writer.Write(obj);
            }
            _writer.Write("</td> ");
        }
    }
}

/// <summary>
/// Links a counted name to the report column its count is added to.
/// </summary>
class Pair {
    public Pair(string name, int col) {
        m_name = name;
        m_col = col;
    }

    public string m_name;
    public int m_col;
}

/// <summary>
/// Hash table that sums counts per key; unknown keys are added to the "Other" bucket.
/// </summary>

class HashtableExt {
    public HashtableExt() {
        m_missing = new Hashtable();
        m_hash = new Hashtable();
        m_def = new System.Collections.Generic.List<Pair>();
        m_max = 0;
    }

    /// <summary>
    /// Hashtable.Add throws on a duplicate name; the largest column sets how many cells Report
    /// writes.
    /// </summary>
    public void AddItem(string name, int col) {
        m_hash.Add(name, 0);
        m_def.Add(new Pair(name, col));
        m_max = Math.Max(m_max, col);
    }

    /// <summary>
    /// Unknown keys are summed under their own name in m_missing and added to the "Other" total, so
    /// "Other" must be registered with AddItem first or casting its missing value fails.
    /// </summary>
    public void Count(string key, int s) {
        object val = m_hash[key];
        if (val == null) {
            object o = m_missing[key];
            if (o == null)
                m_missing[key] = s;
            else
                m_missing[key] = (int)o + s;

            key = "Other";
            val = m_hash[key];
        }
        m_hash[key] = (int)val + s;
    }

    public void Report(Reporter writer) {
        // One cell per column from 0 to m_max. Example: Path at 0, Glyphs and Canvas at 1 gives
        // cells Path and Glyphs+Canvas; a column with no names gives 0.
        for (int c = 0; c <= m_max; c++) {
            int n = 0;
            for (int i = 0; i < m_def.Count; i++) {
                if (m_def[i].m_col == c) {
                    n += (int)m_hash[m_def[i].m_name];
                }
            }
            writer.AddData(n);
        }
    }

    /// <summary>
    /// The copy shares m_def and gets its own count table; boxed int values make counts
    /// independent, and its m_missing starts empty.
    /// </summary>
    public HashtableExt Clone() {
        HashtableExt h = new HashtableExt();
        h.m_def  = m_def;
        h.m_hash = m_hash.Clone() as Hashtable;
        h.m_max  = m_max;
        return h;
    }

    public void DumpMissing() {
            foreach (string s in m_missing.Keys) {
                Console.Write(s + " " + m_missing[s] + ", ");
            }
    }

    private Hashtable m_missing;
    private Hashtable m_hash;
    private System.Collections.Generic.List<Pair> m_def;
    private int m_max;
}

class Utility {
    /// <summary>
    /// Parent path: "/a/b.xml" gives "/a"; a path with no '/' comes back unchanged.
    /// </summary>
    public static string Up(string path) {
            int p = path.LastIndexOf('/');
            if (p >= 0)
                path = path.Substring(0, p);
            return path;
    }

    /// <summary>
    /// Text after the last sep: "image/vnd.ms-photo" with '-' gives "photo"; without sep the whole
    /// string is returned.
    /// </summary>
    public static string Keyword(string s, char sep) {
        int p = s.LastIndexOf(sep);
        if (p >= 0)
            s = s.Substring(p + 1);
        return s;
    }

    /// <summary>
    /// XORs the first 32 bytes of fontData with the GUID bytes in reverse order, using the same 16
    /// bytes for 0-15 and 16-31; being an XOR, it also undoes itself. fontData must hold at least
    /// 32 bytes.
    /// </summary>
    public static void ObfuscateData(byte[] fontData, Guid guid) {
        /* 
         * Convert the GUID to a byte[]
         */
        byte[] guidBytes = new byte[16];

        // get the GUID bytes
        string s = guid.ToString("N");
        // Bytes follow the 32-digit "N" string in reading order, not the order Guid.ToByteArray
        // gives.
        for (int i = 0; i < guidBytes.Length; i++) {
            guidBytes[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
        }

        /* 
         * Point to the start of the font data
         * and mask the first 32 bytes in the font.The hard map between a bytes in 
         * the GUID and the 32 byte ranges as peer their position in the string 
         * representaion of the GUID: 
         *      97 37 64 d3 - 16 b1 - 48 d4 - 8b 57 d1 de c6 16 95 02
         *      <--- 0 - 3 -><-4- 5 -><-6- 7 -><- 8 ... 15 ------->
         *      
         * GUID Strings are in form: c5723777d3644d9497f4b1c4e2fdab5c
         *      
         * Note: The Font data bytes are XOR'den with the *reverse* of the GUID bytes and
         *       the function automatically takes care of reversing the guidBytes
         */
        for (int i = 0; i < 2; i++) {
            for (int j = 0; j < 16; j++) {
                // Example: fontData[0] and fontData[16] are both XORed with guidBytes[15], the
                // last two hex digits.
                fontData[j + i * 16] ^= guidBytes[15 - j];
            }
        }
    }

    /// <summary>
    /// Copies input to output and closes output. Only the first buffer is checked: if its first
    /// four bytes differ from 00 01 00 00 and fontname, cut at its first '.', is a 36-character
    /// hyphenated GUID, its first 32 bytes are unmasked before writing.
    /// </summary>
    public static void CopyStream(Stream input, Stream output, string fontname) {
        byte[] buffer = new byte[4096];
        long size = input.Length;
        bool first = true;
        for (; size > 0; size -= Math.Min(1024, size)) {
            int n = input.Read(buffer, 0, (int) Math.Min(4096, size));
            if (first) {
                if (buffer[0] != 0 || buffer[1] != 1 || buffer[2] != 0 || buffer[3] != 0) {
                    if (fontname != null) {
                        int p = fontname.IndexOf('.');
                        if (p >= 0) {
                            fontname = fontname.Substring(0, p);
                        }

                        if (fontname.Length == 36) {
                            ObfuscateData(buffer, new Guid(fontname));
                        }
                    }
                }
                first = false;
            }
            if (n > 0) 
                output.Write(buffer, 0, n);
        }
        output.Close();
    }
}

/// <summary>
/// Image usage counting and image resource report.
/// </summary>

class ImageUsage {
    /// <summary>
    /// Counts references per last path segment, matching the key DumpImageResource builds from part
    /// URIs; case is kept, unlike font keys.
    /// </summary>
    public void AnalyzeImageUsage(string uri) {
        uri = Utility.Keyword(uri, '/');

        object o = _imageusage[uri];
        if (o is int) {
            _imageusage[uri] = (int)o + 1;
        }
        else {
            _imageusage[uri] = 1;
        }
    }

    /// <summary>
    /// Counts distinct Bgra32 colours up to 257 and reports the first pixel and the alpha range
    /// over all pixels.
    /// </summary>
    private int UniqueColor(BitmapImage bmp, int width, int height, 
                            ref uint first, ref byte minAlpha, ref byte maxAlpha) {
        Hashtable h = new Hashtable();
        uint[] pixels = new uint[width * height];

        System.Windows.Media.Imaging.FormatConvertedBitmap convertedBitmap 
                    = new System.Windows.Media.Imaging.FormatConvertedBitmap();
        convertedBitmap.BeginInit();
        convertedBitmap.Source = bmp;
        convertedBitmap.DestinationFormat = System.Windows.Media.PixelFormats.Bgra32;
        convertedBitmap.EndInit();
        convertedBitmap.CopyPixels(new System.Windows.Int32Rect(0, 0, width, height), pixels, width * 4, 0);

        // The top-left pixel; read from Bgra32 as a little-endian uint it is 0xAARRGGBB, so "X8"
        // prints ARGB.
        first = pixels[0];
        minAlpha = 255;
        maxAlpha = 0;

        int px = width*height;
        int cv = 0;
        bool exceeded = false;
        for (int p = 0; p < px; p++) {
            uint color = pixels[p];
            // Alpha is the high byte of that uint.
            byte alpha = (byte)(pixels[p] >> 24);
            if (alpha < minAlpha)
                minAlpha = alpha;
            if (alpha > maxAlpha)
                maxAlpha = alpha;
            // After 257 distinct colours the set stops growing, so the result is at most 257,
            // while alpha keeps covering every pixel.
            if (!exceeded && h[color] == null) {
                h[color] = 1;

                cv++;
                if (cv > 256) {
                    exceeded = true;
                }
            }
        }
        return cv;
    }

    /// <summary>
    /// Generate table of image resources in the package
    /// </summary>

    public void DumpImageResource(System.IO.Packaging.Package package, Reporter _writer, CZipInfo zip) {
        Console.Write("  Generate Image Resource Table .");

        System.IO.Packaging.PackagePartCollection parts = package.GetParts();
        int imagecnt = 0;
        long imagesize = 0;
        long imagesizeZ = 0;
        int onecolor = 0;
        int usagecnt = 0;
        _writer.BeginTable("Image Resources", 12, "ImageTable");
        string[] attributes = new string[] 
        {
            "ImageUri", 
            "Compession", 
            "Type", 
            "Size", 
            "CompSize", 
            "Crc32", 
            "Width", 
            "Height", 
            "Format", 
            "Resolution", 
            "Usage", 
            "Color", 
        };
        _writer.TableHeader(attributes);
        _writer.SetXmlAttributes(attributes);
        foreach (System.IO.Packaging.PackagePart part in parts) {
            string mt = Utility.Keyword(part.ContentType, '-');
            // "image/png" has no '-' and stays whole, passing StartsWith; "image/vnd.ms-photo"
            // gives "photo".
            if (mt.StartsWith("image") || mt == "photo") {
                System.IO.Stream stream = part.GetStream();
                Console.Write('.');
                imagecnt++;
                imagesize += stream.Length;
                _writer.BeginRow("Image");
                _writer.AddData(part.Uri);
                _writer.AddData(part.CompressionOption);
                _writer.AddData(mt);
                _writer.AddData(stream.Length);
                CRawStreamInfo rsi = zip.Query(part.Uri.ToString());
                if (rsi != null) {
                    _writer.AddData(rsi.m_compressedSize);
                    _writer.AddData(rsi.m_crc32.ToString("X8"));
                    imagesizeZ += rsi.m_compressedSize;
                }
                else {
                    _writer.AddData("");
                    _writer.AddData("");
                }
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                // Keeps the stored pixel format so the Format column shows it rather than a
                // converted one.
                bmp.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bmp.StreamSource = stream;
                bmp.EndInit();
                _writer.AddData(bmp.PixelWidth);
                _writer.AddData(bmp.PixelHeight);
                _writer.AddData(bmp.Format.ToString() + " " + bmp.Format.BitsPerPixel + " bpp");
                _writer.AddData(bmp.DpiX.ToString("N0") + " x " + bmp.DpiY.ToString("N0"));
                string url = Utility.Keyword(part.Uri.ToString(), '/');
                object used = _imageusage[url];
                if (used != null) {
                    usagecnt += (int)used;
                    _writer.AddData(used);
                }
                else {
                    _writer.AddData("");
                }
                uint first = 0;
                byte minAlpha = 255;
                byte maxAlpha = 0;
                int no = UniqueColor(bmp, bmp.PixelWidth, bmp.PixelHeight, ref first, ref minAlpha, ref maxAlpha);
                string hex = "";
                // Color cell: "#AARRGGBB" for one colour, the count up to 256, empty above that,
                // followed by the alpha range.
                if (no == 1) {
                    hex += "#" + first.ToString("X8");
                    onecolor++;
                }
                else if (no <= 256) {
                    hex += no;
                }
                _writer.AddData(hex + " [" + minAlpha + " .. " + maxAlpha + "]");
                stream.Close();
                _writer.EndRow();
            }
        }
        // Twelve cells line up with attributes: totals under Size, CompSize and Usage, and the
        // single-colour image count under Color.
        _writer.BeginRow("Image");
        _writer.AddData("Summary");
        _writer.AddData("");
        _writer.AddData("");
        _writer.AddData(imagesize);
        _writer.AddData(imagesizeZ);
        _writer.AddData("");
        _writer.AddData("");
        _writer.AddData("");
        _writer.AddData("");
        _writer.AddData("");
        _writer.AddData(usagecnt);
        _writer.AddData(onecolor);
        _writer.EndRow();
        _writer.TableHeader(attributes);
        _writer.EndTable();
        Console.WriteLine();
    }

    Hashtable _imageusage = new Hashtable();
} // class ImageUsage
} // namespace
