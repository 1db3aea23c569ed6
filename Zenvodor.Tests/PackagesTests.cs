/*
 * Checks packing, zip inspection and the update artifacts built from two builds: complete
 * packages, overlay patches, deltas and merges, plus prerequisite installers. V1 and V2 differ in
 * three paths: main.exe changed by its tag, old.txt removed and new.txt added. same.txt stays
 * identical, which lets each test predict exactly which entries an artifact holds.
 */
using System.IO.Compression;
using Zenvodor;

namespace Zenvodor.Tests;

public class PackagesTests : Scratch
{
    static Dictionary<string, byte[]> V1 => new() { ["app/main.exe"] = Exe(), ["app/old.txt"] = "old"u8.ToArray(), ["app/same.txt"] = "same"u8.ToArray() };
    static Dictionary<string, byte[]> V2 => new() { ["app/main.exe"] = Exe(tag: 1), ["app/same.txt"] = "same"u8.ToArray(), ["app/new.txt"] = "new"u8.ToArray() };

    (Manifest Previous, Entry[] Expected) TwoBuilds()
    {
        Packages.PackFolder(Folder("v1", V1), At("v1.zip"), Roles);
        Packages.PackFolder(Folder("v2", V2), At("v2.zip"), Roles);
        // The previous manifest is build 1 listing V1's inspected entries with no packages; V2's
        // inspected entries are what each update must reproduce.
        return (new Manifest(1, 7, 9, 1, Draft(), Packages.Inspect(At("v1.zip"), Roles), []), Packages.Inspect(At("v2.zip"), Roles));
    }

    [Fact]
    public void PackFolderSkipsProtectedPathsAndInspectListsTheRest()
    {
        // The deployment control folder and the caller-protected keep folder must not be packed.
        var files = V1; files[".zenvodor-deployment/installed.json"] = [1]; files["keep/user.db"] = [2];
        var preserved = new List<string>();
        Packages.PackFolder(Folder("src", files), At("full.zip"), Roles, null, ["keep"], preserved.Add);
        var entries = Packages.Inspect(At("full.zip"), Roles);
        Assert.Equal(["app/main.exe", "app/old.txt", "app/same.txt"], entries.Select(e => e.Path));
        Assert.Equal(Wire.Hash(Exe()), entries[0].Sha256);
        // The preserved callback reports each skipped top-level name; Order makes the check
        // independent of enumeration order.
        Assert.Equal([".zenvodor-deployment", "keep"], preserved.Order(StringComparer.Ordinal));
    }

    [Fact]
    public void PackingRefusesOutputInsideSourceAndLinksAndInspectRefusesBadRolesAndControlFiles()
    {
        var src = Folder("src", V1);
        // Writing the zip inside its own source folder is refused.
        Assert.Throws<Fault>(() => Packages.PackFolder(src, Path.Combine(src, "out.zip"), Roles));
        var linked = Folder("linked", V1);
        // A symbolic link in the source stops packing.
        File.CreateSymbolicLink(Path.Combine(linked, "app/link.txt"), Path.Combine(linked, "app/old.txt"));
        Assert.Throws<Fault>(() => Packages.PackFolder(linked, At("linked.zip"), Roles));
        Packages.PackFolder(src, At("full.zip"), Roles);
        // A role whose executable is not in the package fails inspection.
        Assert.Throws<Fault>(() => Packages.Inspect(At("full.zip"), [new("x", "없음", "app/missing.exe")]));
        Packages.PackFolder(Folder("dll", new() { ["app/main.exe"] = Exe(dll: true) }), At("dll.zip"), Roles);
        // An executable whose header marks it a DLL cannot serve the main role.
        Assert.Throws<Fault>(() => Packages.Inspect(At("dll.zip"), Roles));
        // Packing accepts the zenvodor-remove.json control file, but Inspect refuses a complete
        // package that contains it.
        var control = V1; control["zenvodor-remove.json"] = "[]"u8.ToArray();
        Packages.PackFolder(Folder("control", control), At("control.zip"), Roles);
        Assert.Throws<Fault>(() => Packages.Inspect(At("control.zip"), Roles));
    }

    [Fact]
    public void CompleteZipStripsOneOuterFolderAndRefusesUnsafeEntries()
    {
        // Every entry sits under one outer Build folder, which CompleteZip strips.
        using (var zip = ZipFile.Open(At("outer.zip"), ZipArchiveMode.Create))
            foreach (var (name, data) in V1) using (var s = zip.CreateEntry("Build/" + name).Open()) s.Write(data);
        using (var zip = ZipFile.OpenRead(At("outer.zip")))
            Assert.Equal(["app/main.exe", "app/old.txt", "app/same.txt"], Packages.CompleteZip(zip, Roles).Keys.Order(StringComparer.Ordinal));
        // Each bad name is paired with same/x.txt: a parent climb, a dot segment, a drive prefix,
        // a segment ending in a dot, and SAME, which collides with the same folder when case is
        // ignored.
        foreach (var bad in new[] { "../evil.txt", "a/./b.txt", "c:/x.txt", "dir./x.txt", "SAME" })
        {
            using (var zip = ZipFile.Open(At("bad.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntry("same/x.txt");
                zip.CreateEntry(bad);
            }
            using (var zip = ZipFile.OpenRead(At("bad.zip"))) Assert.Throws<Fault>(() => Packages.Index(zip));
            File.Delete(At("bad.zip"));
        }
    }

    [Fact]
    public void ComparedUpdateAppliesWithOverlayDeltaAndMergeOverlay()
    {
        var (previous, expected) = TwoBuilds();
        // CompareComplete writes the patch from the v2 folder and the v1 manifest; that one patch
        // then feeds both OverlayDelta and MergeOverlay.
        Assert.Equal(3, Packages.CompareComplete(At("v2"), At("patch.zip"), previous, Roles, [], default));
        Assert.Equal(expected, Packages.OverlayDelta(At("patch.zip"), At("delta.zip"), previous, Roles, []));
        // Merging the patch onto the v1 package must yield a zip that inspects to exactly V2.
        Packages.MergeOverlay(At("v1.zip"), At("patch.zip"), At("merged.zip"), previous, []);
        Assert.Equal(expected, Packages.Inspect(At("merged.zip"), Roles));
    }

    [Fact]
    public void OverlayRefusesAnotherBaseProtectedPathsAndAnEmptyPatch()
    {
        var (previous, _) = TwoBuilds();
        Packages.CompareComplete(At("v2"), At("patch.zip"), previous, Roles, [], default);
        // Dropping the last managed file gives a base the patch was not made for.
        var other = previous with { ManagedFiles = [.. previous.ManagedFiles.SkipLast(1)] };
        Assert.Throws<Fault>(() => Packages.OverlayDelta(At("patch.zip"), At("a.zip"), other, Roles, []));
        // The patch belongs on v1.zip, so v2.zip as the base is refused.
        Assert.Throws<Fault>(() => Packages.MergeOverlay(At("v2.zip"), At("patch.zip"), At("b.zip"), previous, []));
        // The patch touches app/new.txt, so marking it protected makes Overlay refuse.
        using (var zip = ZipFile.OpenRead(At("patch.zip"))) Assert.Throws<Fault>(() => Packages.Overlay(zip, ["app/new.txt"]));
        ZipFile.Open(At("empty.zip"), ZipArchiveMode.Create).Dispose();
        // A zip with no entries is not a usable patch.
        using (var zip = ZipFile.OpenRead(At("empty.zip"))) Assert.Throws<Fault>(() => Packages.Overlay(zip, []));
    }

    [Fact]
    public void DeltaHoldsOnlyChangedFiles()
    {
        var (previous, expected) = TwoBuilds();
        Packages.Delta(At("v2.zip"), At("delta.zip"), expected, previous.ManagedFiles);
        using var zip = ZipFile.OpenRead(At("delta.zip"));
        // same.txt is unchanged and old.txt was removed, so only the changed main.exe and the
        // added new.txt are stored.
        Assert.Equal(["app/main.exe", "app/new.txt"], zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void UpdateOnlyMovesAnInstallerToItsNewVersion()
    {
        // Prerequisite installers live at zenvodor-prerequisites/code/version/file.exe.
        var old = new Entry("zenvodor-prerequisites/vcredist/14.0/vc_redist.x64.exe", 3, Wire.Hash([1, 2, 3]));
        var basis = new Manifest(1, 7, 9, 1, Draft(), [new("app/main.exe", Exe().Length, Wire.Hash(Exe())), old], []);
        var file = Path.Combine(Folder("in", new() { ["vc_redist.x64.exe"] = [4, 5, 6, 7] }), "vc_redist.x64.exe");
        // The new 14.1 installer has four bytes, replacing the three-byte 14.0 one.
        Assert.Equal(2, Prerequisites.UpdateOnly(At("up.zip"), basis, [new("vcredist", "14.1", file)], []));
        var result = Packages.OverlayDelta(At("up.zip"), At("out.zip"), basis, Roles, []);
        var requirement = Assert.Single(Prerequisites.List(result));
        // After overlaying, one vcredist requirement remains, at 14.1 with size 4.
        Assert.Equal(("vcredist", "14.1", 4L), (requirement.Code, requirement.Version, requirement.Installer.SizeBytes));
    }

    [Fact]
    public void PrerequisitesRefuseBadLayoutRepeatsAndNothingNew()
    {
        var entry = new Entry("zenvodor-prerequisites/vcredist/14.0/vc_redist.x64.exe", 3, Wire.Hash([1, 2, 3]));
        // A path with no version folder.
        Assert.Throws<Fault>(() => Prerequisites.List([entry with { Path = "zenvodor-prerequisites/vcredist/vc_redist.x64.exe" }]));
        // An installer that is not an .exe.
        Assert.Throws<Fault>(() => Prerequisites.List([entry with { Path = "zenvodor-prerequisites/vcredist/14.0/readme.txt" }]));
        // The same code twice, differing only in case.
        Assert.Throws<Fault>(() => Prerequisites.List([entry, entry with { Path = "zenvodor-prerequisites/VCREDIST/15.0/a.exe" }]));
        var file = Path.Combine(Folder("in", new() { ["vc_redist.x64.exe"] = [1, 2, 3] }), "vc_redist.x64.exe");
        var basis = new Manifest(1, 7, 9, 1, Draft(), [entry], []);
        // The version already present adds nothing new.
        Assert.Throws<Fault>(() => Prerequisites.UpdateOnly(At("same.zip"), basis, [new("vcredist", "14.0", file)], []));
        // One code given twice in a single update.
        Assert.Throws<Fault>(() => Prerequisites.UpdateOnly(At("twice.zip"), basis, [new("x", "1", file), new("x", "2", file)], []));
        // A prerequisite under a protected path.
        Assert.Throws<Fault>(() => Prerequisites.UpdateOnly(At("kept.zip"), basis, [new("x", "1", file)], ["zenvodor-prerequisites/x"]));
    }
}
