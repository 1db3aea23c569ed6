/*
 * Base class for tests: each instance gets its own temporary folder, removed on Dispose. It also
 * provides builders for files, minimal executables, drafts, release manifests and self-signed
 * certificates. Release ties a packed zip to its manifest by the zip's size and file hash.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Zenvodor;

namespace Zenvodor.Tests;

/// <summary>A temporary folder per test and the builders the engine's jobs need.</summary>
public abstract class Scratch : IDisposable
{
    /// <summary>
    /// The folder is created per instance, and xUnit makes a new instance for each test, so tests
    /// never share files.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("zenvodor-test-").FullName;
    public void Dispose() => Directory.Delete(Dir, true);

    protected string At(string name) => Path.Combine(Dir, name);

    /// <summary>Writes the files under a new folder and returns its path.</summary>
    protected string Folder(string name, Dictionary<string, byte[]> files)
    {
        var root = At(name);
        foreach (var (path, data) in files)
        {
            // Keys use forward slashes, which Path.Combine accepts; parent folders are created
            // before each write.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllBytes(Path.Combine(root, path), data);
        }
        return root;
    }

    /// <summary>A PE32+ header with no sections: enough for PEReader and the role check.</summary>
    public static byte[] Exe(bool dll = false, byte tag = 0)
    {
        // The buffer has room for a 0x40-byte DOS header, the 4-byte PE signature, the 20-byte
        // COFF header, a 240-byte PE32+ optional header and one trailing tag byte.
        var image = new byte[0x40 + 4 + 20 + 240 + 1];
        // Offset 0x3C holds the PE header position, pointing at 0x40.
        image[0] = (byte)'M'; image[1] = (byte)'Z'; image[0x3C] = 0x40;
        "PE\0\0"u8.CopyTo(image.AsSpan(0x40));
        // Machine 0x8664 marks x64.
        BitConverter.TryWriteBytes(image.AsSpan(0x44), (ushort)0x8664);
        BitConverter.TryWriteBytes(image.AsSpan(0x44 + 16), (ushort)240);
        // The characteristics mark an executable, large-address-aware image, plus the DLL bit
        // 0x2000 when dll is set.
        BitConverter.TryWriteBytes(image.AsSpan(0x44 + 18), (ushort)(dll ? 0x2022 : 0x0022));
        // 0x20B is the PE32+ optional header magic; the count at offset 108 of that header
        // declares 16 data directories.
        BitConverter.TryWriteBytes(image.AsSpan(0x58), (ushort)0x20B);
        BitConverter.TryWriteBytes(image.AsSpan(0x58 + 108), 16);
        // The tag byte lets two builds carry executables with different hashes.
        image[^1] = tag;
        return image;
    }

    public static readonly Role[] Roles = [new("main", "주 프로그램", "app/main.exe")];

    public static Draft Draft(Role[]? roles = null, string code = "data", int writes = 1) =>
        new("1.0", "요약", new([], [], [], []), roles ?? Roles, new(code, 1, 2, writes, false, 0, "x64", "1.0.6", true), null);

    /// <summary>A manifest for one full package of the given file.</summary>
    public static (byte[] Bytes, Manifest Manifest, Package Package) Release(long build, Entry[] files, string zip, string[]? rules = null)
    {
        var package = new Package("a" + build, "full", new FileInfo(zip).Length, Wire.FileHash(zip));
        var manifest = new Manifest(1, 7, 9, build, Draft(), files, [package], rules);
        return (Wire.Bytes(manifest), manifest, package);
    }

    public static X509Certificate2 Certificate()
    {
        using var key = RSA.Create(2048);
        // Validity runs from a day before now to a day after, so a test never falls at the edge.
        return new CertificateRequest("CN=zenvodor test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>
    /// Passed as a method group where Install takes a factory of disposables; disposing a
    /// MemoryStream has no effect outside it.
    /// </summary>
    public static IDisposable Free() => new MemoryStream();
}
