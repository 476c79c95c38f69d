/*
 * Writes a ZIP archive whose entries are each Deflate-compressed and encrypted with the
 * traditional PKWARE password cipher. Write compresses each byte array and encrypts it through a
 * fresh Keys instance seeded from the password. It writes the local header and data straight to
 * the file and buffers a matching central directory record in memory, then appends that directory
 * and the end record. Crc32 and CrcByte share one lookup table, which the checksums and the key
 * schedule both rely on.
 */
namespace Services.FileSubmission
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Security.Cryptography;
    using System.Text;

    public static class EncryptedZip
    {
        private static readonly uint[] CrcTable = BuildCrcTable();

        /// <summary>
        /// Each of the 256 entries is the reflected CRC-32 remainder of its index, built by eight
        /// shift-and-conditional-xor steps with the standard polynomial.
        /// </summary>
        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint index = 0; index < 256; index++)
            {
                uint value = index;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
                }

                table[index] = value;
            }

            return table;
        }

        public static uint Crc32(byte[] data)
        {
            // Starting at all ones and inverting at the end gives standard CRC-32; an empty array
            // yields 0.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }

            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// One table step without the initial or final inversion, which the key schedule uses to
        /// fold single bytes into running keys.
        /// </summary>
        private static uint CrcByte(uint crc, byte b)
        {
            return CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        /// <summary>
        /// Creates or overwrites zipPath. No ZIP64 records are written, so sizes and offsets are
        /// stored as 32-bit values and the entry count as 16-bit.
        /// </summary>
        public static void Write(string zipPath, IList<KeyValuePair<string, byte[]>> entries, string password)
        {
            RandomNumberGenerator random = RandomNumberGenerator.Create();
            using (FileStream output = File.Create(zipPath))
            using (BinaryWriter writer = new BinaryWriter(output))
            {
                MemoryStream central = new MemoryStream();
                BinaryWriter centralWriter = new BinaryWriter(central);
                DateTime now = DateTime.Now;
                // DOS time halves the seconds, so 14:37:58 packs as (14<<11)|(37<<5)|29 = 29885,
                // and the date counts years from 1980; every entry shares this stamp.
                ushort dosTime = (ushort)((now.Hour << 11) | (now.Minute << 5) | (now.Second / 2));
                ushort dosDate = (ushort)(((now.Year - 1980) << 9) | (now.Month << 5) | now.Day);

                foreach (KeyValuePair<string, byte[]> entry in entries)
                {
                    byte[] nameBytes = Encoding.UTF8.GetBytes(entry.Key.Replace('\\', '/'));
                    uint crc = Crc32(entry.Value);

                    byte[] compressed;
                    using (MemoryStream bodyStream = new MemoryStream())
                    {
                        using (DeflateStream deflate = new DeflateStream(bodyStream, CompressionLevel.Optimal, true))
                        {
                            deflate.Write(entry.Value, 0, entry.Value.Length);
                        }

                        compressed = bodyStream.ToArray();
                    }

                    // Each entry needs a fresh key state because readers restart the cipher from
                    // the password for every entry.
                    Keys keys = new Keys(password);
                    // The 12 random header bytes are encrypted ahead of the data, and the last
                    // holds the CRC's top byte so a reader can check the password; a crc of
                    // 0xCBF43926 puts 0xCB there.
                    byte[] header = new byte[12];
                    random.GetBytes(header);
                    header[11] = (byte)(crc >> 24);

                    byte[] encrypted = new byte[12 + compressed.Length];
                    for (int index = 0; index < 12; index++)
                    {
                        encrypted[index] = keys.Encrypt(header[index]);
                    }

                    for (int index = 0; index < compressed.Length; index++)
                    {
                        encrypted[12 + index] = keys.Encrypt(compressed[index]);
                    }

                    uint localHeaderOffset = (uint)output.Position;

                    writer.Write(0x04034b50u);
                    writer.Write((ushort)20);
                    // The flags set bit 0 for encryption and bit 11 for UTF-8 names, method 8 is
                    // Deflate, and the compressed size includes the 12-byte encryption header.
                    writer.Write((ushort)0x0801);
                    writer.Write((ushort)8);
                    writer.Write(dosTime);
                    writer.Write(dosDate);
                    writer.Write(crc);
                    writer.Write((uint)encrypted.Length);
                    writer.Write((uint)entry.Value.Length);
                    writer.Write((ushort)nameBytes.Length);
                    writer.Write((ushort)0);
                    writer.Write(nameBytes);
                    writer.Write(encrypted);

                    centralWriter.Write(0x02014b50u);
                    centralWriter.Write((ushort)20);
                    centralWriter.Write((ushort)20);
                    centralWriter.Write((ushort)0x0801);
                    centralWriter.Write((ushort)8);
                    centralWriter.Write(dosTime);
                    centralWriter.Write(dosDate);
                    centralWriter.Write(crc);
                    centralWriter.Write((uint)encrypted.Length);
                    centralWriter.Write((uint)entry.Value.Length);
                    centralWriter.Write((ushort)nameBytes.Length);
                    centralWriter.Write((ushort)0);
                    centralWriter.Write((ushort)0);
                    centralWriter.Write((ushort)0);
                    centralWriter.Write((ushort)0);
                    centralWriter.Write((uint)0);
                    centralWriter.Write(localHeaderOffset);
                    centralWriter.Write(nameBytes);
                }

                // The directory goes after all entry data, and the end record must hold its start
                // offset.
                uint centralStart = (uint)output.Position;
                byte[] centralBytes = central.ToArray();
                writer.Write(centralBytes);

                writer.Write(0x06054b50u);
                writer.Write((ushort)0);
                writer.Write((ushort)0);
                writer.Write((ushort)entries.Count);
                writer.Write((ushort)entries.Count);
                writer.Write((uint)centralBytes.Length);
                writer.Write(centralStart);
                writer.Write((ushort)0);
            }
        }

        /// <summary>
        /// Holds the three running keys; each Encrypt call yields one cipher byte and advances the
        /// state, so bytes must be fed in order.
        /// </summary>
        private class Keys
        {
            private uint k0 = 305419896;
            private uint k1 = 591751049;
            private uint k2 = 878082192;

            public Keys(string password)
            {
                // ASCII encoding turns non-ASCII characters into '?', so passwords differing only
                // in them give the same keys.
                foreach (byte b in Encoding.ASCII.GetBytes(password))
                {
                    this.Update(b);
                }
            }

            private void Update(byte b)
            {
                this.k0 = CrcByte(this.k0, b);
                this.k1 = ((this.k1 + (this.k0 & 0xFF)) * 134775813) + 1;
                this.k2 = CrcByte(this.k2, (byte)(this.k1 >> 24));
            }

            private byte Stream()
            {
                ushort temp = (ushort)((this.k2 & 0xFFFF) | 2);
                return (byte)((temp * (temp ^ 1)) >> 8);
            }

            public byte Encrypt(byte p)
            {
                byte c = (byte)(p ^ this.Stream());
                // The state advances with the plaintext byte, not the cipher byte, so decryption
                // must update the same way.
                this.Update(p);
                return c;
            }
        }
    }
}
