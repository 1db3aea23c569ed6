/*
 * Builds, checks and compares ZIP packages of a program folder: full packages, and incremental
 * overlays that carry changed files plus optional delete-list and base-proof control entries.
 * Index and WalkFolder turn a ZIP or a folder into relative paths under shared file-count and byte
 * limits. CopyChecked streams each file through SHA-256 while enforcing its declared length.
 * CompareComplete writes an overlay against a manifest. OverlayDelta and MergeOverlay replay an
 * overlay onto a previous build and check the result against the proof hashes, and CheckRoles and
 * CheckViqr check the role executables and required runtime files.
 */
using System.IO.Compression;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;

namespace Zenvodor;

public static class Packages
{
    /// <summary>
    /// 24 GiB, i.e. 25,769,803,776 bytes; together with MaxFiles it bounds every walked folder,
    /// indexed ZIP and merged result.
    /// </summary>
    public const long MaxBytes = 24L * 1024 * 1024 * 1024;
    public const int MaxFiles = 80_000;
    /// <summary>
    /// Sorting by ordinal path first makes the hash depend only on the set of entries, not on the
    /// order they were enumerated; it is the value stored in FileSetProof.
    /// </summary>
    public static string FilesHash(IEnumerable<Entry> files) =>
        Wire.Hash(Wire.Bytes(files.OrderBy(e => e.Path, StringComparer.Ordinal).ToArray()));

    /// <summary>
    /// Each role's entry path must exist in the file set and parse as a PE image with an optional
    /// header, the executable-image flag set and the DLL flag clear. Only the first 64 KiB of each
    /// file are read, so the headers are expected to lie within that prefix.
    /// </summary>
    private static void CheckRoles(Dictionary<string, Entry> files, Role[] roles, Func<string, Stream> open)
    {
        var header = new byte[65536];
        foreach (var role in roles)
        {
            if (!files.ContainsKey(role.EntryRelativePath))
                throw new Fault("전체본에 역할 EXE가 없습니다. " + role.EntryRelativePath, 422);
            using var stream = open(role.EntryRelativePath);
            using var memory = new MemoryStream();
            // ReadAtLeast with throwOnEndOfStream false returns a short count for files under 64
            // KiB instead of throwing, and only that many bytes are parsed.
            var count = stream.ReadAtLeast(header, header.Length, false);
            memory.Write(header, 0, count); memory.Position = 0;
            using var peReader = new PEReader(memory);
            var coff = peReader.PEHeaders.CoffHeader;
            if (peReader.PEHeaders.PEHeader is null || (coff.Characteristics & Characteristics.ExecutableImage) == 0 ||
                (coff.Characteristics & Characteristics.Dll) != 0)
                throw new Fault("역할 파일이 윈도우 실행 프로그램이 아닙니다.", 422);
        }
    }

    /// <summary>
    /// Writes a full package from a folder; FileMode.CreateNew makes the call fail if the output
    /// already exists, and installer inputs are appended after the folder contents.
    /// </summary>
    public static void PackFolder(string folder, string output, Role[] roles, Action<string>? progress = null, string[]? protectedPaths = null,
        Action<string>? preserved = null, InstallerInput[]? installers = null)
    {
        var root = Path.GetFullPath(folder);
        // Runs before the output file is created so a package inside the source folder is never
        // walked into itself.
        CheckOutput(root, output);
        using var append = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(append, ZipArchiveMode.Create);
        WalkFolder(root, protectedPaths!, (path, name, _) =>
        {
            progress?.Invoke(name);
            zip.CreateEntryFromFile(path, name, CompressionLevel.Fastest);
        }, preserved);
        Prerequisites.Append(zip, installers ?? []);
    }

    /// <summary>
    /// The separator is appended so that, for root C:\src, an output of C:\src2\a.zip passes while
    /// C:\src\a.zip or c:\SRC\x\a.zip is rejected by the case-insensitive prefix match.
    /// </summary>
    private static void CheckOutput(string root, string output)
    {
        var comparison = Path.EndsInDirectorySeparator(root)
            ? root
            : root + Path.DirectorySeparatorChar;
        if (Path.GetFullPath(output).StartsWith(comparison, StringComparison.OrdinalIgnoreCase))
            throw new Fault("원본 폴더 밖에 패키지를 생성해야 합니다.", 422);
    }

    /// <summary>
    /// Recursive walk that passes each file's full path, forward-slash relative path and length to
    /// visit, after checking the limits.
    /// </summary>
    private static void WalkFolder(string root, string[] protectedPaths, Action<string, string, long> visit,
        Action<string>? preserved)
    {
        // The counters live outside the local function, so the limits apply to the whole tree
        // rather than per directory.
        long total = 0; int count = 0;
        void Walk(string dir)
        {
            Paths.RejectLink(dir);
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
            {
                var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
                // Protected entries, including whole directories, are reported to preserved and
                // skipped without being validated or descended into.
                if (Paths.Protected(relative) || Paths.ProductProtected(relative, protectedPaths))
                { preserved?.Invoke(relative); continue; }
                Paths.Managed(relative); Paths.RejectLink(entry);
                if (Directory.Exists(entry)) Walk(entry);
                else
                {
                    var length = new FileInfo(entry).Length;
                    // Both limits are checked before visit, so the file that crosses a limit is
                    // never visited and the walk stops with a fault.
                    if (++count > MaxFiles || (total += length) > MaxBytes)
                        throw new Fault("전체본 허용 용량을 초과했습니다.", 422);
                    visit(entry, relative, length);
                }
            }
        }
        Walk(root);
    }

    public static Dictionary<string, ZipArchiveEntry> Index(ZipArchive zip) => Index(zip, "");

    /// <summary>
    /// Accepts a full-package ZIP either at its root or wrapped in one outer folder and returns the
    /// index keyed by paths below that folder. Example with roles null: entries App/run.exe and
    /// App/lib/x.dll give the single prefix App, and App/run.exe has exactly one slash and ends in
    /// .exe, so the index strips "App/".
    /// </summary>
    public static Dictionary<string, ZipArchiveEntry> CompleteZip(ZipArchive zip, Role[]? roles = null)
    {
        if (zip.Entries.Count > MaxFiles) throw new Fault("ZIP 파일 수가 너무 많습니다.", 422);
        var names = zip.Entries.Where(e => !e.FullName.EndsWith('/')).Select(e => e.FullName).ToHashSet(Paths.Names);
        // If every role path already exists at the root, no unwrapping is attempted.
        if (roles is not null && roles.All(r => names.Contains(r.EntryRelativePath))) return Index(zip);
        var prefixes = names.Select(n => n.Split('/')[0]).Distinct(Paths.Names).ToArray();
        if (roles is null && (prefixes.Length != 1 ||
            !names.Any(n => n.Count(c => c is '/') == 1 && n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))))
            return Index(zip);
        // With roles given, a single top folder must contain every role under it, otherwise the
        // layout is rejected.
        if (prefixes.Length != 1 || roles is not null && roles.Any(r => !names.Contains(prefixes[0] + "/" + r.EntryRelativePath)))
            throw new Fault("ZIP의 역할 실행 경로를 확인해 주세요.", 422);
        return Index(zip, Paths.Managed(prefixes[0]) + "/");
    }

    /// <summary>
    /// Every entry must start with prefix; the entry for the prefix folder itself is skipped, and
    /// file keys are the normalized remainder.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> Index(ZipArchive zip, string prefix)
    {
        if (zip.Entries.Count > MaxFiles) throw new Fault("ZIP 파일 수가 너무 많습니다.", 422);
        var result = new Dictionary<string, ZipArchiveEntry>(Paths.Names);
        var types = new Dictionary<string, bool>(Paths.Names);
        long total = 0;
        foreach (var item in zip.Entries)
        {
            var directory = item.FullName.EndsWith('/');
            // The upper 16 bits of the external attributes hold the Unix mode: 0xF000 masks the
            // file type, 0x4000 is a directory and 0x8000 a regular file, while 0x400 in the low
            // bits is the Windows reparse-point attribute. A type of 0 is allowed for archives
            // that set no Unix mode.
            var entryType = (item.ExternalAttributes >> 16) & 0xF000;
            if ((entryType != 0 && entryType != 0x4000 && entryType != 0x8000) ||
                (item.ExternalAttributes & 0x400) != 0 ||
                (directory && item.Length != 0) || (!directory && entryType == 0x4000))
                throw new Fault("ZIP에 일반 파일이 아닌 항목이 있습니다.", 422);
            if (!item.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new Fault("ZIP의 외곽 폴더가 일치하지 않습니다.", 422);
            if (directory && Paths.Names.Equals(item.FullName, prefix)) continue;
            var relative = directory ? item.FullName[prefix.Length..^1] : item.FullName[prefix.Length..];
            var path = Paths.Managed(relative);
            var parts = path.Split('/');
            // Records every ancestor as a directory and the last part as a file or directory.
            // Example: a file a/b marks a as a directory, so a later file entry a finds true
            // versus false and throws.
            for (var i = 1; i <= parts.Length; i++)
            {
                var name = string.Join('/', parts.Take(i));
                var asDirectory = directory || i < parts.Length;
                if (types.TryGetValue(name, out var existing) && existing != asDirectory)
                    throw new Fault("ZIP 파일과 폴더 이름이 겹칩니다.", 422);
                types[name] = asDirectory;
            }
            if (!directory)
            {
                // Comparing against MaxBytes - total instead of adding first keeps the sum from
                // overflowing; TryAdd also rejects two entries that normalize to the same path
                // under Paths.Names.
                if (!result.TryAdd(path, item) || item.Length < 0 || item.Length > MaxBytes - total)
                    throw new Fault("중복 경로나 허용 용량을 초과한 ZIP입니다.", 422);
                total += item.Length;
            }
        }
        return result;
    }

    /// <summary>
    /// Copies input to output while hashing, and returns the lowercase hex SHA-256. Passing
    /// Stream.Null hashes without keeping the bytes, which is how most callers measure a file
    /// before deciding whether to write it.
    /// </summary>
    public static string CopyChecked(Stream input, Stream output, long expected)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024]; long read = 0;
        for (int count; (count = input.Read(buffer)) > 0;)
        {
            // Stops as soon as the running total passes expected, so an oversized stream is never
            // read to its end; a short stream is caught after the loop.
            if ((read += count) > expected) throw new Fault("파일이 선언한 크기를 초과했습니다.", 422);
            digest.AppendData(buffer, 0, count); output.Write(buffer, 0, count);
        }
        if (read != expected) throw new Fault("파일 길이가 명세와 다릅니다.", 422);
        return Convert.ToHexStringLower(digest.GetHashAndReset());
    }

    /// <summary>
    /// Hashes every file of a full package and checks roles, prerequisites and runtime files,
    /// returning the entries in ordinal path order.
    /// </summary>
    public static Entry[] Inspect(string path, Role[] roles)
    {
        using var zip = ZipFile.OpenRead(path); var files = Index(zip);
        // The two control names are reserved for overlays; a full package holding them at the root
        // is rejected.
        if (files.ContainsKey("zenvodor-remove.json") || files.ContainsKey("zenvodor-base.json"))
            throw new Fault("전체본의 루트에는 증분 제어 파일을 넣을 수 없습니다.", 422);
        var result = new Dictionary<string, Entry>(Paths.Names);
        foreach (var (name, item) in files)
        { using var input = item.Open(); result.Add(name, new(name, item.Length, CopyChecked(input, Stream.Null, item.Length))); }
        CheckRoles(result, roles, name => files[name].Open());
        Prerequisites.List(result.Values);
        CheckViqr(result, roles);
        return result.Values.OrderBy(x => x.Path, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Applies only when a role file name starts with one of the two prefixes below; once either is
    /// present, both roles and the listed shared files are required.
    /// </summary>
    private static void CheckViqr(Dictionary<string, Entry> files, Role[] roles)
    {
        var names = roles.Select(r => Path.GetFileName(r.EntryRelativePath)).ToArray();
        var checker = names.Any(n => n.StartsWith("ViQR_EVA_CTRL_R23", StringComparison.OrdinalIgnoreCase));
        var worker = names.Any(n => n.StartsWith("ZenvodorAIT_ViQR_AUTO_R23", StringComparison.OrdinalIgnoreCase));
        // A required file counts only if it is non-empty and sits either at that exact path or at
        // the end of any deeper path, compared case-insensitively.
        bool Has(string suffix) => files.Any(x => x.Value.SizeBytes > 0 &&
            (Paths.Names.Equals(x.Key, suffix) || x.Key.EndsWith("/" + suffix, StringComparison.OrdinalIgnoreCase)));
        // A Zenvodor-only or unrelated package never inherits ViQR-specific runtime demands.
        if (!checker && !worker) return;
        // The loader check is made only when the browser executable sits at that exact path, and
        // it runs before the two-role check.
        if (files.ContainsKey("WebView2/msedgewebview2.exe") && !Has("WebView2/EBWebView/x64/EmbeddedBrowserWebView.dll"))
            throw new Fault("ViQR 고정형 WebView2의 x64 화면 로더가 누락되었습니다.", 422);
        if (!checker || !worker || !Has("_internal/base_library.zip") ||
            !files.Keys.Any(x => System.Text.RegularExpressions.Regex.IsMatch(x, @"^_internal/python3\d+\.dll$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) ||
            !Has("Keyence_QR_Bridge_WebPreview_x86.exe") || !Has("SDK/x86/Keyence.AutoID.SDK.dll") ||
            !Has("NovitecCameraAPI.dll") || !Has("models/wechat_qr/detect.caffemodel") || !Has("models/wechat_qr/sr.caffemodel"))
            throw new Fault("ViQR 전체 실행 폴더가 필요합니다. 두 역할, 공유 런타임, 카메라·키엔스 SDK와 판독 모델을 확인해 주세요.", 422);
    }

    /// <summary>
    /// Splits an overlay ZIP into changed files, a delete set and an optional proof. The control
    /// entries are removed from the file index so they are never treated as payload. An overlay
    /// must carry at least one file or a delete list, and nothing under a protected rule.
    /// </summary>
    public static (Dictionary<string, ZipArchiveEntry> Files, HashSet<string> Deletes, FileSetProof? Proof) Overlay(ZipArchive zip, string[] rules)
    {
        var payload = Index(zip);
        var deletes = new HashSet<string>(Paths.Names); FileSetProof? proof = null;
        if (payload.Remove("zenvodor-base.json", out var pin))
        {
            // The proof entry is limited to 1024 bytes and the delete list to 1 MiB before either
            // is read into memory.
            if (pin.Length > 1024) throw new Fault("증분 기준 정보가 너무 큽니다.", 422);
            using var input = pin.Open(); using var memory = new MemoryStream();
            CopyChecked(input, memory, pin.Length); proof = Wire.Read<FileSetProof>(memory.ToArray());
        }
        if (payload.Remove("zenvodor-remove.json", out var remove))
        {
            if (remove.Length > 1048576) throw new Fault("삭제 목록이 너무 큽니다.", 422);
            using var input = remove.Open(); using var memory = new MemoryStream();
            CopyChecked(input, memory, remove.Length);
            foreach (var file in Wire.Read<string[]>(memory.ToArray()))
            {
                // Each delete is normalized and must not be protected, must not also be a changed
                // file and must not repeat.
                var path = Paths.Managed(file); if (Paths.ProductProtected(path, rules) || payload.ContainsKey(path) || !deletes.Add(path))
                    throw new Fault("삭제 목록과 변경 파일을 확인해 주세요. " + path, 422);
            }
        }
        if ((payload.Count == 0 && remove is null) || payload.Any(p => Paths.ProductProtected(p.Key, rules)))
            throw new Fault("변경 ZIP이 비었거나 현장 보존 경로를 포함합니다.", 422);
        return (payload, deletes, proof);
    }

    /// <summary>
    /// Writes an overlay that turns the manifest's file set into the given folder or full ZIP,
    /// returning changed files plus removed paths. Unchanged files are hashed but not copied. A
    /// role file identical to the basis is still written if the basis did not list it as a role.
    /// </summary>
    public static int CompareComplete(string source, string output, Manifest basis, Role[] roles, string[] rules,
        CancellationToken ct, Action<string>? preserved = null, InstallerInput[]? installers = null,
        bool retainRegistered = false)
    {
        bool folder = Directory.Exists(source);
        if (folder) CheckOutput(Path.GetFullPath(source), output);
        using var zip = folder ? null : ZipFile.OpenRead(source);
        using var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var patch = new ZipArchive(file, ZipArchiveMode.Create);
        var old = basis.ManagedFiles.ToDictionary(e => e.Path, Paths.Names);
        var target = new Dictionary<string, Entry>(Paths.Names);
        var roleFiles = new Dictionary<string, Func<Stream>>(Paths.Names);
        var roleNames = roles.Select(r => r.EntryRelativePath).ToHashSet(Paths.Names);
        int changed = 0;
        // Hashes the file once, records it in target, and writes it only if new, different or a
        // newly named role; open is kept for role files so CheckRoles can reopen them later.
        void AddWith(string name, long length, Func<Stream> open)
        {
            ct.ThrowIfCancellationRequested();
            if (Paths.Names.Equals(name, "zenvodor-remove.json") || Paths.Names.Equals(name, "zenvodor-base.json") ||
                Paths.ProductProtected(name, rules))
                throw new Fault("배포 제어 파일 또는 제품 보존 경로가 포함되었습니다. " + name, 422);
            using var source = open();
            var candidate = new Entry(name, length, CopyChecked(source, Stream.Null, length));
            target.Add(name, candidate);
            if (roleNames.Contains(name)) roleFiles.Add(name, open);
            if (old.TryGetValue(name, out var existing) && existing == candidate &&
                (!roleNames.Contains(name) || basis.Detail.Roles.Any(r => Paths.Names.Equals(r.EntryRelativePath, name))))
                return;
            using var reread = open(); using var output = patch.CreateEntry(name, CompressionLevel.Fastest).Open();
            // The file is read a second time for writing, and a different hash means the source
            // changed between the two reads.
            if (CopyChecked(reread, output, length) != candidate.Sha256)
                throw new Fault("비교 중 원본 파일이 바뀌었습니다. " + name, 422);
            changed++;
        }
        if (zip is null)
            WalkFolder(Path.GetFullPath(source), rules, (path, name, length) => AddWith(name, length, () => File.OpenRead(path)), preserved);
        else
            foreach (var (name, item) in CompleteZip(zip, roles))
                AddWith(name, item.Length, item.Open);
        foreach (var item in installers ?? [])
            AddWith(item.Relative, new FileInfo(item.File).Length, () => File.OpenRead(item.File));
        var current = Prerequisites.List(target.Values).Select(r => r.Code).ToHashSet(Paths.Names);
        // When retainRegistered is set, installers the basis listed as prerequisites whose code is
        // missing from the new set are kept in target, so they are not deleted, though they are
        // not written to the patch.
        if (retainRegistered)
            foreach (var requirement in Prerequisites.List(basis.ManagedFiles))
                if (!current.Contains(requirement.Code) && !Paths.ProductProtected(requirement.Installer.Path, rules))
                    target.Add(requirement.Installer.Path, requirement.Installer);
        CheckRoles(target, roles, name => roleFiles[name]());
        CheckViqr(target, roles);
        var removed = old.Keys.Except(target.Keys, Paths.Names)
            .Where(n => !Paths.ProductProtected(n, rules)).Order(StringComparer.Ordinal).ToArray();
        // A delete list is written even when empty if nothing changed, because Overlay rejects an
        // overlay with no files and no delete list.
        if (removed.Length > 0 || changed == 0)
        {
            var removeData = Wire.Bytes(removed);
            if (removeData.Length > 1048576 || removed.Any(n => Paths.Protected(n) || Paths.ProductProtected(n, rules)))
                throw new Fault("삭제 목록의 크기 또는 보존 경로를 확인해 주세요.", 422);
            using var removeStream = patch.CreateEntry("zenvodor-remove.json").Open();
            removeStream.Write(removeData);
        }
        // The proof records hashes of both file sets so OverlayDelta can confirm both the starting
        // build and the replayed result.
        using (var proof = patch.CreateEntry("zenvodor-base.json").Open())
            proof.Write(Wire.Bytes(new FileSetProof(FilesHash(basis.ManagedFiles), FilesHash(target.Values))));
        return changed + removed.Length;
    }

    /// <summary>
    /// Replays an overlay onto the previous manifest, writes only files that actually differ into
    /// output, and returns the resulting entries. The proof, when present, must match the base
    /// before anything is applied and the result at the end.
    /// </summary>
    public static Entry[] OverlayDelta(string source, string output, Manifest previous, Role[] roles, string[] rules)
    {
        using var zip = ZipFile.OpenRead(source);
        var payload = Overlay(zip, rules);
        if (payload.Proof is not null && payload.Proof.BaseSha256 != FilesHash(previous.ManagedFiles))
            throw new Fault("선택한 기준 빌드는 이 증분을 만든 원본과 다릅니다.", 422);
        // Protected paths are dropped from the prior set, so deletes that name them fail the
        // lookup below.
        var prior = previous.ManagedFiles.Where(e => !Paths.ProductProtected(e.Path, rules))
            .ToDictionary(e => e.Path, Paths.Names);
        foreach (var remove in payload.Deletes)
            if (!prior.Remove(remove)) throw new Fault("기준 빌드에 삭제할 파일이 없습니다. " + remove, 422);
        using var patch = ZipFile.Open(output, ZipArchiveMode.Create);
        foreach (var (path, item) in payload.Files)
        {
            using var input = item.Open();
            var entry = new Entry(path, item.Length, CopyChecked(input, Stream.Null, item.Length));
            if (prior.TryGetValue(path, out var existing) && existing == entry) continue;
            prior[path] = entry;
            var written = patch.CreateEntry(path, CompressionLevel.Fastest);
            written.LastWriteTime = item.LastWriteTime;
            using var reread = item.Open(); using var destination = written.Open();
            CopyChecked(reread, destination, entry.SizeBytes);
        }
        Prerequisites.List(prior.Values);
        // The finished set must be non-empty and within both limits.
        if (prior.Count > MaxFiles || prior.Count == 0 || prior.Values.Sum(e => e.SizeBytes) > MaxBytes)
            throw new Fault("최종 실행 폴더가 배포 한도를 초과했습니다.", 422);
        foreach (var path in prior.Keys)
        {
            // Each slash in a path marks an ancestor; if that ancestor is itself a file key, a
            // file and a folder share a name. Example: keys a and a/b throw at slash 1.
            var slash = path.IndexOf('/'); while (slash >= 0)
            {
                if (prior.ContainsKey(path[..slash])) throw new Fault("변경 ZIP의 파일과 폴더 이름이 겹칩니다.", 422);
                slash = path.IndexOf('/', slash + 1);
            }
        }
        // A role shipped in the overlay is checked as an executable; an unshipped role must
        // already exist and already have been a role in the previous build.
        foreach (var role in roles)
            if (payload.Files.ContainsKey(role.EntryRelativePath)) CheckRoles(prior, [role], name => payload.Files[name].Open());
            else if (!prior.ContainsKey(role.EntryRelativePath) || !previous.Detail.Roles.Any(
                r => Paths.Names.Equals(r.EntryRelativePath, role.EntryRelativePath)))
                throw new Fault("새 역할의 실행 파일을 변경 ZIP에 포함해 주세요.", 422);
        CheckViqr(prior, roles);
        if (payload.Proof is not null && payload.Proof.TargetSha256 != FilesHash(prior.Values))
            throw new Fault("증분을 적용한 결과가 개발자가 빌드한 완성 폴더와 다릅니다.", 422);
        return prior.Values.OrderBy(x => x.Path, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Builds a new full ZIP from a basis full ZIP plus an overlay. The basis must hold exactly the
    /// manifest's files, and each delete must name one of them. Files kept from the basis are
    /// hash-checked against the manifest as they are copied, and results are written in ordinal
    /// path order.
    /// </summary>
    public static void MergeOverlay(string basis, string overlay, string output, Manifest previous, string[] rules)
    {
        using var oldZip = ZipFile.OpenRead(basis);
        using var patchZip = ZipFile.OpenRead(overlay);
        var oldFiles = Index(oldZip);
        var patch = Overlay(patchZip, rules);
        var oldManifest = previous.ManagedFiles.ToDictionary(e => e.Path, Paths.Names);
        if (!oldFiles.Keys.ToHashSet(Paths.Names).SetEquals(oldManifest.Keys) ||
            !patch.Deletes.IsSubsetOf(oldManifest.Keys))
            throw new Fault("기준 빌드의 파일 목록과 삭제 대상이 다릅니다.", 422);
        var next = oldFiles.Where(p => !patch.Deletes.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value, Paths.Names);
        // Overlay files replace basis entries of the same path or add new ones.
        foreach (var (path, value) in patch.Files) next[path] = value;
        if (next.Count > MaxFiles || next.Values.Sum(e => e.Length) > MaxBytes)
            throw new Fault("최종 실행 폴더가 배포 한도를 초과했습니다.", 422);
        using var result = ZipFile.Open(output, ZipArchiveMode.Create);
        foreach (var (path, item) in next.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var destination = result.CreateEntry(path, CompressionLevel.Fastest);
            destination.LastWriteTime = item.LastWriteTime;
            using var input = item.Open(); using var target = destination.Open();
            var hash = CopyChecked(input, target, item.Length);
            // The check runs after the entry has been copied into the result, so a mismatch throws
            // with that entry already written.
            if (!patch.Files.ContainsKey(path) && hash != oldManifest[path].Sha256)
                throw new Fault("기준 전체본의 파일 해시가 다릅니다. " + path, 422);
        }
    }

    /// <summary>
    /// Writes into output every target entry that is absent from previous or differs from it,
    /// copying bytes from the full ZIP and requiring each copy's hash to equal the target entry.
    /// </summary>
    public static void Delta(string full, string output, Entry[] target, Entry[] previous)
    {
        var basis = previous.ToDictionary(e => e.Path, Paths.Names);
        using var zip = ZipFile.OpenRead(full);
        var source = Index(zip);
        using var delta = ZipFile.Open(output, ZipArchiveMode.Create);
        foreach (var entry in target.Where(e => !basis.TryGetValue(e.Path, out var old) || old != e))
        {
            using var input = source[entry.Path].Open();
            var item = delta.CreateEntry(entry.Path, CompressionLevel.Fastest);
            item.LastWriteTime = source[entry.Path].LastWriteTime;
            using var stream = item.Open();
            if (CopyChecked(input, stream, entry.SizeBytes) != entry.Sha256)
                throw new Fault("증분 원본 검증에 실패했습니다.", 422);
        }
    }
    /// <summary>
    /// Base and target file-set hashes as produced by FilesHash; stored as the base-proof control
    /// entry of an overlay.
    /// </summary>
    public record FileSetProof(string BaseSha256, string TargetSha256);
}
