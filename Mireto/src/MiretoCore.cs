/*
 * Gives the high-level mireto API: key lookup, encryption and decryption of bytes, UTF-8 strings
 * and files through Zencode, detection of encrypted files, and product and licence details from
 * the environment. With no key passed, ResolveKey asks LoadKey. LoadKey tries MIRETO_KEY, then
 * .mireto_key in the working folder, then in the user profile, and caches the first non-empty key
 * for the process. The file methods reject files over int.MaxValue bytes and read the whole file
 * into memory. They refuse input in the wrong state by its magic header, and refuse an output path
 * that resolves to the input.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace Mireto
{
    public static class MiretoCore
    {
        public const string Version = "1.0.0";
        public const string Product = "mireto for .NET";
        public const string Manufacturer = "Pelrira@Office";
        public const string KeyFileName = ".mireto_key";
        public const string EncryptedExtension = ".cse";

        /// <summary>
        /// Static, so the first key found persists for the whole process; the tests therefore pass
        /// keys explicitly and check loading in a fresh process.
        /// </summary>
        private static string? _cachedKey;

        public static string LoadKey()
        {
            if (_cachedKey != null) return _cachedKey;

            // 1. Env var
            string? envKey = Environment.GetEnvironmentVariable("MIRETO_KEY");
            if (!string.IsNullOrEmpty(envKey))
            {
                _cachedKey = envKey;
                return _cachedKey;
            }

            // 2. .mireto_key in cwd
            string keyPath = Path.Combine(Directory.GetCurrentDirectory(), KeyFileName);
            if (File.Exists(keyPath))
            {
                string k = File.ReadAllText(keyPath).Trim();
                // An empty or whitespace-only file is skipped, so the search moves on to the
                // profile folder instead of caching an empty key.
                if (!string.IsNullOrEmpty(k))
                {
                    _cachedKey = k;
                    return _cachedKey;
                }
            }

            // 3. ~/.mireto_key
            string? home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
            {
                string homeKey = Path.Combine(home, KeyFileName);
                if (File.Exists(homeKey))
                {
                    // Same rule as the working-folder file: trimmed, and skipped when empty.
                    string k = File.ReadAllText(homeKey).Trim();
                    if (!string.IsNullOrEmpty(k))
                    {
                        _cachedKey = k;
                        return _cachedKey;
                    }
                }
            }

            // Reached when no source gives a non-empty key; the example program turns this into
            // exit code 1.
            throw new InvalidOperationException(
                "Encryption key not found. Set MIRETO_KEY environment variable "
                + "or create a .mireto_key file.");
        }

        private static string ResolveKey(string? key)
        {
            // An explicit key is used as given. Zencode.GenerateKey reads it in four-hex-digit
            // chunks: "1122334455" yields "1122", "3344" and a zero-padded "5500", which makes
            // three key values. A one-digit key yields none and is refused.
            return string.IsNullOrEmpty(key) ? LoadKey() : key;
        }

        public static byte[] Encrypt(byte[] data, string? key = null)
        {
            return Zencode.Encrypt(data, ResolveKey(key));
        }

        public static byte[] Decrypt(byte[] data, string? key = null)
        {
            return Zencode.Decrypt(data, ResolveKey(key));
        }

        public static byte[] EncryptString(string data, string? key = null)
        {
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            return Encrypt(dataBytes, key);
        }

        public static string DecryptString(byte[] data, string? key = null)
        {
            byte[] result = Decrypt(data, key);
            return Encoding.UTF8.GetString(result);
        }

        public static string EncryptFile(string path, string? output = null, string? key = null)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found", path);

            var fsInfo = new FileInfo(path);
            // Larger files are refused before reading, as the whole file goes into one byte array;
            // the message gives whole megabytes, so a 3 GiB file reports 3,072 MB, with N0 adding
            // group separators.
            if (fsInfo.Length > int.MaxValue)
                throw new InvalidOperationException(
                    $"File too large ({fsInfo.Length / 1048576L:N0} MB). "
                    + "Maximum supported size is 2 GB.");

            byte[] data = File.ReadAllBytes(path);
            // Checked before any output is chosen, so a file already starting with the magic
            // header is refused whatever output is given.
            if (IsEncrypted(data))
                throw new InvalidOperationException($"File is already encrypted: {path}");

            // With no output given, "a.cs" becomes "a.cse". A plain file already named "c.cse"
            // maps back to itself, and the full-path check below refuses it. That check ignores
            // case, even on case-sensitive file systems.
            if (output == null)
                output = ReplaceExtension(path, EncryptedExtension);

            // Guard: output must not be the same as input
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(output),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Output path is the same as input: {Path.GetFileName(path)}. "
                    + "This would destroy the original file.");

            // An existing output is overwritten; nothing is written if Zencode throws, as it does
            // for a key with no usable chunk.
            byte[] encrypted = Encrypt(data, key);
            File.WriteAllBytes(output, encrypted);
            return output;
        }

        public static byte[] DecryptFile(string path, string? key = null)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found", path);

            var fsInfo = new FileInfo(path);
            // Same size limit as EncryptFile, checked before the file is read.
            if (fsInfo.Length > int.MaxValue)
                throw new InvalidOperationException(
                    $"File too large ({fsInfo.Length / 1048576L:N0} MB). "
                    + "Maximum supported size is 2 GB.");

            byte[] data = File.ReadAllBytes(path);
            // Only the header is tested, so a file whose only sign is a trailer marker passes
            // IsEncryptedFile but is refused here.
            if (!IsEncrypted(data))
                throw new InvalidOperationException($"File is not encrypted: {path}");

            return Decrypt(data, key);
        }

        public static string DecryptFileTo(string path, string? output = null, string? key = null)
        {
            // The same-path check follows before anything is read or decrypted, so an output
            // naming the input is refused up front.
            if (output == null)
                output = DefaultDecryptOutput(path);

            // Guard: output must not be the same as input
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(output),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Output path is the same as input: {Path.GetFileName(path)}. "
                    + "This would destroy the encrypted file.");

            // Decryption runs before the output folder is made, so a failed decrypt leaves no new
            // folders behind.
            byte[] decrypted = DecryptFile(path, key);
            string? dir = Path.GetDirectoryName(output);
            // Missing parent folders are created, such as out/sub for out/sub/b.cs; a bare file
            // name has no directory part and is written relative to the working folder.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllBytes(output, decrypted);
            return output;
        }

        public static bool IsEncrypted(byte[] data)
        {
            return Zencode.IsEncrypted(data);
        }

        /// <summary>
        /// Check if a file at the given path is encrypted (with or without wrapper).
        /// </summary>
        public static bool IsEncryptedFile(string path)
        {
            if (!File.Exists(path))
                return false;
            FileStream fs;
            try
            {
                // An unreadable or locked file counts as not encrypted rather than raising.
                fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            using (fs)
            {
                // Shorter files skip the header test and go straight to the trailer test;
                // ReadExactly fills the whole buffer.
                if (fs.Length >= Zencode.MagicLength)
                {
                    byte[] raw = new byte[Zencode.MagicLength];
                    fs.ReadExactly(raw, 0, Zencode.MagicLength);
                    if (Zencode.IsEncrypted(raw))
                        return true;
                }
                // Check trailing marker for wrapped files
                if (fs.Length >= 8)
                {
                    // The last eight bytes must be exact ASCII markers: a file ending "PAOZIPEX!"
                    // ends in "AOZIPEX!" and does not match.
                    fs.Seek(-8, SeekOrigin.End);
                    byte[] trailer = new byte[8];
                    fs.ReadExactly(trailer, 0, 8);
                    string marker = Encoding.ASCII.GetString(trailer);
                    if (marker == "PAOZIPEX" || marker == "PAOZIPDK")
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True only when MIRETO_LICENSED equals "1" exactly.
        /// </summary>
        public static bool IsLicensed =>
            Environment.GetEnvironmentVariable("MIRETO_LICENSED") == "1";

        public static string LicenseEmail =>
            Environment.GetEnvironmentVariable("MIRETO_LICENSE_EMAIL") ?? "";

        /// <summary>
        /// A new dictionary on each call, so the licence values reflect the environment at that
        /// moment.
        /// </summary>
        public static Dictionary<string, object?> GetProductInfo()
        {
            return new Dictionary<string, object?>
            {
                ["version"] = Version,
                ["product"] = Product,
                ["manufacturer"] = Manufacturer,
                ["licensed"] = IsLicensed,
                ["email"] = LicenseEmail,
            };
        }

        /// <summary>
        /// For a name without a dot the extension is empty, so the new one is appended rather than
        /// substituted.
        /// </summary>
        private static string ReplaceExtension(string path, string newExt)
        {
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext))
                return path + newExt;
            return Path.ChangeExtension(path, newExt);
        }

        /// <summary>
        /// The test ignores case, so "A.CSE" gives "A.cs"; other names, such as "a.bin", get
        /// ".decrypted" and become "a.bin.decrypted".
        /// </summary>
        private static string DefaultDecryptOutput(string path)
        {
            if (path.EndsWith(EncryptedExtension, StringComparison.OrdinalIgnoreCase))
                return path[..^EncryptedExtension.Length] + ".cs";
            return path + ".decrypted";
        }
    }
}
