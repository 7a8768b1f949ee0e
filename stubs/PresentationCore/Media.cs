// Stands in for WPF's PresentationCore, which Mono lacks: the System.Windows.Media members that
// XpsStat calls. GlyphTypeface reads the font file through Typography.OpenFont.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Typography.OpenFont;

namespace System.Windows.Media {

public class GlyphTypeface {
    /// <summary>
    /// Reads the font file that typefaceSource names. The font carries one name of each kind, so
    /// it is given under the current culture, the one the caller looks it up with.
    /// </summary>
    public GlyphTypeface(Uri typefaceSource) {
        Typeface typeface;
        using (Stream stream = File.OpenRead(typefaceSource.LocalPath)) {
            typeface = new OpenFontReader().Read(stream);
        }
        FamilyNames = new Dictionary<CultureInfo, string> { { CultureInfo.CurrentCulture, typeface.Name } };
        FaceNames = new Dictionary<CultureInfo, string> { { CultureInfo.CurrentCulture, typeface.FontSubFamily } };
        GlyphCount = typeface.GlyphCount;
    }

    public IDictionary<CultureInfo, string> FamilyNames { get; private set; }
    public IDictionary<CultureInfo, string> FaceNames { get; private set; }
    public int GlyphCount { get; private set; }
}

public struct PixelFormat {
    private readonly string _name;
    private readonly int _bitsPerPixel;

    internal PixelFormat(string name, int bitsPerPixel) {
        _name = name;
        _bitsPerPixel = bitsPerPixel;
    }

    public int BitsPerPixel { get { return _bitsPerPixel; } }

    public override string ToString() {
        return _name;
    }
}

public static class PixelFormats {
    public static PixelFormat Bgra32 { get { return new PixelFormat("Bgra32", 32); } }
}
} // namespace
