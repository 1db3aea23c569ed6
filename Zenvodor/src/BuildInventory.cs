/*
 * Reads a build's file manifest from disk and returns it only if every check passes; otherwise it
 * throws a 422 Fault. The checks cover file size, schema 1, lowercase-hex SHA-256 values, product
 * and roles, unique managed paths outside the protected rules, total size within the package
 * limit, and a file-list hash equal to FilesSha256.
 */
namespace Zenvodor;

public record BuildInventory(
    int Schema,
    string Product,
    string Version,
    Role[] Roles,
    Entry[] ManagedFiles,
    string FilesSha256,
    string PackageSha256,
    long PackageBytes,
    string BaseFilesSha256,
    string[] ProtectedPaths = null,
    string DisplayName = null)
{
    public static BuildInventory Load(string path)
    {
        using var stream = File.OpenRead(path);
        // The 32 MiB cap keeps the int cast on the next line in range.
        if (stream.Length <= 0 || stream.Length > 32 * 1024 * 1024) throw new Fault("파일 명세 크기가 올바르지 않습니다.", 422);
        var data = new byte[(int)stream.Length];
        stream.ReadExactly(data);
        var inventory = Wire.Read<BuildInventory>(data);
        if (inventory.Schema is not 1 || inventory.ManagedFiles is not { Length: > 0 and <= Packages.MaxFiles } || inventory.Roles is null
            || inventory.Roles.Any(r => r is null || r.Arguments?.Any(a => a is null) == true) || inventory.PackageBytes <= 0
            || !Hash(inventory.PackageSha256) || (inventory.BaseFilesSha256 is not null && !Hash(inventory.BaseFilesSha256)))
            throw new Fault("ZENVODORPack files.json의 형식이 올바르지 않습니다.", 422);
        Wire.Code(inventory.Product);
        if (inventory.DisplayName is not null) Wire.Text(inventory.DisplayName, 120);
        if (inventory.ProtectedPaths?.Any(string.IsNullOrWhiteSpace) == true) throw new Fault("빈 보존 경로가 있습니다.", 422);
        var protectedPaths = Paths.CheckRules(inventory.ProtectedPaths);
        // Wraps the version and roles in a draft with fixed filler values so the shared draft
        // checks validate them.
        Wire.CheckDraft(new(inventory.Version, "파일 명세", new([], [], [], []), inventory.Roles, new(inventory.Product, 1, 1, 1, false, 0, "x64", "1.0.0", false), null));
        var names = new HashSet<string>(Paths.Names);
        var total = 0L;
        foreach (var file in inventory.ManagedFiles)
        {
            // Comparing against MaxBytes - total checks the running sum without overflow. Because
            // names starts with Paths.Names, a path that repeats one of those or an earlier entry
            // fails Add.
            if (file is null || file.SizeBytes < 0 || file.SizeBytes > Packages.MaxBytes - total || !Hash(file.Sha256) || !names.Add(Paths.Managed(file.Path))
                || Paths.ProductProtected(file.Path, protectedPaths))
                throw new Fault("파일 명세에 중복·보존 경로 또는 잘못된 파일이 있습니다.", 422);
            total += file.SizeBytes;
        }
        // Each role's entry path must be a managed path or one of the seeded names.
        if (inventory.Roles.Any(r => !names.Contains(r.EntryRelativePath)) || Packages.FilesHash(inventory.ManagedFiles) != inventory.FilesSha256)
            throw new Fault("실행 파일 또는 파일 목록의 SHA-256이 명세와 다릅니다.", 422);
        return inventory;
    }
    /// <summary>
    /// A null value or one with uppercase digits fails.
    /// </summary>
    static bool Hash(string value) => value?.Length == 64 && value.All(char.IsAsciiHexDigitLower);
}
public record Role(string RoleCode, string DisplayName, string EntryRelativePath = "", string[] Arguments = null);
