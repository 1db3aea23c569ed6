/*
 * Drives Install through prepare, apply, uninstall and crash recovery on real folders under the
 * scratch directory. Builds are packed from in-memory file maps. The helpers compute consent
 * against the install's current build; tests that check refusal alter it by hand.
 */
using Zenvodor;

namespace Zenvodor.Tests;

public class InstallTests : Scratch
{
    (byte[] Bytes, Manifest Manifest, Package Package) Build(long build, Dictionary<string, byte[]> files)
    {
        // Each build gets its own source folder and zip, named by build number.
        var zip = At($"v{build}.zip");
        Packages.PackFolder(Folder($"v{build}", files), zip, Roles);
        return Release(build, Packages.Inspect(zip, Roles), zip);
    }

    static Installed Prepare(Install install, (byte[] Bytes, Manifest Manifest, Package Package) release, string zip) =>
        install.Prepare(release.Bytes, Install.Consent(release.Manifest, Wire.Hash(release.Bytes), install.Current), release.Package, zip);

    static void Apply(Install install, Installed target, Action<int>? afterFile = null) =>
        install.Apply(target, Install.Consent(target.Manifest, target.ManifestSha256, install.Current), Free, afterFile);

    [Fact]
    public void PrepareApplyThenUninstallKeepsFieldFiles()
    {
        var v1 = Build(1, new() { ["app/main.exe"] = Exe(), ["app/a.txt"] = "a"u8.ToArray() });
        var install = new Install(At("site"));
        var target = Prepare(install, v1, At("v1.zip"));
        Apply(install, target);
        Assert.Equal(target.ManifestSha256, install.Current!.ManifestSha256);
        Assert.Equal("a", File.ReadAllText(At("site/app/a.txt")));
        File.WriteAllText(At("site/app/user.txt"), "현장");
        // Uninstall removes managed files only; user.txt was created after apply, is not in the
        // manifest, and survives.
        install.Uninstall(7, 9, target.ManifestSha256, Free);
        Assert.Null(install.Current);
        Assert.False(File.Exists(At("site/app/main.exe")));
        Assert.True(File.Exists(At("site/app/user.txt")));
    }

    [Fact]
    public void RecoverRestoresThePreviousBuildAfterAnInterruptedApply()
    {
        var v1 = Build(1, new() { ["app/main.exe"] = Exe(), ["app/a.txt"] = "a"u8.ToArray() });
        var v2 = Build(2, new() { ["app/main.exe"] = Exe(tag: 2), ["app/a.txt"] = "b"u8.ToArray(), ["app/c.txt"] = "c"u8.ToArray() });
        var install = new Install(At("site"));
        Apply(install, Prepare(install, v1, At("v1.zip")));
        var next = Prepare(install, v2, At("v2.zip"));
        // The copy taken after the first replaced file is what a crash at that point leaves on disk.
        Assert.Throws<IOException>(() => Apply(install, next, _ =>
        {
            // Everything except product.lock is copied just after the first file is replaced.
            foreach (var file in Directory.EnumerateFiles(At("site"), "*", SearchOption.AllDirectories).Where(f => !f.EndsWith("product.lock")))
            {
                var copy = At("crash/" + Path.GetRelativePath(At("site"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
            // Throwing stops Apply part way, as a power cut would.
            throw new IOException("전원 차단");
        }));
        // The live site is swapped for the snapshot, so the next Install sees the half-applied
        // state.
        Directory.Delete(At("site"), true);
        Directory.Move(At("crash"), At("site"));
        var after = new Install(At("site"));
        Assert.True(after.Interrupted);
        after.Recover(Free);
        Assert.False(after.Interrupted);
        // Recovery rolls back to build 1: a.txt is restored, c.txt from build 2 is gone, and
        // main.exe matches the untagged v1 bytes.
        Assert.Equal(1, after.Current!.Manifest.BuildNo);
        Assert.Equal("a", File.ReadAllText(At("site/app/a.txt")));
        Assert.False(File.Exists(At("site/app/c.txt")));
        Assert.Equal(Exe(), File.ReadAllBytes(At("site/app/main.exe")));
    }

    [Fact]
    public void InstallRefusesTamperedPackagesStaleConsentAndUnmanagedFiles()
    {
        var v1 = Build(1, new() { ["app/main.exe"] = Exe(), ["app/a.txt"] = "a"u8.ToArray() });
        var install = new Install(At("site"));
        var consent = Install.Consent(v1.Manifest, Wire.Hash(v1.Bytes), null);
        // A package hash that differs from the zip's is refused.
        Assert.Throws<Fault>(() => install.Prepare(v1.Bytes, consent, v1.Package with { Sha256 = new string('0', 64) }, At("v1.zip")));
        // Consent naming build 2 does not match the build 1 manifest.
        Assert.Throws<Fault>(() => install.Prepare(v1.Bytes, consent with { Build = 2 }, v1.Package, At("v1.zip")));
        var target = install.Prepare(v1.Bytes, consent, v1.Package, At("v1.zip"));
        // Consent claiming a current build while nothing is installed is stale.
        Assert.Throws<Fault>(() => install.Apply(target, consent with { CurrentHash = target.ManifestSha256 }, Free));
        Directory.CreateDirectory(At("site/app"));
        File.WriteAllText(At("site/app/a.txt"), "남의 파일");
        // A file already at a managed path but not owned by the install blocks Apply. Apply leaves
        // that file untouched and records no current build.
        Assert.Throws<Fault>(() => install.Apply(target, consent, Free));
        Assert.Null(install.Current);
        Assert.Equal("남의 파일", File.ReadAllText(At("site/app/a.txt")));
        // Snapshot names may not climb out of the install folder.
        Assert.Throws<Fault>(() => install.Snapshot("../x"));
    }

    [Fact]
    public void ApplyRefusesAnIncompatibleDataFormat()
    {
        var v1 = Build(1, new() { ["app/main.exe"] = Exe() });
        var install = new Install(At("site"));
        Apply(install, Prepare(install, v1, At("v1.zip")));
        // Only the compatibility code changes, to other, and Prepare refuses the build before
        // anything is applied.
        var manifest = v1.Manifest with { BuildNo = 2, Detail = Draft(code: "other") };
        var bytes = Wire.Bytes(manifest);
        Assert.Throws<Fault>(() => install.Prepare(bytes, Install.Consent(manifest, Wire.Hash(bytes), install.Current), v1.Package, At("v1.zip")));
    }
}
