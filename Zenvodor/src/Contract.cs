/*
 * Shared rules for packaging and verifying releases. Catalogs are serialized with one fixed JSON
 * setup, wrapped in a CMS signature, and accepted only when the signer's public-key pin and the
 * expected deployment, company and revision match. Draft checks, compatibility tests and transfer
 * planning turn every rejection into a Fault. Files are written through a temporary file and then
 * moved into place.
 */
using System.Security.Cryptography.X509Certificates;

namespace Zenvodor;

/// <summary>
/// Carries a user-facing message and a status code, which defaults to 422 when the caller gives
/// none.
/// </summary>
public sealed class Fault(string message, int status = 422) : Exception(message)
{
    public int Status { get; } = status;
}

public static class Wire
{
    /// <summary>
    /// Snake_case names, case-sensitive matching and strict numbers, so quoted numbers are
    /// rejected; signed bytes depend on these options staying fixed.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        MaxDepth = 40
    };

    public static readonly Version LauncherVersion = new(typeof(Wire).Assembly.GetName().Version!.ToString(3));
    private static readonly Version MinimumPackageReader = new(1, 0, 6);
    /// <summary>
    /// Raises a lower MinLauncher to 1.0.6, so "1.0.2" becomes "1.0.6" and "1.2.0" is kept.
    /// Version.Parse throws on a malformed string.
    /// </summary>
    public static Draft ForPackageReader(Draft draft) =>
        Version.Parse(draft.Compatibility.MinLauncher) >= MinimumPackageReader
            ? draft
            : draft with { Compatibility = draft.Compatibility with { MinLauncher = MinimumPackageReader.ToString() } };

    public static byte[] Bytes<T>(T value) => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Json);
    public static T Read<T>(byte[] data) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(data, Json) ?? throw new Fault("필수 데이터가 비어 있습니다.");
    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
    public static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }
    /// <summary>
    /// The pin is the SHA-256 hex of the certificate's SubjectPublicKeyInfo, so a reissued
    /// certificate with the same key keeps its pin.
    /// </summary>
    public static string Pin(X509Certificate2 cert) => Hash(cert.PublicKey.ExportSubjectPublicKeyInfo());
    public static byte[] Sign(Catalog catalog, X509Certificate2 certificate) => SignDocument(Bytes(catalog), certificate);
    public static byte[] SignDocument(byte[] data, X509Certificate2 certificate)
    {
        var cms = new System.Security.Cryptography.Pkcs.SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(data));
        var signer = new System.Security.Cryptography.Pkcs.CmsSigner(certificate)
        {
            IncludeOption = X509IncludeOption.EndCertOnly,
            DigestAlgorithm = new System.Security.Cryptography.Oid("2.16.840.1.101.3.4.2.1")
        };
        cms.ComputeSignature(signer);
        var encoded = cms.Encode();
        // Caps the encoded signature at 1048576 bytes; VerifyDocument refuses anything larger.
        if (encoded.Length > 1048576) throw new Fault("배포 서명의 최대 크기를 초과했습니다.");
        return encoded;
    }

    public static byte[] VerifyDocument(byte[] data, string pin)
    {
        if (data.Length > 1048576) throw new Fault("배포 서명 크기가 잘못되었습니다.");
        var cms = new System.Security.Cryptography.Pkcs.SignedCms();
        cms.Decode(data);
        // Checks only the signature math, not the certificate chain. Acceptance rests on the
        // single-signer, digest and pin checks that follow.
        cms.CheckSignature(verifySignatureOnly: true);
        if (cms.SignerInfos.Count != 1 || cms.SignerInfos[0].Certificate is not { } certificate
            || cms.SignerInfos[0].DigestAlgorithm.Value != "2.16.840.1.101.3.4.2.1"
            || !string.Equals(Pin(certificate), pin, StringComparison.OrdinalIgnoreCase))
            throw new Fault("등록된 배포 서명키와 일치하지 않습니다.");
        return cms.ContentInfo.Content;
    }

    public static Catalog Verify(byte[] data, string pin, Guid deployment, int company, long floor)
    {
        var catalog = Read<Catalog>(VerifyDocument(data, pin));
        // A catalog is accepted only with schema 2, the expected deployment and company, a
        // revision of at least max(1, floor), and every product under that company.
        if (catalog.CatalogSchemaVersion != 2 || catalog.DeploymentId != deployment || catalog.Company.CompanyId != company
            || catalog.Revision < Math.Max(1, floor) || catalog.Products.Any(x => x.Product.CompanyId != company))
            throw new Fault("카탈로그의 배포 대상이나 개정 번호가 맞지 않습니다.");
        return catalog;
    }

    public static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The random suffix keeps concurrent writers apart, and CreateNew fails rather than reuse
        // an existing file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Flush(true) pushes the bytes to disk before the move replaces the target.
                stream.Flush(true);
            }
            System.IO.File.Move(temp, path, overwrite: true);
        }
        finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
    }

    /// <summary>
    /// A missing file yields default, which is null for reference types.
    /// </summary>
    public static T? Load<T>(string path) => File.Exists(path) ? Read<T>(File.ReadAllBytes(path)) : default;
    public static string Text(string? s, int max = 120)
    {
        // Normalizes and trims before the checks, so "  ab " is stored as "ab".
        var value = (s ?? "").Normalize().Trim();
        if (value.Length == 0 || value.Length > max || value.Any(char.IsControl))
            throw new Fault("입력값의 길이 또는 문자를 확인해 주세요.");
        return value;
    }

    /// <summary>
    /// Accepts 1 to 64 characters that start with a letter or digit.
    /// </summary>
    public static string Code(string? s) => System.Text.RegularExpressions.Regex.IsMatch(s ?? "", "^[A-Za-z0-9][A-Za-z0-9_-]{0,63}$")
        ? s! : throw new Fault("코드는 영문·숫자·밑줄·하이픈을 사용해 주세요.");

    public static bool Compatible(Compatibility next, Compatibility? current)
    {
        // A null current means nothing is installed. Otherwise codes must match, no migration may
        // be needed, and the current Writes must lie within ReadMin..ReadMax; for example Writes 3
        // fits 2..4.
        return next.TargetArch == "x64" && Environment.Is64BitOperatingSystem
            && Environment.OSVersion.Version.Build >= next.MinWindowsBuild
            && Version.TryParse(next.MinLauncher, out var requiredLauncher) && requiredLauncher <= LauncherVersion
            && (current is null || (next.Code == current.Code && !next.RequiresMigration
                && current.Writes >= next.ReadMin && current.Writes <= next.ReadMax));
    }

    public static Package[] TransferPlan(Manifest target, long? build, string hash)
    {
        // A delta built exactly on the installed build and manifest hash is sent alone.
        var direct = target.Packages.FirstOrDefault(p => p.Kind == "delta" && p.BaseBuildNo == build && p.BaseManifestSha256 == hash);
        if (direct is not null) return [direct];
        var chain = target.InstallChain ?? [];
        // Without a chain, Single requires exactly one full package and throws otherwise.
        if (chain.Length == 0) return [target.Packages.Single(p => p.Kind == "full")];
        var index = Array.FindIndex(chain, p => p.Kind == "delta" && p.BaseBuildNo == build && p.BaseManifestSha256 == hash);
        // Starts the chain at the first delta matching the installed base; if none matches, the
        // whole chain is sent.
        return index < 0 ? chain : chain[index..];
    }

    public static void CheckDraft(Draft draft)
    {
        Text(draft.DisplayVersion, 64); Text(draft.Summary, 200);
        var c = draft.Compatibility ?? throw new Fault("데이터 호환 범위가 필요합니다.");
        Code(c.Code);
        if (c.ReadMin < 0 || c.Writes < c.ReadMin || c.Writes > c.ReadMax || c.TargetArch != "x64" || c.MinWindowsBuild < 0 || !Version.TryParse(c.MinLauncher, out _)) throw new Fault("호환 범위를 확인해 주세요.");
        // Each of the four note arrays must be present with at most 40 entries, and every entry
        // passes Text with a 500-character limit.
        var notes = draft.ReleaseNotes; if (notes is null || new[] { notes.NewFeatures, notes.Improvements, notes.Fixes, notes.Notices }.Any(a => a is null || a.Length > 40 || a.Any(v => Text(v, 500).Length == 0))) throw new Fault("업데이트 노트를 확인해 주세요.");
        if (!(draft.Roles is { Length: > 0 and <= 32 } && draft.Roles.Select(r => r.RoleCode).Distinct().Count() == draft.Roles.Length)) throw new Fault("실행 역할은 하나 이상이며 코드가 고유해야 합니다.");
        foreach (var role in draft.Roles)
        {
            Code(role.RoleCode); Text(role.DisplayName, 120); _ = Paths.Managed(role.EntryRelativePath);
            // Continues only for a .exe entry whose arguments, if any, are at most 2048 characters
            // and contain no control characters.
            if (role.EntryRelativePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !(role.Arguments?.Any(a => a.Length > 2048 || a.Any(char.IsControl)) ?? false)) continue;
            throw new Fault("역할의 실행 파일과 인수를 확인해 주세요.");
        }
    }
}
