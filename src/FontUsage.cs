/*
 * Builds the font resource table of an XPS report and collects the per-font character usage shown
 * in it. AnalyzeFontUsage has to run over the glyph text before DumpFontResource, because the
 * Elements and Chars columns come from the shared _fontusage table, keyed by the lowercase last
 * path segment of the font URI. For each font part, DumpFontResource also takes compressed size
 * and CRC from the CZipInfo. It then writes the part to a temporary file so GlyphTypeface can
 * report its glyph count and family and face names.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows.Media;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;

namespace XpsPerformance {

class FontUsage {
    /// <summary>
    /// Generate table of font resources in the package
    /// </summary>

    public void DumpFontResource(System.IO.Packaging.Package package, Reporter _writer, CZipInfo zip, bool decodeFont) {
        Console.Write("  Generate Font Resource Table .");

        System.IO.Packaging.PackagePartCollection parts = package.GetParts();
        // Ten columns, matching the attributes array; in XML mode the same strings become
        // attribute names.
        _writer.BeginTable("Font Resources", 10, "FontTable");
        string[] attributes = new string[]  {
            "FontUri", 
            "Compression",
            "Type", 
            "Size", 
            "CompSize", 
            "Crc32", 
            "Elements", 
            "Chars", 
            "Glyphs", 
            "Typeface"
        };
        _writer.TableHeader(attributes);
        // SetXmlAttributes has to follow BeginTable, which clears the names; TableHeader writes
        // nothing in XML mode.
        _writer.SetXmlAttributes(attributes);
        int fontcnt = 0;
        long fontsize = 0;
        long fontsizeZ = 0;
        foreach (System.IO.Packaging.PackagePart part in parts) {
            // Content type suffix after the last '-', e.g. "application/vnd.ms-opentype" gives
            // "opentype".
            string mt = Utility.Keyword(part.ContentType, '-');
            if (mt == "opentype" || mt == "font" || mt == "fontdata") { 
                Stream stream = part.GetStream();
                Console.Write('.');
                fontcnt++;
                fontsize += stream.Length;
                _writer.BeginRow("Font");
                _writer.AddData(part.Uri);
                _writer.AddData(part.CompressionOption);
                _writer.AddData(mt);
                _writer.AddData(stream.Length);
                // Only matches when the ZIP entry name equals the part URI string.
                CRawStreamInfo rsi = zip.Query(part.Uri.ToString());
                if (rsi != null) {
                    _writer.AddData(rsi.m_compressedSize);
                    _writer.AddData(rsi.m_crc32.ToString("X8"));
                    fontsizeZ += rsi.m_compressedSize;
                }
                else {
                    _writer.AddData("");
                    _writer.AddData("");
                }
                // Same key form as AnalyzeFontUsage, so fonts with the same file name in different
                // folders share one entry.
                string url = Utility.Keyword(part.Uri.ToString(), '/').ToLower();
                FontInfo r = _fontusage[url] as FontInfo;
                if (r != null) {
                    int cl = r.charlist.Count;
                    string v = cl.ToString();
                    // A single distinct character is shown with its code, e.g. "1[65]" for 'A'.
                    if (cl == 1) {
                        v = v + "[" + (int)r.charlist[0] + "]";
                    }
                    _writer.AddData(r.elements);
                    _writer.AddData(v);
                }
                else {
                    _writer.AddData("");
                    _writer.AddData("");
                }
                string fontFile = null;
                string fullName = null;
                try {
                    // Create a file from the font stream, it is removed later unless decodeFont is set
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    Guid g = Guid.NewGuid();
                    // A GUID name keeps temporary files apart; the file goes to the current
                    // directory.
                    fontFile = Environment.CurrentDirectory + "\\" + g + ".ttf";
                    Stream tempstream = new System.IO.FileStream(fontFile, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    // CopyStream closes tempstream, so the file is complete before GlyphTypeface
                    // opens it; url is passed so GUID-named fonts get unmasked.
                    Utility.CopyStream(stream, tempstream, url);
                    GlyphTypeface glyph = new GlyphTypeface(new Uri(fontFile, UriKind.Absolute));
                    CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
                    fullName = glyph.FamilyNames[ci] + " " + glyph.FaceNames[ci];
                    _writer.AddData(glyph.GlyphCount);
                    _writer.AddData(fullName);
                }
                catch (Exception e) {
                    // On failure the Glyphs and Typeface cells are left out of this row.
                    Console.WriteLine("{0}: {1}", part.Uri, e.Message);
                }
                finally {
                    // Once the file was named, it is deleted here unless decodeFont asks to keep
                    // it, even when loading failed.
                    if (fontFile != null) {
                        if (decodeFont) {
                            Console.Write("\r\n    " + fullName + " written to " + fontFile);
                        }
                        else {
                            File.Delete(fontFile);
                        }
                    }
                }

                stream.Close();
                _writer.EndRow();
            }
        }
        // The summary row fills only the first five columns, with totals under Size and CompSize.
        _writer.BeginRow("Font");
        _writer.AddData("Summary");
        _writer.AddData("");
        _writer.AddData("");
        _writer.AddData(fontsize);
        _writer.AddData(fontsizeZ);
        _writer.EndRow();
        // Repeats the header at the bottom of the HTML table.
        _writer.TableHeader(attributes);
        _writer.EndTable();
        Console.WriteLine();
    }

    class FontInfo {
        public List<char> charlist;
        public int elements;
    }

    /// <summary>
    /// Each call counts one element and merges its distinct characters; with null text nothing is
    /// recorded.
    /// </summary>
    public void AnalyzeFontUsage(string uri, string unicode) {
        uri = Utility.Keyword(uri, '/');
        if (unicode == null)
            return;
        uri = uri.ToLower();
        FontInfo u = _fontusage[uri] as FontInfo;
        if (u == null) {
            u = new FontInfo();
            u.charlist = new List<char>();
            _fontusage[uri] = u;
        }

        for (int i = 0; i < unicode.Length; i++) {
            char c = unicode[i];
            // Contains is a linear search, so cost grows with text length times distinct
            // characters; the list keeps first-seen order.
            if (!u.charlist.Contains(c)) {
                u.charlist.Add(c);
            }
        }

        u.elements++;
    }

    Hashtable _fontusage = new Hashtable();
} // class FontUsage
} // namespace
