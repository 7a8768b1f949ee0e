/*
 * Produces a statistics report, as HTML or XML, for an XPS file, which is a ZIP-based package.
 * Main reads the switches and hands the file name to Analysis. Analysis first walks the raw ZIP
 * structure through _zipInfo, then opens the same stream as a Package and writes four things in
 * order: the container summary, an optional per-part table, the fixed-page table, and then the
 * font and image sections. GenerateSummaryTable must run first, because it sets _sumCompressed and
 * _sumUncompressed, which every later Percent column divides by. It also sets the AcquiredByPart
 * flag on each ZIP stream that a part matched. While pages are scanned, _fontUsage and _imageUsage
 * collect the font and image references that they dump at the end.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows.Markup;
using System.Xml;
using System.Collections;


namespace XpsPerformance
{
    class XpsStatistics
    {
        /// <summary>
        /// Bit set in a ZIP stream's m_flags once a package part has been matched to it. The
        /// summary table then lists each stream without this bit as a row of its own.
        /// </summary>
        private const uint AcquiredByPart = 1u;

        /// <summary>
        /// Filled while pages are scanned, or in the case of _zipInfo by ParseZipPackage, and read
        /// by every table generator. One instance therefore analyses one file.
        /// </summary>
        private ImageUsage _imageUsage = new ImageUsage();
        private FontUsage _fontUsage   = new FontUsage();
        private CZipInfo  _zipInfo     = new CZipInfo();

        Package     _package;
        Reporter    _writer;
        FileInfo    _fi;
        /// <summary>
        /// Running element and attribute tallies for the whole document. Each is created from the
        /// first page's fresh table and then added to on every page, so the summary row shows
        /// totals across all pages.
        /// </summary>
        HashtableExt _hash_ele;
        HashtableExt _hash_attr;
        /// <summary>
        /// Number of raw ZIP streams, counted in GenerateSummaryTable.
        /// </summary>
        int _count;
        /// <summary>
        /// Totals over all ZIP streams plus the bytes of ZIP structure that lie outside any stream,
        /// so the whole file adds up to 100 %. They accumulate and are never reset.
        /// </summary>
        long _sumUncompressed;
        long _sumCompressed;

        /// <summary>
        /// Writes one row for a page or resource-dictionary part: its URI, its length, its ZIP
        /// data, its compression option, then its element counts and attribute byte counts. The two
        /// ref totals are added to for the table's summary row.
        /// </summary>
        void DumpFixedPage(PackagePart part, ref long sumUncompressedSize, ref long sumCompressedSize)
        {
            // One dot of console progress per page.
            Console.Write('.');

            _writer.BeginRow("Page");
            Stream stream = part.GetStream();
            sumUncompressedSize += stream.Length;
            _writer.AddData(part.Uri);
            _writer.AddData(stream.Length);

            // When no ZIP stream matches the part URI, three blank cells keep the later columns
            // aligned, and the compressed total is not added to.
            CRawStreamInfo csi = _zipInfo.Query(part.Uri.ToString());
            if (csi == null)
            {
                _writer.AddData("");
                _writer.AddData("");
                _writer.AddData("");
            }
            else
            {
                _writer.AddData(csi.m_compressedSize);
                _writer.AddData(csi.m_pieces);
                // The CRC is printed as eight upper-case hex digits.
                _writer.AddData(csi.m_crc32.ToString("X8"));
                sumCompressedSize += csi.m_compressedSize;
            }
            _writer.AddData(part.CompressionOption);

            // With a null XmlResolver, no external DTDs or entities named in the page markup are
            // fetched.
            System.Xml.XmlReader reader =
                new System.Xml.XmlTextReader(stream) { XmlResolver = null };
            // Maps names to column groups. Names that share an index add into one column, so
            // LinearGradientBrush and RadialGradientBrush both count under "GB" (3). Indices 0–10
            // are the 11 element columns of the table header.
            HashtableExt hash_ele = new HashtableExt();
            hash_ele.AddItem("Glyphs",                  0);
            hash_ele.AddItem("Path",                    1);
            hash_ele.AddItem("SolidColorBrush",         2);
            hash_ele.AddItem("LinearGradientBrush",     3);
            hash_ele.AddItem("RadialGradientBrush",     3);
            hash_ele.AddItem("ImageBrush",              4);
            hash_ele.AddItem("VisualBrush",             5);
            hash_ele.AddItem("Path.Fill",               6);
            hash_ele.AddItem("Glyphs.Fill",             6);
            hash_ele.AddItem("Path.OpacityMask",        7);
            hash_ele.AddItem("Glyphs.OpacityMask",      7);
            hash_ele.AddItem("Canvas.OpacityMask",      7);
            hash_ele.AddItem("ImageBrush.Transform",    8);
            hash_ele.AddItem("MatrixTransform",         8);
            hash_ele.AddItem("Canvas",                  9);
            hash_ele.AddItem("Other",                   10);
            if (_hash_ele == null)
            {
                _hash_ele = hash_ele.Clone();
            }

            // Attribute groups 0–9 line up with the 10 attribute columns. All the glyph-run
            // attributes (index 1) add into the single "Glyph" column.
            HashtableExt hash_attr = new HashtableExt();
            hash_attr.AddItem("Data",                       0);
            hash_attr.AddItem("Indices",                    1);
            hash_attr.AddItem("UnicodeString",              1);
            hash_attr.AddItem("FontUri",                    1);
            hash_attr.AddItem("FontRenderingEmSize",        1);
            hash_attr.AddItem("StyleSimulations",           1);
            hash_attr.AddItem("OriginX",                    1);
            hash_attr.AddItem("OriginY",                    1);
            hash_attr.AddItem("BidiLevel",                  1);
            hash_attr.AddItem("Fill",                       2);
            hash_attr.AddItem("Clip",                       3);
            hash_attr.AddItem("Stroke",                     4);
            hash_attr.AddItem("StrokeStartLineCap",         4);
            hash_attr.AddItem("StrokeLineJoin",             4);
            hash_attr.AddItem("StrokeThickness",            4);
            hash_attr.AddItem("StrokeEndLineCap",           4);
            hash_attr.AddItem("StrokeMiterLimit",           4);
            hash_attr.AddItem("StrokeDashCap",              4);
            hash_attr.AddItem("StrokeDashArray",            4);
            hash_attr.AddItem("StrokeDashOffset",           4);
            hash_attr.AddItem("Viewport",                   5);
            hash_attr.AddItem("TileMode",                   5);
            hash_attr.AddItem("ViewboxUnits",               5);
            hash_attr.AddItem("ViewportUnits",              5);
            hash_attr.AddItem("ImageSource",                5);
            hash_attr.AddItem("Viewbox",                    5);
            hash_attr.AddItem("Color",                      6);
            hash_attr.AddItem("Name",                       7);
            hash_attr.AddItem("FixedPage.NavigateUri",      7);
            hash_attr.AddItem("AutomationProperties.HelpText", 7);
            hash_attr.AddItem("x:Key",                      7);
            hash_attr.AddItem("Matrix",                     8);
            hash_attr.AddItem("RenderTransform",            8);
            hash_attr.AddItem("Transform",                  8);
            hash_attr.AddItem("Other",                      9);
            if (_hash_attr == null)
            {
                _hash_attr = hash_attr.Clone();
            }

            while (!reader.EOF)
            {
                // The reader starts at a node of type None, so the first pass only reaches Read.
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Elements are matched by LocalName, which has no prefix. Attributes below are
                    // matched by Name, which keeps any prefix, so that "x:Key" can match.
                    hash_ele.Count(reader.LocalName, 1);
                    _hash_ele.Count(reader.LocalName, 1);

                    if (reader.HasAttributes)
                    {
                        while (reader.MoveToNextAttribute())
                        {
                            string name  = reader.Name;
                            string value = reader.Value;
                            if (name == "FontUri")
                            {
                                // GetAttribute reads UnicodeString from the same element while the
                                // reader sits on the FontUri attribute. It yields null when the
                                // element has none.
                                _fontUsage.AnalyzeFontUsage(value, reader.GetAttribute("UnicodeString"));
                            }
                            else if (name == "ImageSource")
                            {
                                _imageUsage.AnalyzeImageUsage(value);
                            }
                            // Adds an approximate byte cost rather than 1: name length + value
                            // length + 5. For example, Fill="#FF000000" adds 4 + 9 + 5 = 18 bytes
                            // to the "Fill" column.
                            hash_attr.Count(name, name.Length + value.Length + 5);
                            _hash_attr.Count(name, name.Length + value.Length + 5);
                        }
                    }
                }
                // Read continues into the element's content even though the reader was left on its
                // last attribute.
                reader.Read();
            }
            reader.Close();

            // The element groups are reported before the attribute groups, matching the header
            // order.
            hash_ele.Report(_writer);
            hash_attr.Report(_writer);
            _writer.EndRow();
        }

        /// <summary>
        /// Lists every page referenced from a FixedDocument part, plus every remote resource
        /// dictionary, then adds a summary row that carries the document-wide tallies.
        /// </summary>
        void GenerateFixedPageTable(long fileSize)
        {
            Console.Write("  Generate FixedPage/Remote Resource Dictionary Table .");

            // 27 columns in all: 6 of part data, 11 element groups and 10 attribute groups. The
            // "<11>" and "<10>" headers above span those groups.
            string[] Headers = new string[] {
                    "Page",     "Size",     "CompSize", "Piece",    "Crc32",    "Compression",
                    "Glyphs",   "Path",     "SB",       "GB",       "IB",       "VB",
                    "Fill",     "oMask",    "Trans",    "Canvas",   "Other",
                    "Data",     "Glyph",    "Fill",     "Clip",     "Stroke",   "IB",
                    "Color",    "Name",     "Trans",    "Other"
                };

            _writer.BeginTable("FixedPages / Remote Resource Dictionary", Headers.Length, "PageTable");
            _writer.TableHeader(new string[] {"", "", "", "", "", "", "<11>Elements", "<10>Attributes (bytes)" });
            _writer.TableHeader(Headers);

            _writer.SetXmlAttributes(new string[] {
                "PageUri",      "Size",     "CompSize", "Piece",    "Crc32",    "Compression",
                "elm_Glyphs",   "elm_Path", "elm_SB",   "elm_GB",   "elm_IB",   "elm_VB",
                "elm_Fill",     "elm_oMask","elm_Trans","elm_Canvas","elm_Other",
                "siz_Data",     "siz_Glyph","siz_Fill", "siz_Clip", "siz_Stroke","siz_IB",
                "siz_Color",    "siz_Name", "siz_Trans","siz_Other"
                });

            PackagePartCollection parts = _package.GetParts();

            long sumUncompressedSize = 0;
            long sumCompressedSize = 0;

            foreach (PackagePart part in parts)
            {
                // Parts whose content-type keyword is "fixeddocument+xml" are read for PageContent
                // entries, and each entry's page part is dumped in document order.
                string Keyword = Utility.Keyword(part.ContentType, '-');
                if (Keyword == "fixeddocument+xml")
                {
                    System.Xml.XmlReader reader =
                        new System.Xml.XmlTextReader(part.GetStream()) { XmlResolver = null };
                    while (!reader.EOF)
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element &&
                            reader.LocalName == "PageContent")
                        {
                            // Source may be relative to the FixedDocument part, so it is made
                            // rooted before lookup. Package.GetPart throws when no part has that
                            // URI.
                            string s = ResolvePath(reader.GetAttribute("Source"), part.Uri);
                            PackagePart new_part = _package.GetPart(new Uri(s, UriKind.Relative));
                            DumpFixedPage(new_part, ref sumUncompressedSize, ref sumCompressedSize);
                        }
                        reader.Read();
                    }
                    reader.Close();
                }
                else if (Keyword == "resourcedictionary+xml")
                {
                    // Dump Remote Resource Dictionary
                    DumpFixedPage(part, ref sumUncompressedSize, ref sumCompressedSize);
                }
            }

            // The "Summary" row has three blanks in the Piece, Crc32 and Compression cells. Its
            // element and attribute cells come from the document-wide tables.
            _writer.BeginRow("Page");
            _writer.AddData("Summary");
            _writer.AddData(sumUncompressedSize);
            _writer.AddData(sumCompressedSize);
            _writer.AddData("");
            _writer.AddData("");
            _writer.AddData("");
            
            Console.WriteLine();
            // The tables stay null when no page or dictionary was dumped. In that case the summary
            // row ends after its six leading cells.
            if (_hash_ele != null)
            {
                _hash_ele.Report(_writer);
                Console.Write("    Other elements: ");
                _hash_ele.DumpMissing();
                Console.WriteLine();
            }

            if (_hash_attr != null )
            {
                _hash_attr.Report(_writer);
                Console.Write("    Other attributes: ");
                _hash_attr.DumpMissing();
                Console.WriteLine();
            }

            _writer.EndRow();
            // The header is repeated below the table so that long tables stay readable.
            _writer.TableHeader(Headers);
            _writer.EndTable();
        }

        /// <summary>
        /// The division is done in double, so a zero divisor does not throw. The result has two
        /// decimals, as when 250 of 1000 gives "25.00 %".
        /// </summary>
        String Percent(long mul, long div)
        {
            return (mul * 100.0 / div).ToString("N2") + " %";
        }
        /// <summary>
        /// One row of the optional part table. The caller passes the content type as count, and
        /// since that is not an Int32 the divisor is 1, so the two Average cells equal the sizes.
        /// </summary>
        void WritePartSummary(
            object key, 
            object count,
            object piececount,
            long uncompressedSize,
            long compressedSize
        )
        {
            // Only an Int32 count divides the sizes. Other values, such as the empty string of the
            // "ZIP Structure" row, leave the average equal to the total.
            int divisor = (count is Int32 )? (int)count : 1;
            _writer.BeginRow("Part");
            _writer.AddData(key);
            _writer.AddData(count);
            _writer.AddData(piececount);
            _writer.AddData(uncompressedSize);
            _writer.AddDataR(Percent( uncompressedSize, _sumUncompressed));
            _writer.AddData(uncompressedSize / divisor);
            _writer.AddData(compressedSize);
            _writer.AddDataR(Percent(compressedSize, _sumCompressed));
            _writer.AddData(compressedSize / divisor);
            // The last column is the share of bytes saved: 1000 uncompressed and 250 compressed
            // give "75.00 %". Stored data, where the two sizes are equal, gives "0.00 %".
            _writer.AddDataR(Percent( uncompressedSize - compressedSize, uncompressedSize));
            _writer.EndRow();
        }
        /// <summary>
        /// One row of the container summary: a content-type group, an unmatched ZIP stream, the ZIP
        /// overhead, or the grand total. Shares are taken against the file-wide sums.
        /// </summary>
        void WriteCategorySummary(
            object key, 
            object count,
            object piececount,
            long uncompressedSize,
            long compressedSize
        )
        {
            int divisor = (count is Int32 )? (int)count : 1;
            _writer.BeginRow("ContentType");
            _writer.AddData(key);
            _writer.AddData(count);
            _writer.AddData(piececount);
            _writer.AddData(uncompressedSize);
            _writer.AddDataR(Percent( uncompressedSize, _sumUncompressed));
            _writer.AddData(uncompressedSize / divisor);
            _writer.AddData(compressedSize);
            _writer.AddDataR(Percent(compressedSize, _sumCompressed));
            _writer.AddData(compressedSize / divisor);
            _writer.AddDataR(Percent( uncompressedSize - compressedSize, uncompressedSize));
            _writer.EndRow();
        }

        /// <summary>
        /// Must run before the other tables, since it sets the file-wide sums and marks which ZIP
        /// streams belong to parts.
        /// </summary>
        void GenerateSummaryTable(Package package, long packageLength)
        {
            Console.WriteLine("  Generate Container Summary Table.");
            _writer.BeginTable("Container Summary", 10, "SummaryTable");
            _writer.TableHeader(new string[] {"Type", "Count", "Piece", "<3>Uncompressed", "<3>Compressed", "Compression"});
            _writer.TableHeader(new string[] { "", "", "", "Size", "Percent", "Average", "Size", "Percent", "Average", ""});
            _writer.SetXmlAttributes(new string[]{
            "Type",       "Count",       "Piece",
       "OrgSize",     "OrgPercent",     "OrgAverage",
      "CompSize",    "CompPercent",    "CompAverage",
            "CompressionRatio"});

            // count totals the pieces of all streams for the final row. _count and the two sums
            // take in every stream.
            int count = 0;
            foreach (DictionaryEntry entry in _zipInfo.m_RawStreamInfos)
            {
                CRawStreamInfo csi = entry.Value as CRawStreamInfo;
                count += csi.m_pieces;
                _count++;
                _sumCompressed   += csi.m_compressedSize;
                _sumUncompressed += csi.m_uncompressedSize;
            }

            // Bytes of the file that lie in no stream's compressed data are treated as ZIP
            // overhead. A 1000-byte file whose streams hold 900 compressed bytes gives 100. That
            // amount is added to both sums, as it is neither compressed nor expanded.
            long ziplength = packageLength - _sumCompressed;
            _sumCompressed   += ziplength;
            _sumUncompressed += ziplength;

            PackagePartCollection parts = package.GetParts();

            Hashtable ht_partInfo = new Hashtable();

            foreach (PackagePart part in parts)
            {
                string key = Utility.Keyword(part.ContentType, '-');
                // All image and photo types fall into one "image" group.
                if( key.StartsWith("image") || key.StartsWith("photo")) key = "image";
                
                PartInfo partInfo = ht_partInfo[key] as PartInfo;
                if (partInfo == null)
                {
                    partInfo = new PartInfo();
                    ht_partInfo[key] = partInfo;
                }

                // The decoded stream length is the uncompressed size. It is counted even when no
                // ZIP stream matches.
                Stream partStream = part.GetStream();
                long uncompressedSize = partStream.Length;
                partStream.Close();
                
                partInfo.count++;
                partInfo.uncompressedSize += uncompressedSize;

                // A part without a matching ZIP stream still adds to its group's count and
                // uncompressed size, but adds no compressed size or pieces, and is reported on the
                // console.
                CRawStreamInfo csi = _zipInfo.Query(part.Uri.ToString());
                if (csi != null)
                {
                    csi.m_flags |= AcquiredByPart;
                    partInfo.compressedSize += csi.m_compressedSize;
                    partInfo.piececount += csi.m_pieces;
                }
                else
                {
                    Console.WriteLine("{0} missing", part.Uri);
                }
            }

            // Hashtable order sets the order of the group rows.
            foreach (DictionaryEntry entry in ht_partInfo)
            {
                PartInfo info = entry.Value as PartInfo;
                WriteCategorySummary(entry.Key, info.count , info.piececount, info.uncompressedSize, info.compressedSize);
            }

            // ZIP entries that no part claimed each get their own row with a count of 1, keyed by
            // the ZIP entry name.
            foreach (DictionaryEntry entry in _zipInfo.m_RawStreamInfos)
            {
                CRawStreamInfo csi = entry.Value as CRawStreamInfo;
                if ((csi.m_flags & AcquiredByPart) == 0)
                {
                    WriteCategorySummary(entry.Key, 1, csi.m_pieces, csi.m_uncompressedSize, csi.m_compressedSize);
                }
            }
            // ZIP overhead is given equal sizes, so its compression column reads 0.00 %.
            WriteCategorySummary("ZIP Structure", "", "", ziplength, ziplength);
            WriteCategorySummary("Summary", _count, count, _sumUncompressed, _sumCompressed);

            _writer.EndTable();
        }

        /// <summary>
        /// Writes one row per part, with sizes taken from the ZIP stream rather than from the
        /// decoded stream. Its percentages depend on the sums that GenerateSummaryTable set.
        /// </summary>
        void GenerateCompletePartTable(Package package)
        {
            Console.WriteLine("  Generate Complete Part Table.");

            _writer.BeginTable("Container Parts", 10, "PartsTable");
            _writer.TableHeader(new string[] {"Uri", "Type", "Piece", "<3>Uncompressed", "<3>Compressed", "Compression"});
            _writer.TableHeader(new string[] { "", "", "", "Size", "Percent", "Average", "Size", "Percent", "Average", ""});
            _writer.SetXmlAttributes(new string[]{
            "Uri",        "Type",        "Piece",
       "OrgSize",     "OrgPercent",     "OrgAverage",
      "CompSize",    "CompPercent",    "CompAverage",
            "CompressionRatio" });

            PackagePartCollection parts = package.GetParts();

            foreach (PackagePart part in parts)
            {
                CRawStreamInfo csi = _zipInfo.Query(part.Uri.ToString());
                if (csi != null)
                {
                    csi.m_flags |= AcquiredByPart;
                    WritePartSummary(part.Uri.ToString(), part.ContentType, csi.m_pieces, csi.m_uncompressedSize, csi.m_compressedSize);
                }
                else
                {
                    Console.WriteLine("{0} missing", part.Uri);
                }
            }
            _writer.EndTable();
        }

        /// <summary>
        /// Produces a rooted part path. A leading "/" is kept as is. Otherwise the path is joined
        /// to the parent's folder as returned by Utility.Up. A leading "../" costs one more Up and
        /// is dropped whole, so the join adds the one separator.
        /// </summary>
        string ResolvePath(string s, Uri parent)
        {
            string result;
            if (s.StartsWith("/"))
            {
                result = s;
            }
            else
            {
                result = Utility.Up(parent.ToString());
                if (s.StartsWith("../"))
                {
                    result = Utility.Up(result);
                    s = s.Substring(3);
                }
                // A separator is added only when the folder lacks a trailing '/'. With an empty
                // folder the path stands alone, so "Pages/1.fpage" becomes "/Pages/1.fpage".
                if (result.Length > 0)
                {
                    if (!result.EndsWith("/"))
                    {
                        result += '/' + s;
                    }
                    else
                    {
                        result += s;
                    }
                }
                else
                {
                    result = s;
                }
                if (result[0] != '/')
                {
                    result = '/' + result;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns 0 after writing the report, or -1 when the file does not exist. Exceptions from
        /// the ZIP parse, package reading or reporting propagate to Main, after the finally block
        /// has closed the package and the stream.
        /// </summary>
        public int Analysis(string filename, bool decodeFont, bool isXml, bool completePartTable)
        {
            _fi = new FileInfo(filename);
            if (_fi == null || !_fi.Exists)
            {
                Console.WriteLine("File {0} does not exist", filename);
                return -1;
            }
            
            System.IO.FileStream stream = System.IO.File.Open(
                filename, FileMode.Open, FileAccess.Read, FileShare.Read );
            try
            {

                
                // Parse ZIP structure and collection stream info.
                _zipInfo.ParseZipPackage( stream );
                // Rewinds so that Package.Open starts at the beginning, wherever the ZIP parse
                // left the position.
                stream.Seek( 0, SeekOrigin.Begin );
            
                Console.WriteLine("File size {0} bytes", stream.Length);

                _package = Package.Open(stream);

                // Everything from the last '.' onward is dropped, so "report.xps" becomes
                // "report.html", or "report.xml" with /x.
                int ext = filename.LastIndexOf('.');
                if (ext >= 0)
                {
                    filename = filename.Substring(0, ext);
                }
                string outfilename;
                if (isXml)
                {
                    outfilename = filename + ".xml";
                }
                else
                {
                    outfilename = filename + ".html";
                }
                _writer = new Reporter(outfilename, isXml);
                _writer.Header("FileName",  _fi.FullName,     1);
                _writer.Header("Creation",  _fi.CreationTime.ToString(), 2);
                _writer.Header("LastWrite", _fi.LastWriteTime.ToString(), 2);
            

                // The tables are written in this order because the later ones rely on the flags
                // and sums from this one.
                GenerateSummaryTable(_package, stream.Length);

                if (completePartTable)
                    GenerateCompletePartTable(_package);
            
                // The page scan also feeds _fontUsage and _imageUsage, so the two dumps below must
                // come after it.
                GenerateFixedPageTable(stream.Length);

                _fontUsage.DumpFontResource(_package, _writer, _zipInfo, decodeFont);
                _imageUsage.DumpImageResource(_package, _writer, _zipInfo);

                _writer.Close();
                Console.WriteLine();
                Console.WriteLine("{0} generated.", outfilename);
                return 0;
            }
            finally
            {
                // Package.Close leaves the stream it was opened on open, so both are closed.
                if (_package != null)
                {
                    _package.Close();
                }
                stream.Close();
            }
        }

        public static void Usage()
        {
            Console.WriteLine("Example Labs (R) XPS Document Statistics Analyser Version 1.00");
            Console.WriteLine("Copyright (C) Example Labs.  All rights reserved.");
            Console.WriteLine();
            Console.WriteLine("Usage: XpsStat [/x] [/d] filename.xps");
            Console.WriteLine("        /x   Generate report in XML format.");
            Console.WriteLine("        /a   Generate full part report.");
            Console.WriteLine("        /d   Extract out fonts.");
            Console.WriteLine("Statistics information in HTML/XML format will be written to filename.html/filename.xml");
        }

        /// <summary>
        /// True only for a two-character argument beginning with '-' or '/' whose letter matches
        /// case-insensitively. For example, "/X" matches 'x', while "/xd" and "x" do not.
        /// </summary>
        static bool IsCommand(string arg, char c)
        {
            if (arg.Length == 2)
            {
                if (arg[0] == '-' || arg[0] == '/')
                {
                    return (Char.ToLower(arg[1]) == Char.ToLower(c));
                }
            }
            return false;
        }

        [STAThread]
        public static int Main(string[] args)
        {
            bool   decodeFont = false;
            bool   isXml = false;
            bool   completePartTable = false;
            int    i = 0;
            
            // Switches are read only when there are at least two arguments. A single argument is
            // always taken as the file name.
            if (args.Length >= 2)
            {
                for (i = 0; i < args.Length; i++)
                {
                    if (IsCommand(args[i], 'd'))
                    {
                        decodeFont = true;
                    }
                    else if (IsCommand(args[i], 'x'))
                    {
                        isXml = true;
                    }
                    else if (IsCommand(args[i], 'a'))
                    {
                        completePartTable = true;
                    }
                    else
                    {
                        // The first argument that is not a switch stops the scan, and i then
                        // indexes the file name.
                        break;
                    }
                }
            }
        
            if (args.Length == 0)
            {
                Usage();
                return 0;
            }

            int result;
            
            try
            {
                XpsStatistics stat = new XpsStatistics();
                // Any exception is printed with its stack trace and the usage text, and the
                // program returns -1.
                result = stat.Analysis(args[i], decodeFont, isXml, completePartTable);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e.Message);
                Console.WriteLine( e.StackTrace);
                Console.WriteLine();
                Usage();
                result = -1;
            }
            return result;
        }
        /// <summary>
        /// Per content-type accumulator for the summary table. piececount and compressedSize grow
        /// only for parts that matched a ZIP stream.
        /// </summary>
        private class PartInfo
        {
            public int count;
            public int piececount;
            public long uncompressedSize;
            public long compressedSize;
        }

    }
}
