using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Mireto;

/// <summary>
/// Low-level encryption operations.
/// </summary>
public static class Zencode
{
    public const int MagicLength = 9;
    
    public static readonly byte[] Magic = { 9, 80, 65, 79, 90, 73, 80, 87, 9 };
    
    /// <summary>
    /// Revert byte endianness(big to little or little to big).
    /// </summary>
    public static ushort RevertEndian(int x)
    {
        var part1 = (x & 0xFF00) >> 8 & 0xFF;
        var part2 = (x & 0xFF) << 8;
        return (ushort)(part1 ^ part2);
    }
    
    /// <summary>
    /// Generate encryption key from hex string.
    /// </summary>
    public static short[] GenerateKey(string hexKey)
    {
        var keyValues = new List<short>();
        var keyLen = hexKey.Length;
        
        for (var i = 0; i < keyLen; i += 4)
        {
            var remaining = keyLen - i;
            if (remaining < 2) break;
            
            var chunkLen = remaining > 4 ? 4 : remaining;
            if (chunkLen == 3) chunkLen = 2;
            
            var subStr = hexKey.Substring(i, chunkLen).PadRight(4, '0');
            var val = Convert.ToUInt16(subStr, 16);
            keyValues.Add((short)RevertEndian(val));
        }
        
        return keyValues.ToArray();
    }
    
    /// <summary>
    /// XOR transform bytes with key. Can work both ways (encrypt/decrypt).
    /// </summary>
    public static byte[] XorTransform(byte[] input, string key)
    {
        var keyArr = GenerateKey(key);
        if (keyArr.Length == 0)
            throw new ArgumentException("Key is too short");
        
        var keyLen = keyArr.Length;
        var result = new byte[input.Length];
        
        for (var i = 0; i < input.Length; i++)
        {
            result[i] = (byte)~(input[i] ^ (keyArr[i % keyLen] & 0xFF));
        }
        
        return result;
    }
    
    /// <summary>
    /// Compress data using raw deflate.
    /// </summary>
    public static byte[] ZlibCompress(byte[] data)
    {
        using var output = new MemoryStream();
        using (var deflateStream = new DeflateStream(output, CompressionLevel.Fastest, leaveOpen: true))
        {
            deflateStream.Write(data, 0, data.Length);
        }
        return output.ToArray();
    }
    
    /// <summary>
    /// Decompress raw deflate data.
    /// </summary>
    public static byte[] ZlibDecompress(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var deflateStream = new DeflateStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        deflateStream.CopyTo(output);
        return output.ToArray();
    }
    
    /// <summary>
    /// Check if data has mireto magic header.
    /// </summary>
    public static bool IsEncrypted(byte[] data)
    {
        if (data.Length < MagicLength) return false;
        for (var i = 0; i < MagicLength; i++)
        {
            if (data[i] != Magic[i]) return false;
        }
        return true;
    }
    
    /// <summary>
    /// Encrypt data: deflate compress + XOR transform + magic header.
    /// </summary>
    public static byte[] Encrypt(byte[] data, string key)
    {
        var compressed = ZlibCompress(data);
        var encrypted = XorTransform(compressed, key);
        
        var result = new byte[MagicLength + encrypted.Length];
        Array.Copy(Magic, 0, result, 0, MagicLength);
        Array.Copy(encrypted, 0, result, MagicLength, encrypted.Length);
        return result;
    }
    
    /// <summary>
    /// Decrypt data: magic check + XOR transform + deflate decompress.
    /// </summary>
    public static byte[] Decrypt(byte[] data, string key)
    {
        if (data.Length < MagicLength)
            throw new FormatException("Data too short");
        
        if (!IsEncrypted(data))
            throw new FormatException("Invalid magic header - not a mireto encrypted file");
        
        var payload = new byte[data.Length - MagicLength];
        Array.Copy(data, MagicLength, payload, 0, payload.Length);
        
        var processed = XorTransform(payload, key);
        return ZlibDecompress(processed);
    }
}
