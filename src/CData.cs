/*
 * Reads the central directory of a ZIP package straight from its stream, so that each entry's
 * compression method, CRC-32 and sizes can be looked up by part name. ParseZipPackage scans
 * backwards from the end for the end-of-central-directory record and follows the Zip64 locator
 * when a field is saturated. It then hands the directory location to DumpCentralDir, which fills
 * m_RawStreamInfos. Entries split into ".piece" files are merged under their base name. All byte
 * access goes through CFileBuffer, a 4 KB window over the stream that serves little-endian reads
 * at absolute offsets.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;

namespace XpsPerformance {
    /// <summary>
    /// Convenient file stream.
    /// </summary>

class CFileBuffer {
    /// <summary>
    /// Window size; on a miss, a window of this many bytes centred on the requested byte is
    /// reloaded.
    /// </summary>
    private const int bufferSize = 4096;
    private long m_fileSize;
    private Stream m_fileStream;
    /// <summary>
    /// m_base is the absolute stream offset of m_data[0]; m_size is how many bytes the last fill
    /// delivered, which can be fewer than bufferSize for a short stream.
    /// </summary>
    private long m_base;
    private int m_size;
    private byte[] m_data;

    public CFileBuffer(Stream stream) {
        m_fileSize = stream.Length;
        m_fileStream = stream;
        m_data = new byte[bufferSize];
        m_base = 0;
        m_size = 0;
    }

    /// <summary>
    /// On a miss the window is re-centred and clamped to the stream. Example: in a 10000-byte
    /// stream, reading 9000 gives base 6952, clamped to 5904 so the window ends at the stream end,
    /// and the byte comes from m_data[3096]. In streams shorter than 4096 bytes the base clamps to
    /// 0.
    /// </summary>
    public byte Read(long offset) {
        offset -= m_base;
        if (offset < 0 || offset >= m_size) {
            offset += m_base;
            m_base = offset - bufferSize / 2;
            if (m_base > m_fileSize - bufferSize)
                m_base = m_fileSize - bufferSize;
            if (m_base < 0)
                m_base = 0;
            m_fileStream.Seek(m_base, SeekOrigin.Begin);
            m_size = m_fileStream.Read(m_data, 0, bufferSize);
            offset -= m_base;
        }
        return m_data[offset];
    }

    /// <summary>
    /// Little-endian: the byte at offset is the low byte.
    /// </summary>
    public ushort read16(long offset) {
        return (ushort)((Read(offset + 1) << 8) | Read(offset));
    }

    public uint read32(long offset) {
        return ((uint)Read(offset + 3) << 24)
            | ((uint)Read(offset + 2) << 16)
            | ((uint)Read(offset + 1) << 8)
            | Read(offset);
    }

    /// <summary>
    /// Walks from offset+7 down to offset, shifting each byte in, so the lowest address ends up in
    /// the low byte.
    /// </summary>
    public ulong read64(long offset) {
        ulong ul = 0;
        offset += 7;
        for (int i = 0; i < 8; i++) {
            ul = (ul << 8) | Read(offset); offset--;
        }
        return ul;
    }
}

/// <summary>
/// Totals for one ZIP entry or merged piece set: sizes are summed over pieces, while compression
/// and CRC come from the first piece seen.
/// </summary>
class CRawStreamInfo {
    public String m_name;
    public int m_pieces;
    public uint m_compressedSize;
    public uint m_uncompressedSize;
    public uint m_compression;
    public uint m_crc32;
    public uint m_flags;
}

class CZipInfo {
    /// <summary>
    /// Keys are entry names with a leading '/', so they match PackagePart.Uri strings.
    /// </summary>
    public Hashtable m_RawStreamInfos = new Hashtable();

    public CRawStreamInfo Query(string uri) {
        return m_RawStreamInfos[uri] as CRawStreamInfo;
    }

    private ulong DumpCentralDir(CFileBuffer buffer, ulong count, ulong size, long offset) {
        Console.WriteLine("Central Directory at {2}, {0} entries {1} bytes", count, size, offset);

        for (ulong e = 0; e < count; e++) {
            // Central directory header fields: 0x0A compression, 0x10 CRC, 0x14 and 0x18 sizes,
            // 0x1C name length; the name follows the fixed 0x2E-byte header.
            int filenameSize = buffer.read16(offset + 0x1C);
            StringBuilder name = new StringBuilder();
            name.Append('/');
            int i;
            char c;
            for (i = 0; i < filenameSize; i++) {
                // Each name byte becomes one char.
                c = (char)buffer.Read(offset + 0x2E + i);
                name.Append(c);
            }
            string path = name.ToString();

            CRawStreamInfo rsi = null;
            // Example: "/a.xml/[0].piece" and "/a.xml/[1].last.piece" both cut at "/[" to
            // "/a.xml", giving one entry with m_pieces 2.
            if (path.EndsWith(".piece")) {
                int p = path.LastIndexOf("/[");
                if (p > 0) {
                    path = path.Substring(0, p);
                    rsi = m_RawStreamInfos[path] as CRawStreamInfo;
                }
            }
            if (rsi == null) {
                rsi = new CRawStreamInfo();
                m_RawStreamInfos[path] = rsi;
                rsi.m_name = path;
                rsi.m_compression = buffer.read16(offset + 0x0A);
                rsi.m_crc32 = buffer.read32(offset + 0x10);
                rsi.m_flags = 0;
            }
            rsi.m_pieces++;
            rsi.m_compressedSize += buffer.read32(offset + 0x14);
            rsi.m_uncompressedSize += buffer.read32(offset + 0x18);

            // Skips the header, the name, the extra field (length at 0x1E) and the comment (length
            // at 0x20).
            offset += filenameSize + buffer.read16(offset + 0x1E) + buffer.read16(offset + 0x20) + 0x2E;
        }
        return count;
    }

    public ulong ParseZipPackage(Stream file) {
        CFileBuffer buffer = new CFileBuffer(file);
        long length = file.Length;
        // Starts 22 bytes from the end, the smallest record size, and tests the first signature
        // byte before doing a full 32-bit read.
        for (long offset = length - 22; offset > 0; offset--) {
            if (buffer.Read(offset) == 0x50) {
                uint e = buffer.read32(offset);
                if (e == 0x06054B50) {
                    // Entry count at +10, directory size at +12, directory start at +16.
                    ulong count = buffer.read16(offset + 10);
                    ulong size = buffer.read32(offset + 12);
                    long start = buffer.read32(offset + 16);
                    // An all-ones field means the real values are in the Zip64 record, whose locator
                    // sits 20 bytes before this record.
                    if (count == 0xFFFF || size == 0xFFFFFFFF || start == 0xFFFFFFFF) {
                        offset -= 20;
                        e = buffer.read32(offset);
                        if (e == 0x07064B50) {
                            // The locator holds the Zip64 record offset at +8; that record keeps
                            // 64-bit count, size and start at 0x20, 0x28 and 0x30.
                            offset = (long)buffer.read64(offset + 8);
                            e = buffer.read32(offset);
                            if (e == 0x06064B50) {
                                count = buffer.read64(offset + 0x20);
                                size = buffer.read64(offset + 0x28);
                                start = (long)buffer.read64(offset + 0x30);
                            }
                            else {
                                throw new InvalidDataException("Zip End Central Directory expected.");
                            }
                        }
                        else {
                            throw new InvalidDataException("Zip64 End Central Directory Locator expected.");
                        }
                    }
                    return DumpCentralDir(buffer, count, size, start);
                }
            }
        }
        // 0 means no end record was found, and the table stays empty.
        return 0;
    }
}
} // namespace
