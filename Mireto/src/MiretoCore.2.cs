/*
 * Wraps Zencode's byte-level Encrypt and Decrypt with key lookup, UTF-8 string helpers and file
 * operations, and reports product and licence details read from the environment. Any call that
 * gets a null or empty key goes through ResolveKey to LoadKey, which keeps the first key it finds
 * in a static field for the rest of the process. The file methods read the whole file and use the
 * magic-header test to refuse input in the wrong state. When no output name is given, they derive
 * one. IsEncryptedFile reads only the header and the last eight bytes from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Mireto;

/// <summary>
/// High-level API for mireto encryption/decryption.
/// </summary>
public static class MiretoCore
{
    public const string Version = "1.0.0";
    public const string Product = "mireto for .NET";
    public const string Manufacturer = "Pelrira@Office";
    public const string KeyFileName = ".mireto_key";
    public const string EncryptedExtension = ".cse";
    
    /// <summary>
    /// Set by the first successful LoadKey and never cleared, so later changes to MIRETO_KEY or to
    /// the key files go unseen in this process.
    /// </summary>
    private static string? _cachedKey;
    
    /// <summary>
    /// Load encryption key from environment or file.
    /// </summary>
    public static string LoadKey()
    {
        if (_cachedKey != null)
            return _cachedKey;
        
        var envKey = Environment.GetEnvironmentVariable("MIRETO_KEY");
        if (!string.IsNullOrEmpty(envKey))
        {
            _cachedKey = envKey;
            return _cachedKey;
        }
        
        var cwd = Directory.GetCurrentDirectory();
        var keyPath = Path.Combine(cwd, KeyFileName);
        if (File.Exists(keyPath))
        {
            // The text is trimmed of surrounding whitespace and newlines; a file holding only
            // whitespace gives an empty key, which is cached and then refused by
            // Zencode.GenerateKey as too short.
            _cachedKey = File.ReadAllText(keyPath).Trim();
            return _cachedKey;
        }
        
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home))
        {
            var homeKey = Path.Combine(home, KeyFileName);
            if (File.Exists(homeKey))
            {
                _cachedKey = File.ReadAllText(homeKey).Trim();
                return _cachedKey;
            }
        }
        
        throw new InvalidOperationException(
            $"Encryption key not found. Set MIRETO_KEY environment variable or create a {KeyFileName} file.");
    }
    
    /// <summary>
    /// A null or empty argument means "use the loaded key"; any other value goes to Zencode
    /// unchanged.
    /// </summary>
    private static string ResolveKey(string? key) => !string.IsNullOrEmpty(key) ? key : LoadKey();
    
    public static byte[] Encrypt(byte[] data, string? key = null) => Zencode.Encrypt(data, ResolveKey(key));
    
    public static byte[] Decrypt(byte[] data, string? key = null) => Zencode.Decrypt(data, ResolveKey(key));
    
    public static byte[] EncryptString(string data, string? key = null) => Encrypt(Encoding.UTF8.GetBytes(data), key);
    
    public static string DecryptString(byte[] data, string? key = null) => Encoding.UTF8.GetString(Decrypt(data, key));
    
    public static string EncryptFile(string path, string? output = null, string? key = null)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("File not found", path);
        
        var data = File.ReadAllBytes(path);
        
        // Checked before the output name is chosen, so an already encrypted file is refused even
        // when an output path is given.
        if (IsEncrypted(data))
            throw new InvalidOperationException($"File is already encrypted: {path}");
        
        if (output == null)
            output = ReplaceExtension(path, EncryptedExtension);
        
        var encrypted = Encrypt(data, key);
        File.WriteAllBytes(output, encrypted);
        return output;
    }
    
    public static byte[] DecryptFile(string path, string? key = null)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("File not found", path);
        
        var data = File.ReadAllBytes(path);
        
        // Only the magic header is tested here; a wrong key shows up only when Zencode decrypts
        // the payload.
        if (!IsEncrypted(data))
            throw new InvalidOperationException($"File is not encrypted: {path}");
        
        return Decrypt(data, key);
    }
    
    public static string DecryptFileTo(string path, string? output = null, string? key = null)
    {
        if (output == null)
            output = DefaultDecryptOutput(path);
        
        var decrypted = DecryptFile(path, key);
        File.WriteAllBytes(output, decrypted);
        return output;
    }
    
    public static bool IsEncrypted(byte[] data) => Zencode.IsEncrypted(data);
    
    public static bool IsEncryptedFile(string path)
    {
        if (!File.Exists(path)) return false;
        
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
        
        // Files shorter than the header skip this test, and only the first MagicLength bytes are
        // compared.
        if (fs.Length >= Zencode.MagicLength)
        {
            var buffer = new byte[Zencode.MagicLength];
            fs.Read(buffer, 0, Zencode.MagicLength);
            if (Zencode.IsEncrypted(buffer)) return true;
        }
        
        // The last eight bytes are read as ASCII and matched exactly against two markers; a file
        // under eight bytes without the header is reported as not encrypted.
        if (fs.Length >= 8)
        {
            fs.Seek(-8, SeekOrigin.End);
            var footer = new byte[8];
            fs.Read(footer, 0, 8);
            var footerStr = Encoding.ASCII.GetString(footer);
            if (footerStr == "PAOZIPEX" || footerStr == "PAOZIPDK") return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// True only when MIRETO_LICENSED is exactly "1"; an unset variable or any other value means
    /// unlicensed.
    /// </summary>
    public static bool IsLicensed => Environment.GetEnvironmentVariable("MIRETO_LICENSED") == "1";
    
    public static string LicenseEmail => Environment.GetEnvironmentVariable("MIRETO_LICENSE_EMAIL") ?? "";
    
    public static Dictionary<string, object> GetProductInfo() => new()
    {
        ["version"] = Version,
        ["product"] = Product,
        ["manufacturer"] = Manufacturer,
        ["licensed"] = IsLicensed,
        ["email"] = LicenseEmail
    };
    
    /// <summary>
    /// Path.GetExtension is empty for "Makefile", so ".cse" is appended to give "Makefile.cse";
    /// "a.cs" has its extension replaced to give "a.cse".
    /// </summary>
    private static string ReplaceExtension(string path, string newExt)
    {
        var oldExt = Path.GetExtension(path);
        if (string.IsNullOrEmpty(oldExt))
            return path + newExt;
        return Path.ChangeExtension(path, newExt);
    }
    
    /// <summary>
    /// Only a case-insensitive ".cse" ending is swapped for ".cs", so "A.CSE" gives "A.cs"; any
    /// other name, such as "a.bin", gets ".decrypted" appended.
    /// </summary>
    private static string DefaultDecryptOutput(string path)
    {
        if (path.EndsWith(EncryptedExtension, StringComparison.OrdinalIgnoreCase))
            return path[..^EncryptedExtension.Length] + ".cs";
        return path + ".decrypted";
    }
}
