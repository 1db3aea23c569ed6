/*
 * Validates and packages installer prerequisites stored as folder/code/version/installer entries.
 * List checks the entries under the prerequisites folder and yields one requirement per code.
 * UpdateOnly hashes each chosen installer and compares it with the base manifest's requirements.
 * It then writes changed installers into a new zip, with any superseded paths and a hash proof of
 * the base and resulting file sets.
 */
namespace Zenvodor;

public record InstallerInput(string Code, string Version, string File)
{
    public string Relative => Paths.Managed($"{Prerequisites.Folder}/{Code}/{Version}/{Path.GetFileName(File)}");
}
public record Requirement(string Code, string Version, Entry Installer);
public static class Prerequisites
{
    public const string Folder = "zenvodor-prerequisites";
    /// <summary>
    /// Accepts 1 to 64 letters, digits, dots, underscores or hyphens, starting with a letter or
    /// digit, so vc-redist.x64 passes but .hidden fails.
    /// </summary>
    static bool Token(string s) => System.Text.RegularExpressions.Regex.IsMatch(s, """\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z""");
    public static Requirement[] List(IEnumerable<Entry> files)
    {
        var map = new Dictionary<string, Requirement>(Paths.Names);
        foreach (var item in files.Where(e => e.Path.StartsWith(Folder + "/", StringComparison.OrdinalIgnoreCase)))
        {
            var parts = Paths.Managed(item.Path).Split('/');
            // Exactly four segments are required, so a nested subfolder or an empty installer is
            // rejected.
            if (parts.Length != 4 || !Token(parts[1]) || !Token(parts[2]) ||
                Path.GetExtension(parts[3]).ToLowerInvariant() is not(".exe" or ".msi") || item.SizeBytes <= 0)
                throw new Fault("종속성 경로는 zenvodor-prerequisites/코드/버전/설치파일.exe 또는 .msi 형식이어야 합니다. " + item.Path, 422);
            // Two versions of one code fail here rather than one silently replacing the other.
            if (!map.TryAdd(parts[1], new(parts[1], parts[2], item)))
                throw new Fault("같은 종속성 코드에는 설치 파일 하나만 등록할 수 있습니다. " + parts[1], 422);
        }
        return [.. map.Values.OrderBy(x => x.Code, Paths.Names)];
    }
    public static void Append(System.IO.Compression.ZipArchive archive, InstallerInput[] items)
    { foreach (var item in items) System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, item.File, item.Relative, System.IO.Compression.CompressionLevel.Fastest); }
    public static int UpdateOnly(string output, Manifest basis, InstallerInput[] inputs, string[] rules)
    {
        if (inputs.Length == 0) throw new Fault("등록할 종속성 설치 파일을 선택해 주세요.", 422);
        var keep = basis.ManagedFiles.Where(e => !Paths.ProductProtected(e.Path, rules)).ToDictionary(e => e.Path, Paths.Names);
        var old = List(keep.Values).ToDictionary(r => r.Code, Paths.Names);
        var remove = new List<string>(); var codes = new HashSet<string>(Paths.Names); int added = 0;
        using (var archive = System.IO.Compression.ZipFile.Open(output, System.IO.Compression.ZipArchiveMode.Create))
        {
            foreach (var item in inputs)
            {
                var rel = item.Relative;
                if (!codes.Add(item.Code) || Paths.ProductProtected(rel, rules)) throw new Fault("종속성 코드와 현장 보존 경로를 확인해 주세요.", 422);
                using var source = File.OpenRead(item.File);
                var next = new Entry(rel, source.Length, Packages.CopyChecked(source, Stream.Null, source.Length));
                // Called only for its checks, so a bad path throws before anything is written.
                List([next]);
                if (old.TryGetValue(item.Code, out var current))
                {
                    // An identical installer needs no update; if every input is like this, added
                    // stays zero and the call fails.
                    if (current.Installer == next) continue;
                    // A new version of an existing code lives at a different path, so the old
                    // installer leaves the kept set and is listed for removal.
                    if (!Paths.Names.Equals(current.Installer.Path, rel)) { keep.Remove(current.Installer.Path); remove.Add(current.Installer.Path); }
                }
                source.Position = 0;
                using var stream = archive.CreateEntry(rel, System.IO.Compression.CompressionLevel.Fastest).Open();
                // Hashing again while copying catches a file that changed after the first read.
                if (Packages.CopyChecked(source, stream, next.SizeBytes) != next.Sha256)
                    throw new Fault("종속성 설치 파일이 변경되었습니다.", 422);
                keep[rel] = next; added++;
            }
            if (added == 0) throw new Fault("선택한 설치 파일과 버전이 기준 빌드에 이미 등록되어 있습니다.", 422);
            if (remove.Count > 0) using (var item = archive.CreateEntry("zenvodor-remove.json").Open()) item.Write(Wire.Bytes(remove));
            using var proof = archive.CreateEntry("zenvodor-base.json").Open();
            proof.Write(Wire.Bytes(new Packages.FileSetProof(Packages.FilesHash(basis.ManagedFiles), Packages.FilesHash(keep.Values))));
            // One new code plus one replaced version gives 2 added plus 1 removal, returning 3.
            return added + remove.Count;
        }
    }
}
