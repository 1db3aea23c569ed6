/*
 * Covers the signing, compatibility, transfer-planning and path rules in Wire, BuildInventory and
 * Paths with small hand-made values. Catalogs are built for a deployment id fixed per test run and
 * for company 7, then signed with a throwaway certificate.
 */
using System.Security.Cryptography;
using Zenvodor;

namespace Zenvodor.Tests;

public class WireTests : Scratch
{
    static readonly Guid Deployment = Guid.NewGuid();
    static Catalog Catalog(long revision) => new(2, Deployment, revision, new(7, "회사", "acme", "#336699", 0, null, ""),
        [new(new(9, 7, "제품", "prod", Roles), [], [], [], [])]);

    [Fact]
    public void SignedCatalogVerifiesAgainstItsPinDeploymentCompanyAndFloor()
    {
        using var certificate = Certificate();
        var signed = Wire.Sign(Catalog(3), certificate);
        var pin = Wire.Pin(certificate);
        // The pin matches even in upper case, and floor 2 lies below revision 3, so verification
        // passes.
        Assert.Equal(3, Wire.Verify(signed, pin.ToUpperInvariant(), Deployment, 7, 2).Revision);
        // Each refusal changes one input: a pin matching no certificate, another deployment,
        // company 8, then floor 4 above revision 3.
        Assert.Throws<Fault>(() => Wire.Verify(signed, new string('0', 64), Deployment, 7, 0));
        Assert.Throws<Fault>(() => Wire.Verify(signed, pin, Guid.NewGuid(), 7, 0));
        Assert.Throws<Fault>(() => Wire.Verify(signed, pin, Deployment, 8, 0));
        Assert.Throws<Fault>(() => Wire.Verify(signed, pin, Deployment, 7, 4));
        var data = Wire.Bytes(Catalog(3));
        // The catalog bytes appear unchanged inside the signed blob, so flipping one bit of that
        // content breaks the signature itself.
        var at = signed.AsSpan().IndexOf(data);
        signed[at + 10] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => Wire.VerifyDocument(signed, pin));
    }

    [Fact]
    public void CompatibleNeedsTheSameCodeNoMigrationAndTheWrittenDataRange()
    {
        var current = Draft(writes: 1).Compatibility;
        var next = Draft(writes: 2).Compatibility;
        // Raising writes from 1 to 2 stays compatible, and so does having no current build.
        Assert.True(Wire.Compatible(next, current));
        Assert.True(Wire.Compatible(next, null));
        Assert.False(Wire.Compatible(next with { Code = "other" }, current));
        Assert.False(Wire.Compatible(next with { RequiresMigration = true }, current));
        Assert.False(Wire.Compatible(next with { ReadMin = 2 }, current));
        // With no current build, MinLauncher 1.0.7 and arch x86 are each refused, while the
        // draft's 1.0.6 and x64 pass.
        Assert.False(Wire.Compatible(next with { MinLauncher = "1.0.7" }, null));
        Assert.False(Wire.Compatible(next with { TargetArch = "x86" }, null));
        // ForPackageReader raises MinLauncher to at least 1.0.6: 1.0.0 becomes 1.0.6, and 2.0.0
        // stays.
        Assert.Equal("1.0.6", Wire.ForPackageReader(Draft() with { Compatibility = next with { MinLauncher = "1.0.0" } }).Compatibility.MinLauncher);
        Assert.Equal("2.0.0", Wire.ForPackageReader(Draft() with { Compatibility = next with { MinLauncher = "2.0.0" } }).Compatibility.MinLauncher);
    }

    [Fact]
    public void TransferPlanPrefersTheDirectDeltaThenResumesTheChain()
    {
        Package Delta(string id, long from) => new(id, "delta", 1, "", from, "h" + from);
        var full = new Package("full", "full", 10, "");
        // Build 4 offers a full package and a direct delta from build 3; its install chain is
        // full, then deltas from 2 and from 3.
        var target = new Manifest(1, 7, 9, 4, Draft(), [], [full, Delta("d3", 3)], null, [full, Delta("c2", 2), Delta("c3", 3)]);
        // From build 3 with the matching hash, the direct delta d3 alone is enough.
        Assert.Equal(["d3"], Wire.TransferPlan(target, 3, "h3").Select(p => p.ArtifactId));
        // From build 2 there is no direct delta, so the chain resumes at c2 and continues with c3.
        Assert.Equal(["c2", "c3"], Wire.TransferPlan(target, 2, "h2").Select(p => p.ArtifactId));
        // From build 1 nothing applies directly, so the plan is the whole chain starting with
        // full.
        Assert.Equal(["full", "c2", "c3"], Wire.TransferPlan(target, 1, "h1").Select(p => p.ArtifactId));
        // With no chain and no starting build, only the full package is planned.
        Assert.Equal(["full"], Wire.TransferPlan(target with { InstallChain = null }, null, null!).Select(p => p.ArtifactId));
    }

    [Fact]
    public void CheckDraftRefusesBadRolesRangesAndNotes()
    {
        Wire.CheckDraft(Draft());
        // Refused drafts: a repeated role, a role pointing at a DLL, a path escaping the root, an
        // argument with a newline, writes of 3, and an empty release note.
        Assert.Throws<Fault>(() => Wire.CheckDraft(Draft([.. Roles, .. Roles])));
        Assert.Throws<Fault>(() => Wire.CheckDraft(Draft([new("main", "주", "app/main.dll")])));
        Assert.Throws<Fault>(() => Wire.CheckDraft(Draft([new("main", "주", "../main.exe")])));
        Assert.Throws<Fault>(() => Wire.CheckDraft(Draft([new("main", "주", "app/main.exe", ["a\nb"])])));
        Assert.Throws<Fault>(() => Wire.CheckDraft(Draft(writes: 3)));
        Assert.Throws<Fault>(() => Wire.CheckDraft(Draft() with { ReleaseNotes = new([""], [], [], []) }));
    }

    [Fact]
    public void BuildInventoryLoadsAndRefusesRepeatsProtectedPathsAndAWrongListHash()
    {
        Entry[] files = [new("app/main.exe", 10, Wire.Hash([1])), new("app/a.txt", 1, Wire.Hash([2]))];
        var inventory = new BuildInventory(1, "prod", "1.0", Roles, files, Packages.FilesHash(files), Wire.Hash([3]), 100, null!, ["data"]);
        void Save(BuildInventory value) => File.WriteAllBytes(At("files.json"), Wire.Bytes(value));
        Save(inventory);
        Assert.Equal(["data"], BuildInventory.Load(At("files.json")).ProtectedPaths);
        // A path differing only in case repeats a file; FilesSha256 is recomputed so the repeat,
        // not the hash, is what fails.
        Entry[] repeated = [.. files, files[1] with { Path = "APP/A.TXT" }];
        Save(inventory with { ManagedFiles = repeated, FilesSha256 = Packages.FilesHash(repeated) });
        Assert.Throws<Fault>(() => BuildInventory.Load(At("files.json")));
        // Protecting app would cover managed files.
        Save(inventory with { ProtectedPaths = ["app"] });
        Assert.Throws<Fault>(() => BuildInventory.Load(At("files.json")));
        // A list hash that does not match the files.
        Save(inventory with { FilesSha256 = Wire.Hash([4]) });
        Assert.Throws<Fault>(() => BuildInventory.Load(At("files.json")));
        // A role whose executable is not among the files.
        Save(inventory with { Roles = [new("main", "주", "app/other.exe")] });
        Assert.Throws<Fault>(() => BuildInventory.Load(At("files.json")));
    }

    [Fact]
    public void PathsKeepEveryPathInsideItsRoot()
    {
        Assert.Equal("a/b.txt", Paths.Managed("a/b.txt"));
        // Each bad path breaks one rule: empty, a backslash, a leading slash, an empty segment,
        // dot segments, a trailing dot, a trailing space, a drive colon, a wildcard, and the
        // control folder in any case.
        foreach (var bad in new[] { "", "a\\b", "/a", "a//b", "./a", "a/..", "a./b", "a /b", "c:x", "a/b?", ".ZENVODOR-deployment/x" })
            Assert.Throws<Fault>(() => Paths.Managed(bad));
        // Relative turns backslashes into slashes and returns null for a path climbing out.
        Assert.Equal("a/b", Paths.Relative("a\\b"));
        Assert.Null(Paths.Relative("../a"));
        Assert.Equal(Path.Combine(Dir, "a", "b"), Paths.Under(Dir, "a/b"));
        Assert.Throws<Fault>(() => Paths.Under(Dir, "../x"));
        // An absolute path is refused even when it names a real folder.
        Assert.Throws<Fault>(() => Paths.Under(Dir, Path.GetTempPath()));
        // Protection matches whole leading segments regardless of case: Data/x.db sits under data,
        // but database.db does not.
        Assert.True(Paths.ProductProtected("Data/x.db", ["data"]));
        Assert.False(Paths.ProductProtected("database.db", ["data"]));
        Assert.False(Paths.ProductProtected("data", null));
        Assert.Throws<Fault>(() => Paths.CheckRules(["../x"]));
    }
}
