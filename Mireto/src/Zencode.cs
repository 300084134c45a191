/*
 * Wraps bytes in a container: a fixed nine-byte header followed by deflate-compressed data in
 * which each byte is XORed with a key-derived byte and then inverted. Encrypt compresses,
 * transforms and then prepends the header. Decrypt checks and strips the header, applies the same
 * transform and decompresses. Because the transform undoes itself, one routine serves both
 * directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Mireto
{
    public static class Zencode
    {
        public static readonly byte[] Magic = { 0x09, 0x50, 0x41, 0x4F, 0x5A, 0x49, 0x50, 0x57, 0x09 };
        public const int MagicLength = 9;

        /// <summary>
        /// Swaps the two bytes of the low 16 bits, so 0x1234 gives 0x3412; the halves never
        /// overlap, so XOR acts as OR here.
        /// </summary>
        public static ushort RevertEndian(int x)
        {
            int lower = ((x >> 8) & 0xFF);
            int upper = ((x & 0xFF) << 8);
            return (ushort)(lower ^ upper);
        }

        /// <summary>
        /// Reads the hex string four digits at a time and byte-swaps each chunk, so "ABCDEF" gives
        /// 0xCDAB and 0x00EF. A trailing chunk of two or three digits is padded with zeros, and a
        /// single trailing digit is dropped. Non-hex characters make Convert.ToUInt16 throw.
        /// </summary>
        public static short[] GenerateKey(string hexKey)
        {
            var parts = new List<short>();
            for (int i = 0; i < hexKey.Length; i += 4)
            {
                int remaining = hexKey.Length - i;
                if (remaining < 2) break;
                int chunkLen = Math.Min(remaining, 4);
                string segment = hexKey.Substring(i, chunkLen).PadRight(4, '0');
                ushort bigEndian = Convert.ToUInt16(segment, 16);
                ushort littleEndian = RevertEndian(bigEndian);
                parts.Add((short)littleEndian);
            }
            return parts.ToArray();
        }

        public static byte[] XorTransform(byte[] input, string key)
        {
            short[] keyArr = GenerateKey(key);
            if (keyArr.Length == 0)
                throw new ArgumentException("Key is too short");

            // Self-check: reject keys whose low bytes are all 0x00 or all 0xFF.
            byte firstLowByte = (byte)(keyArr[0] & 0xFF);
            // A one-chunk key skips the loop and counts as uniform.
            bool allSameLow = true;
            for (int i = 1; i < keyArr.Length; i++)
            {
                if ((keyArr[i] & 0xFF) != firstLowByte)
                {
                    allSameLow = false;
                    break;
                }
            }
            if (allSameLow)
            {
                if (firstLowByte == 0 || firstLowByte == 0xFF)
                {
                    throw new ArgumentException(
                        firstLowByte == 0
                            ? "Key produces all-zero XOR values — no encryption would be applied"
                            : "Key produces identity XOR values (0xFF) — no encryption would be applied");
                }
            }

            // Only the low byte of each chunk is used, which is the first hex pair of that chunk
            // ("ABCD" gives 0xAB). The key repeats by index, and inverting the XOR keeps the step
            // self-inverse: ~(~(a^k)^k) equals a. For example, 0x00 with 0xAB gives 0x54.
            int keyLen = keyArr.Length;
            var output = new byte[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                output[i] = (byte)(~(input[i] ^ (keyArr[i % keyLen] & 0xFF)));
            }
            return output;
        }

        public static byte[] ZlibCompress(byte[] data)
        {
            using var ms = new MemoryStream();
            using (var ds = new DeflateStream(ms, CompressionLevel.Fastest, true))
            {
                ds.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }

        public static byte[] ZlibDecompress(byte[] data)
        {
            using var ms = new MemoryStream(data);
            using var ds = new DeflateStream(ms, CompressionMode.Decompress);
            using var output = new MemoryStream();
            ds.CopyTo(output);
            return output.ToArray();
        }

        public static bool IsEncrypted(byte[] data)
        {
            if (data.Length < MagicLength)
                return false;
            for (int i = 0; i < MagicLength; i++)
            {
                if (data[i] != Magic[i])
                    return false;
            }
            return true;
        }

        public static byte[] Encrypt(byte[] data, string key)
        {
            // Compression runs before the transform, so Decrypt must undo the steps in reverse
            // order.
            byte[] compressed = ZlibCompress(data);
            byte[] transformed = XorTransform(compressed, key);
            var output = new byte[MagicLength + transformed.Length];
            Array.Copy(Magic, 0, output, 0, MagicLength);
            Array.Copy(transformed, 0, output, MagicLength, transformed.Length);
            return output;
        }

        public static byte[] Decrypt(byte[] data, string key)
        {
            if (data.Length < MagicLength)
                throw new FormatException("Data too short");
            if (!IsEncrypted(data))
                throw new FormatException("Invalid magic header - not a mireto encrypted file");
            byte[] payload = new byte[data.Length - MagicLength];
            Array.Copy(data, MagicLength, payload, 0, payload.Length);
            // Invalid deflate data from a wrong key or a damaged payload surfaces as
            // InvalidDataException, which is rethrown as FormatException.
            byte[] xored = XorTransform(payload, key);
            try
            {
                return ZlibDecompress(xored);
            }
            catch (InvalidDataException)
            {
                throw new FormatException("Decryption failed — wrong key or corrupted data.");
            }
        }
    }
}
