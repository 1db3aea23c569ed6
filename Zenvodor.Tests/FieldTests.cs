/*
 * Exercises the launcher self-update feed against an in-memory HTTP handler, the field shelf that
 * lists and opens files from named areas, and the office-side check of file blocks. Each test runs
 * in its own Scratch folder. The feed tests sign releases with a throwaway certificate and pin it.
 */
using System.Net;
using Zenvodor;

namespace Zenvodor.Tests;

public class FieldTests : Scratch
{
    /// <summary>Answers each request path from the map, 404 otherwise.</summary>
    sealed class Server(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Matching uses the absolute path only, so the base address host is never resolved; an
        /// unknown path gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// The 300,000 bytes cycle through 0 to 255 as the cast wraps.
    /// </summary>
    static readonly byte[] Setup = [.. Enumerable.Range(0, 300_000).Select(i => (byte)i)];
    static LauncherRelease Release(Guid deployment) => new("launcher", deployment, "1.2.3.4", Setup.Length, Wire.Hash(Setup));
    /// <summary>
    /// .invalid is a reserved top-level domain, so the base address cannot reach a real host.
    /// </summary>
    static HttpClient Client(Dictionary<string, byte[]> files) => new(new Server(files)) { BaseAddress = new("https://field.invalid/") };

    [Fact]
    public async Task SignedReleaseVerifiesAndItsInstallerDownloadsAndMatches()
    {
        using var certificate = Certificate();
        var signed = Wire.SignDocument(Wire.Bytes(Release(LauncherFeed.FieldDeployment)), certificate);
        using var http = Client(new() { ["/v1/launcher/release.p7m"] = signed, ["/v1/launcher/setup.exe"] = Setup });
        // Check returns null when no release is served, hence the ! once the file is present.
        var release = LauncherFeed.Verify((await LauncherFeed.Check(http, default))!, Wire.Pin(certificate), LauncherFeed.FieldDeployment);
        Assert.Equal(new Version(1, 2, 3), LauncherFeed.Runtime(release.Version));
        var seen = new List<int>();
        await LauncherFeed.Download(http, release, At("self-update/setup.exe"), seen.Add, default);
        // The last progress report is 100, a finished download.
        Assert.Equal(100, seen[^1]);
        using var file = File.OpenRead(At("self-update/setup.exe"));
        Assert.True(LauncherFeed.Matches(file, release));
    }

    [Fact]
    public async Task FeedRefusesAnotherDeploymentAWrongPinAndShortOrTamperedDownloads()
    {
        using var certificate = Certificate();
        var pin = Wire.Pin(certificate);
        var other = Wire.SignDocument(Wire.Bytes(Release(Guid.NewGuid())), certificate);
        Assert.Throws<Fault>(() => LauncherFeed.Verify(other, pin, LauncherFeed.FieldDeployment));
        var own = Wire.SignDocument(Wire.Bytes(Release(LauncherFeed.FieldDeployment)), certificate);
        // A 64-character pin has the length of a SHA-256 hex digest but does not match this
        // certificate.
        Assert.Throws<Fault>(() => LauncherFeed.Verify(own, new string('a', 64), LauncherFeed.FieldDeployment));
        // A two-part version is refused as malformed, unlike the four-part one.
        var malformed = Wire.SignDocument(Wire.Bytes(Release(LauncherFeed.FieldDeployment) with { Version = "1.2" }), certificate);
        Assert.Throws<Fault>(() => LauncherFeed.Verify(malformed, pin, LauncherFeed.FieldDeployment));
        using var empty = Client([]);
        // With nothing served, Check answers null rather than throwing.
        Assert.Null(await LauncherFeed.Check(empty, default));
        var tampered = (byte[])Setup.Clone(); tampered[5] ^= 1;
        // Three bodies must fail: only the first 1000 bytes, one flipped bit at index 5, and one
        // extra trailing byte. Each must throw and leave no file in the test folder.
        foreach (var body in new[] { Setup[..1000], tampered, [.. Setup, 1] })
        {
            using var http = Client(new() { ["/v1/launcher/setup.exe"] = body });
            await Assert.ThrowsAsync<Fault>(() => LauncherFeed.Download(http, Release(LauncherFeed.FieldDeployment), At("setup.exe"), _ => { }, default));
            Assert.Empty(Directory.GetFiles(Dir));
        }
    }

    [Fact]
    public void ShelfListsAreasFoldersAndFilesThenOpensAListedFile()
    {
        var shared = Folder("shared", new() { ["exports/day.csv"] = "1,2"u8.ToArray(), ["note.txt"] = "메모"u8.ToArray() });
        FieldShelf.Area[] areas = [new("현장 자료함", shared)];
        var shelf = new FieldShelf();
        var top = Assert.Single(shelf.List("", areas));
        // The top level lists the area as a folder entry with a valid key and the area's display
        // name.
        Assert.True(top.Folder && FieldFiles.Key(top.Key) && top.Name == "현장 자료함");
        var inside = shelf.List(top.Key, areas);
        // The area's children are exports, then note.txt, each carrying a modified time.
        Assert.Equal(["exports", "note.txt"], inside.Select(e => e.Name));
        Assert.All(inside, e => Assert.NotNull(e.Modified));
        var day = Assert.Single(shelf.List(inside[0].Key, areas));
        using var file = shelf.Open(day.Key, areas);
        // CheckVersion passes while the file is unchanged since it was opened.
        shelf.CheckVersion(day.Key, file);
        Assert.Equal("1,2", new StreamReader(file).ReadToEnd());
    }

    [Fact]
    public void ShelfRefusesUnlistedKeysDroppedAreasAndChangedFiles()
    {
        var shared = Folder("shared", new() { ["note.txt"] = "메모"u8.ToArray() });
        // The link points outside the area; the Assert.Single below shows that listing leaves it
        // out.
        File.CreateSymbolicLink(Path.Combine(shared, "link.txt"), "/etc/hostname");
        FieldShelf.Area[] areas = [new("현장 자료함", shared)];
        var shelf = new FieldShelf();
        var top = shelf.List("", areas)[0];
        var note = Assert.Single(shelf.List(top.Key, areas));
        // A key List never produced, a key naming a folder, and a valid key with no areas are each
        // refused.
        Assert.Throws<Fault>(() => shelf.Open(Wire.Hash([1]), areas));
        Assert.Throws<Fault>(() => shelf.Open(top.Key, areas));
        Assert.Throws<Fault>(() => shelf.Open(note.Key, []));
        using var file = shelf.Open(note.Key, areas);
        // Appending after Open changes the file, so CheckVersion must refuse it.
        File.AppendAllText(Path.Combine(shared, "note.txt"), "추가");
        Assert.Throws<Fault>(() => shelf.CheckVersion(note.Key, file));
    }

    [Fact]
    public void OfficeSideTakesTheSingleHashedBlockOfAnEmptyFile()
    {
        // An empty file is one zero-length block that still carries the hash of empty content;
        // without that hash it is invalid.
        var empty = new Desktop.FileBlock(0, 0, [], Wire.Hash([]));
        Assert.True(Desktop.FieldFiles.Valid(empty, 0, false));
        Assert.False(Desktop.FieldFiles.Valid(empty with { Sha256 = null }, 0, false));
    }
}
