/*
 * Lists folders and files under the given areas and hands out a key for each. Entries can later be
 * opened only by those keys, never by a path from the caller. List fills the shared listed
 * dictionary through Remember, and Find, Open and CheckVersion read from it, so an entry must be
 * listed before it can be opened.
 */
namespace Zenvodor;

/// <summary>
/// The field PC's side of the file relay: only entries it has listed can be read, by their key.
/// </summary>
public sealed class FieldShelf
{
    public record Area(string Name, string Path);
    record Listed(string Area, string Path, bool Folder, long Size, DateTime Modified);
    readonly Dictionary<string, Listed> listed = new(StringComparer.Ordinal);

    string Remember(string area, FileSystemInfo item, bool folder)
    {
        // The key hashes the area root together with the full path, so listing the same item again
        // gives the same key and refreshes its size and time.
        var key = Wire.Hash(System.Text.Encoding.UTF8.GetBytes(area + "\n" + item.FullName));
        listed[key] = new(area, item.FullName, folder, folder ? 0 : ((FileInfo)item).Length, item.LastWriteTimeUtc);
        return key;
    }

    /// <summary>
    /// An entry counts only while its area root is still among the areas passed in now, so dropping
    /// an area stops keys that were already handed out.
    /// </summary>
    Listed Find(string key, Area[] areas) =>
        listed.TryGetValue(key, out var item) && areas.Any(a => Paths.Names.Equals(a.Path, item.Area))
            ? item : throw new Fault("목록에 없는 자료입니다. 목록을 다시 요청해 주세요.", 422);

    public FieldFileEntry[] List(string key, Area[] areas)
    {
        if (key == "")
            return [.. areas.Where(a => Directory.Exists(a.Path)).Select(a =>
            {
                var folder = new DirectoryInfo(a.Path);
                return new FieldFileEntry(Remember(a.Path, folder, true), a.Name, true, 0, folder.LastWriteTimeUtc);
            })];
        var parent = Find(key, areas);
        if (!parent.Folder) throw new Fault("폴더가 아닙니다.", 422);
        Paths.RejectLink(parent.Path);
        // Reparse points are skipped, folders sort before files (false orders before true), and at
        // most 1000 items are listed.
        return [.. new DirectoryInfo(parent.Path).EnumerateFileSystemInfos()
            .Where(i => (i.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderBy(i => i is FileInfo).ThenBy(i => i.Name, Paths.Names).Take(1000)
            .Select(i => new FieldFileEntry(Remember(parent.Area, i, i is DirectoryInfo), i.Name, i is DirectoryInfo,
                i is FileInfo f ? f.Length : 0, i.LastWriteTimeUtc))];
    }

    public FileStream Open(string key, Area[] areas)
    {
        var item = Find(key, areas);
        if (item.Folder) throw new Fault("폴더는 받을 수 없습니다.", 422);
        return new(item.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public void CheckVersion(string key, FileStream file)
    {
        // A file written after it was listed is refused instead of being sent as the listed one.
        if (!listed.TryGetValue(key, out var item) || file.Length != item.Size || File.GetLastWriteTimeUtc(file.Name) != item.Modified)
            throw new Fault("목록 이후 현장 파일이 변경되었습니다. 목록을 다시 요청해 주세요.", 422);
    }
}
