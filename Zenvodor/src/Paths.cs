namespace Zenvodor;

/// <summary>
/// Path rules shared by packaging, install and the desktop. Names compare as Windows compares them.
/// </summary>
public static class Paths
{
    public static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
    const string Work = ".zenvodor-deployment";
    // Windows' set, spelled out so the rules are the same on every OS the engine runs on.
    static readonly char[] Invalid = [.. Enumerable.Range(0, 32).Select(c => (char)c), '"', '<', '>', '|', ':', '*', '?', '\\', '/'];

    /// <summary>
    /// The '/'-separated relative form, or null for a rooted path or a bad segment; never throws.
    /// </summary>
    public static string? Relative(string path)
    {
        var parts = path.Replace('\\', '/').Split('/');
        return parts.Any(p => p.Length == 0 || p is "." or ".." || p.EndsWith('.') || p.EndsWith(' ') || p.IndexOfAny(Invalid) >= 0)
            ? null : string.Join('/', parts);
    }

    /// <summary>
    /// Refuses what SetupFiles.Read refuses in a payload, and the deployment's own work folder.
    /// </summary>
    public static string Managed(string path) =>
        path is null || path.Contains('\\') || Relative(path) is not { } value || Protected(value)
            ? throw new Fault("관리 파일 경로가 올바르지 않습니다. " + path, 422) : value;

    public static bool Protected(string path) => Names.Equals(path.Replace('\\', '/').Split('/')[0], Work);

    public static bool ProductProtected(string path, string[]? rules) =>
        rules?.Any(rule => Names.Equals(path, rule) || path.StartsWith(rule + "/", StringComparison.OrdinalIgnoreCase)) == true;

    public static string[] CheckRules(string[]? rules) => rules?.Select(Managed).ToArray() ?? [];

    public static string Under(string root, string relative)
    {
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(parent, relative));
        if (Path.IsPathRooted(relative) || !full.StartsWith(parent, StringComparison.OrdinalIgnoreCase) || full.Length == parent.Length)
            throw new Fault("허용된 폴더 밖의 경로입니다. " + relative, 422);
        return full;
    }

    public static void RejectLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new Fault("연결 경로(링크·정션)는 사용할 수 없습니다. " + path, 422);
    }
}
