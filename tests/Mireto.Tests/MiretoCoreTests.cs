/*
 * Checks MiretoCore with xUnit. The cases cover byte and string round trips, refusal of bad keys
 * and files, default output names, header and trailer detection, and the product description. Each
 * test instance gets its own temporary folder, which Dispose deletes along with everything Write
 * put there. Key loading is exercised by running the example program as a child process. That
 * process runs with its working folder set to the temporary folder, a chosen HOME, and a chosen or
 * absent MIRETO_KEY.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Mireto;
using Xunit;

namespace Mireto.Tests;

// Every call here passes its key: the key cache of LoadKey is static, so key loading is tested
// through the example program, a new process each run.
public class MiretoCoreTests : IDisposable
{
    private const string Key = "3a4b5c6d7e8f";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and none share
    /// files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mireto").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, byte[] data)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Returns the exit code and stdout followed by stderr. The working folder makes _dir's
    /// .mireto_key the working-folder key, and HOME steers the profile lookup on Unix-like systems.
    /// </summary>
    private (int ExitCode, string Output) RunExample(string home, string? envKey, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _dir, RedirectStandardOutput = true, RedirectStandardError = true };
        // The example's assembly is looked for beside the test assembly.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Mireto.Example.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = home;
        // The inherited MIRETO_KEY is removed first, so only envKey, when given, reaches the
        // child.
        start.Environment.Remove("MIRETO_KEY");
        if (envKey != null) start.Environment["MIRETO_KEY"] = envKey;
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void LoadKey_TakesEnvironmentThenWorkingFolderThenHome()
    {
        string home = Directory.CreateDirectory(Path.Combine(_dir, "home")).FullName;
        byte[] plain = Encoding.UTF8.GetBytes("class A { }");
        string source = Write("a.cs", plain);
        // A different key in each place lets the test tell, by which key decrypts the output,
        // where the child found its key.
        File.WriteAllText(Path.Combine(home, ".mireto_key"), "5566778899\n");
        File.WriteAllText(Path.Combine(_dir, ".mireto_key"), "2233445566\n");

        void EncryptsWith(string? envKey, string usedKey)
        {
            var (code, output) = RunExample(home, envKey, "encrypt", source);
            Assert.True(code == 0, output);
            // The default output is a.cse beside a.cs; it is deleted so the next run writes a
            // fresh one.
            Assert.Equal(plain, MiretoCore.DecryptFile(Path.Combine(_dir, "a.cse"), usedKey));
            File.Delete(Path.Combine(_dir, "a.cse"));
        }
        // The environment beats both files. With it unset, the working-folder file wins. Once that
        // file is gone, the home file is used.
        EncryptsWith("1122334455", "1122334455");
        EncryptsWith(null, "2233445566");
        File.Delete(Path.Combine(_dir, ".mireto_key"));
        EncryptsWith(null, "5566778899");
        File.Delete(Path.Combine(home, ".mireto_key"));

        // With no source left, the example prints the LoadKey error and exits with 1.
        var (failCode, failOutput) = RunExample(home, null, "encrypt", source);
        Assert.Equal(1, failCode);
        Assert.Contains("Encryption key not found", failOutput);
    }

    [Fact]
    public void EncryptAndDecrypt_RoundTripBytesAndStrings()
    {
        byte[] data = Encoding.UTF8.GetBytes("namespace N { class C { } } // データ");
        byte[] encrypted = MiretoCore.Encrypt(data, Key);
        Assert.True(MiretoCore.IsEncrypted(encrypted));
        Assert.Equal(data, MiretoCore.Decrypt(encrypted, Key));
        Assert.Equal("こんにちは", MiretoCore.DecryptString(MiretoCore.EncryptString("こんにちは", Key), Key));
    }

    [Fact]
    public void Decrypt_WithWrongKey_ThrowsFormatException()
    {
        byte[] encrypted = MiretoCore.EncryptString("class A { int x = 1; }", Key);
        Assert.Throws<FormatException>(() => MiretoCore.Decrypt(encrypted, "1122334455"));
    }

    [Theory]
    [InlineData("a", "too short")]
    [InlineData("00110022", "all-zero")]
    [InlineData("ff11ff22", "identity")]
    public void Encrypt_RefusesShortAndWeakKeys(string key, string message)
    {
        // The one-digit key "a" gives GenerateKey no chunk, so XorTransform throws "Key is too
        // short". Each case expects its own word in the ArgumentException message.
        var e = Assert.Throws<ArgumentException>(() => MiretoCore.EncryptString("x", key));
        Assert.Contains(message, e.Message);
    }

    [Fact]
    public void EncryptFile_WritesCseBesideTheSource()
    {
        byte[] plain = Encoding.UTF8.GetBytes("class A { }");
        string output = MiretoCore.EncryptFile(Write("a.cs", plain), key: Key);
        Assert.Equal(Path.Combine(_dir, "a.cse"), output);
        Assert.Equal(plain, MiretoCore.Decrypt(File.ReadAllBytes(output), Key));
        // A name without an extension gets ".cse" appended.
        Assert.Equal(Path.Combine(_dir, "Makefile.cse"), MiretoCore.EncryptFile(Write("Makefile", plain), key: Key));
    }

    [Fact]
    public void EncryptFile_RefusesMissingEncryptedAndSameOutput()
    {
        Assert.Throws<FileNotFoundException>(() => MiretoCore.EncryptFile(Path.Combine(_dir, "none.cs"), key: Key));
        string encrypted = Write("b.cs", MiretoCore.EncryptString("class B { }", Key));
        Assert.Contains("already encrypted", Assert.Throws<InvalidOperationException>(() => MiretoCore.EncryptFile(encrypted, key: Key)).Message);
        string plain = Write("c.cse", Encoding.UTF8.GetBytes("class C { }"));
        // "c.cse" maps to itself as the default output, so the same-path guard throws before
        // anything is written.
        Assert.Contains("same as input", Assert.Throws<InvalidOperationException>(() => MiretoCore.EncryptFile(plain, key: Key)).Message);
    }

    [Fact]
    public void DecryptFileTo_NamesOutputAndCreatesItsFolder()
    {
        byte[] plain = Encoding.UTF8.GetBytes("class A { }");
        string cse = Write("a.cse", MiretoCore.Encrypt(plain, Key));
        Assert.Equal(Path.Combine(_dir, "a.cs"), MiretoCore.DecryptFileTo(cse, key: Key));
        // Encrypted content in a file not ending in .cse still decrypts; only the output name
        // differs.
        Assert.Equal(Path.Combine(_dir, "a.bin.decrypted"), MiretoCore.DecryptFileTo(Write("a.bin", File.ReadAllBytes(cse)), key: Key));
        string nested = Path.Combine(_dir, "out", "sub", "b.cs");
        // The out and sub folders don't exist yet; DecryptFileTo creates them.
        MiretoCore.DecryptFileTo(cse, nested, Key);
        Assert.Equal(plain, File.ReadAllBytes(nested));
        Assert.Equal(plain, MiretoCore.DecryptFile(cse, Key));
    }

    [Fact]
    public void DecryptFileTo_RefusesPlainFileAndSameOutput()
    {
        string plain = Write("a.cse", Encoding.UTF8.GetBytes("class A { }"));
        Assert.Contains("not encrypted", Assert.Throws<InvalidOperationException>(() => MiretoCore.DecryptFileTo(plain, key: Key)).Message);
        string cse = Write("b.cse", MiretoCore.EncryptString("class B { }", Key));
        Assert.Contains("same as input", Assert.Throws<InvalidOperationException>(() => MiretoCore.DecryptFileTo(cse, cse, Key)).Message);
    }

    [Fact]
    public void IsEncryptedFile_SeesHeaderAndTrailerMarkers()
    {
        Assert.True(MiretoCore.IsEncryptedFile(Write("a.cse", MiretoCore.EncryptString("class A { }", Key))));
        // This content lacks the magic header, so only the eight-byte trailer makes it count as
        // encrypted.
        Assert.True(MiretoCore.IsEncryptedFile(Write("b.zip", Encoding.ASCII.GetBytes("wrapped payload PAOZIPEX"))));
        Assert.True(MiretoCore.IsEncryptedFile(Write("c.zip", Encoding.ASCII.GetBytes("wrapped payload PAOZIPDK"))));
        Assert.False(MiretoCore.IsEncryptedFile(Write("d.cs", Encoding.ASCII.GetBytes("class D { } // PAOZIPEX!"))));
        Assert.False(MiretoCore.IsEncryptedFile(Path.Combine(_dir, "none.cse")));
        // Seven bytes, fewer than MagicLength, so the header test fails before comparing any byte.
        Assert.False(MiretoCore.IsEncrypted(Encoding.ASCII.GetBytes("\tPAOZIP")));
    }

    [Fact]
    public void GetProductInfo_DescribesTheUnlicensedProduct()
    {
        var info = MiretoCore.GetProductInfo();
        Assert.Equal("1.0.0", info["version"]);
        Assert.Equal("mireto for .NET", info["product"]);
        Assert.Equal("Pelrira@Office", info["manufacturer"]);
        // Assumes MIRETO_LICENSED is not "1" and MIRETO_LICENSE_EMAIL is unset where the tests
        // run.
        Assert.Equal(false, info["licensed"]);
        Assert.Equal("", info["email"]);
    }
}
