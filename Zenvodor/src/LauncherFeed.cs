/*
 * Fetches, checks and downloads the launcher installer from the field server. Check returns the
 * signed release, or null when none is published. Verify accepts the release only for this
 * deployment and only with a well-formed version, size and hash. Download streams the installer
 * into a .part file and moves it into place only after Matches confirms its size and SHA-256
 * against that release.
 */
using System.Security.Cryptography;

namespace Zenvodor;

/// <summary>
/// The field server's signed launcher release and its installer download.
/// </summary>
public static class LauncherFeed
{
    public static readonly Guid FieldDeployment = new("5f0c2a9e-7d41-4b8e-9a36-2c1e8d7b4f90");

    public static LauncherRelease Verify(byte[] signed, string pin, Guid deployment)
    {
        var release = Wire.Read<LauncherRelease>(Wire.VerifyDocument(signed, pin));
        // The version must name major.minor.build, which Runtime keeps.
        if (release.DeploymentId != deployment || !Version.TryParse(release.Version, out var version) || version.Build < 0
            || release.Bytes <= 0 || release.Sha256 is not { Length: 64 } hash || !hash.All(char.IsAsciiHexDigitLower))
            throw new Fault("런처 배포 정보가 이 배포 서버의 것이 아니거나 형식이 잘못되었습니다.", 422);
        return release;
    }

    public static Version Runtime(string version) => new(Version.Parse(version).ToString(3));

    public static async Task<byte[]?> Check(HttpClient http, CancellationToken ct)
    {
        using var response = await http.GetAsync("/v1/launcher/release.p7m", ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public static async Task Download(HttpClient http, LauncherRelease release, string file, Action<int> percent, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var part = file + ".part";
        try
        {
            using (var response = await http.GetAsync("/v1/launcher/setup.exe", HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(ct);
                await using var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[128 * 1024]; long total = 0;
                percent(0);
                for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;)
                {
                    // Stops as soon as the body passes the signed size.
                    if ((total += read) > release.Bytes) throw new Fault("런처 설치 파일이 배포 정보보다 큽니다.", 422);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // For example, 50 of 200 bytes reports 25.
                    percent((int)(total * 100 / release.Bytes));
                }
                output.Flush(true);
            }
            // The using block above has already closed the write handle, opened with
            // FileShare.None, so the file can be reopened here for the check.
            using (var check = File.OpenRead(part))
                if (!Matches(check, release)) throw new Fault("런처 설치 파일의 크기 또는 해시가 다릅니다.", 422);
            File.Move(part, file, true);
        }
        finally { File.Delete(part); }
    }

    public static bool Matches(Stream stream, LauncherRelease release) =>
        stream.Length == release.Bytes && Convert.ToHexStringLower(SHA256.HashData(stream)) == release.Sha256;
}
