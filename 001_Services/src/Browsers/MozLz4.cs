/*
 * Reads and writes Firefox's mozlz4 container: an 8-byte magic, a 4-byte decompressed size, then
 * one LZ4 block. Decompress bounds-checks every length and offset against both buffers, and
 * Compress writes a block that is all literals.
 */
using System;
using System.IO;
using System.Text;

namespace Services.Browsers
{
    public static class MozLz4
    {
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("mozLz40\0");

        public static byte[] Decompress(byte[] file)
        {
            // The 12 bytes are the 8-byte magic plus the 4-byte size.
            if (file == null || file.Length < 12 || !System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Take(file, 8), Magic))
                throw new InvalidDataException("not a mozlz4 file");
            int size = BitConverter.ToInt32(file, 8);
            // an LZ4 block cannot expand any input byte into more than 255 output bytes
            if (size < 0 || size > (long)(file.Length - 12) * 255)
                throw new InvalidDataException("mozlz4 size out of range");
            // The output is sized once from the header; op counts the bytes written so far.
            byte[] o = new byte[size]; int op = 0;
            int p = 12;
            while (p < file.Length)
            {
                // Each sequence starts with a token: the high nibble is the literal count and the
                // low nibble the match length minus 4.
                int token = file[p++], lits = token >> 4;
                // A nibble of 15 continues in extra bytes: 15, then 255 and 5 give 275.
                if (lits == 15)
                {
                    int b;
                    do
                    {
                        if (p >= file.Length) throw new InvalidDataException("mozlz4 truncated");
                        b = file[p++];
                        if (b > size - lits) throw new InvalidDataException("mozlz4 literal length out of range");
                        lits += b;
                    } while (b == 255);
                }
                // The literals must fit both the remaining input and the remaining output.
                if (lits > file.Length - p || lits > size - op) throw new InvalidDataException("mozlz4 literal length out of range");
                Buffer.BlockCopy(file, p, o, op, lits); p += lits; op += lits;
                // Input ending right after literals is the block's final sequence, which carries
                // no match.
                if (p >= file.Length) break;
                if (file.Length - p < 2) throw new InvalidDataException("mozlz4 truncated");
                // The offset is a little-endian 16-bit distance back into the output already
                // written.
                int offset = file[p] | (file[p + 1] << 8); p += 2;
                if (offset == 0 || offset > op) throw new InvalidDataException("mozlz4 offset out of range");
                int mlen = token & 0xF;
                if (mlen == 15)
                {
                    int b;
                    do
                    {
                        if (p >= file.Length) throw new InvalidDataException("mozlz4 truncated");
                        b = file[p++];
                        if (b > size - mlen) throw new InvalidDataException("mozlz4 match length out of range");
                        mlen += b;
                    } while (b == 255);
                }
                if (mlen > size - op - 4) throw new InvalidDataException("mozlz4 match length out of range");
                mlen += 4;
                // Bytes are copied one at a time, so overlapping matches repeat data; offset 1
                // with length 6 repeats the last byte six times.
                for (int k = 0; k < mlen; k++) { o[op] = o[op - offset]; op++; }
            }
            // The decoded length must equal the header size exactly.
            if (op != size) throw new InvalidDataException("mozlz4 size mismatch");
            return o;
        }

        // literals-only block: valid LZ4, without any actual compression
        public static byte[] Compress(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                ms.Write(Magic, 0, 8);
                ms.Write(BitConverter.GetBytes(data.Length), 0, 4);
                int lits = data.Length;
                // One token with no match; 20 bytes give token 0xF0 and one extra byte, 5.
                ms.WriteByte((byte)((Math.Min(lits, 15) << 4)));
                // 270 bytes give extra bytes 255 and 0, since 15 + 255 + 0 = 270.
                if (lits >= 15) { int r = lits - 15; while (r >= 255) { ms.WriteByte(255); r -= 255; } ms.WriteByte((byte)r); }
                ms.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }
    }
}
