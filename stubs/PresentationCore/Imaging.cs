// Stands in for WPF's PresentationCore, which Mono lacks: the System.Windows.Media.Imaging members
// that XpsStat calls. Images are decoded by System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace System.Windows.Media.Imaging {

public enum BitmapCreateOptions {
    PreservePixelFormat = 1
}

public abstract class BitmapSource {
    // The decoded image, shared with a FormatConvertedBitmap that takes this one as its Source.
    internal Bitmap _bitmap;
}

public class BitmapImage : BitmapSource {
    public BitmapCreateOptions CreateOptions { get; set; }
    public Stream StreamSource { get; set; }

    public void BeginInit() {
    }

    /// <summary>
    /// Decodes StreamSource. It is copied first, as the decoder needs a seekable stream that lives
    /// as long as the image.
    /// </summary>
    public void EndInit() {
        MemoryStream copy = new MemoryStream();
        StreamSource.CopyTo(copy);
        _bitmap = new Bitmap(copy);
    }

    public int PixelWidth { get { return _bitmap.Width; } }
    public int PixelHeight { get { return _bitmap.Height; } }
    public double DpiX { get { return _bitmap.HorizontalResolution; } }
    public double DpiY { get { return _bitmap.VerticalResolution; } }

    /// <summary>
    /// The stored format, e.g. "Format24bppRgb 24 bpp".
    /// </summary>
    public System.Windows.Media.PixelFormat Format {
        get {
            return new System.Windows.Media.PixelFormat(_bitmap.PixelFormat.ToString(),
                                                        Image.GetPixelFormatSize(_bitmap.PixelFormat));
        }
    }
}

public class FormatConvertedBitmap : BitmapSource {
    public BitmapSource Source { get; set; }
    public System.Windows.Media.PixelFormat DestinationFormat { get; set; }

    public void BeginInit() {
    }

    public void EndInit() {
        _bitmap = Source._bitmap;
    }

    /// <summary>
    /// Copies sourceRect as 32-bit pixels, row by row, into pixels from byte offset on with stride
    /// bytes a row. Format32bppArgb lies in memory as B, G, R, A, the order of Bgra32.
    /// </summary>
    public void CopyPixels(Int32Rect sourceRect, Array pixels, int stride, int offset) {
        BitmapData data = _bitmap.LockBits(
            new Rectangle(sourceRect.X, sourceRect.Y, sourceRect.Width, sourceRect.Height),
            ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try {
            byte[] row = new byte[sourceRect.Width * 4];
            for (int y = 0; y < sourceRect.Height; y++) {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                Buffer.BlockCopy(row, 0, pixels, offset + y * stride, row.Length);
            }
        }
        finally {
            _bitmap.UnlockBits(data);
        }
    }
}
} // namespace
