/*
 * Builds ZIP central directories by hand in memory streams, then checks what
 * CZipInfo.ParseZipPackage returns and what Query gives for a part. One test reaches the directory
 * through a Zip64 end record and its locator, and checks that all-ones fields with no locator are
 * refused. The other checks that the piece entries of one part are merged into a single entry
 * under the part name.
 */
using System.IO;
using System.Text;
using Xunit;

namespace XpsPerformance
{
    /// <summary>
    /// CZipInfo on central directories written by hand: only the records it reads are there.
    /// </summary>
    public class CZipInfoTests
    {
        /// <summary>
        /// Writes the 46-byte fixed header and then the name; every field not passed in is zero.
        /// </summary>
        static void Entry(BinaryWriter w, string name, uint crc, uint compressed, uint uncompressed)
        {
            w.Write(0x02014b50u);           // central directory file header
            w.Write(new byte[6]);           // versions, flags
            w.Write((ushort)8);             // deflated
            w.Write(0u);                    // time, date
            w.Write(crc);
            w.Write(compressed);
            w.Write(uncompressed);
            w.Write((ushort)name.Length);
            w.Write(new byte[16]);          // extra and comment lengths, disk, attributes, offset
            w.Write(Encoding.ASCII.GetBytes(name));
        }

        /// <summary>
        /// A 22-byte end record; count fills both the entries-on-this-disk and total-entries
        /// fields.
        /// </summary>
        static void EndRecord(BinaryWriter w, ushort count, uint size, uint start)
        {
            w.Write(0x06054b50u);
            w.Write(new byte[4]);           // disk numbers
            w.Write(count);
            w.Write(count);
            w.Write(size);
            w.Write(start);
            w.Write((ushort)0);             // comment length
        }

        [Fact]
        public void Zip64EndRecordGivesTheCentralDirectory()
        {
            MemoryStream zip = new MemoryStream();
            BinaryWriter w = new BinaryWriter(zip);
            w.Write(new byte[100]);         // stands for the local entries
            Entry(w, "Documents/1/Pages/1.fpage", 0x12345678, 300, 1000);
            // The entry is 46 + 25 name bytes = 71 long, so zip64 is 171: the Zip64 record puts a
            // 71-byte directory at offset 100, and the locator points at 171.
            long zip64 = zip.Position;
            w.Write(0x06064b50u);           // Zip64 end of central directory record
            w.Write(44UL);
            w.Write(new byte[12]);          // versions, disk numbers
            w.Write(1UL);
            w.Write(1UL);
            w.Write((ulong)(zip64 - 100));
            w.Write(100UL);
            w.Write(0x07064b50u);           // its locator
            w.Write(0u);
            w.Write((ulong)zip64);
            w.Write(1u);
            // All-ones values in the classic record send the reader to the Zip64 record. Both
            // streams are passed with their position at the end, where the writer left it.
            EndRecord(w, 0xFFFF, 0xFFFFFFFF, 0xFFFFFFFF);

            CZipInfo info = new CZipInfo();
            Assert.Equal(1UL, info.ParseZipPackage(zip));
            // The part name has a leading slash that the stored entry name lacks.
            CRawStreamInfo rsi = info.Query("/Documents/1/Pages/1.fpage");
            Assert.Equal(0x12345678u, rsi.m_crc32);
            Assert.Equal(300u, rsi.m_compressedSize);
            Assert.Equal(1000u, rsi.m_uncompressedSize);

            // All-ones fields with no locator before them.
            MemoryStream bad = new MemoryStream();
            w = new BinaryWriter(bad);
            // The 20 bytes right before this end record are zeros, so no locator signature sits
            // there.
            w.Write(new byte[40]);
            EndRecord(w, 0xFFFF, 0xFFFFFFFF, 0xFFFFFFFF);
            Assert.Throws<InvalidDataException>(() => new CZipInfo().ParseZipPackage(bad));
        }

        [Fact]
        public void PiecesAreMergedUnderThePartName()
        {
            MemoryStream zip = new MemoryStream();
            BinaryWriter w = new BinaryWriter(zip);
            w.Write(new byte[50]);
            // An unrelated entry sits between the two pieces, so merging can't depend on pieces
            // being adjacent.
            Entry(w, "Documents/1/Pages/1.fpage/[0].piece", 0xAAAAAAAA, 10, 20);
            Entry(w, "[Content_Types].xml", 0xBBBBBBBB, 5, 9);
            Entry(w, "Documents/1/Pages/1.fpage/[1].last.piece", 0xCCCCCCCC, 7, 11);
            EndRecord(w, 3, (uint)(zip.Position - 50), 50);

            CZipInfo info = new CZipInfo();
            Assert.Equal(3UL, info.ParseZipPackage(zip));
            // Three entries are read, but only two parts remain: the page and [Content_Types].xml.
            Assert.Equal(2, info.m_RawStreamInfos.Count);
            CRawStreamInfo rsi = info.Query("/Documents/1/Pages/1.fpage");
            Assert.Equal(2, rsi.m_pieces);
            // The merged part keeps the first piece's CRC, and its sizes are sums: 10 + 7 = 17
            // compressed, 20 + 11 = 31 uncompressed.
            Assert.Equal(0xAAAAAAAAu, rsi.m_crc32);
            Assert.Equal(17u, rsi.m_compressedSize);
            Assert.Equal(31u, rsi.m_uncompressedSize);
        }
    }
}
