/*
 * Keeps the launcher current: it fetches a signed release manifest, verifies it against the fixed
 * endpoint's key pin and deployment id, downloads the installer into a self-update folder, and
 * later starts that installer. Restore reloads files left by an earlier run. Check throttles and
 * starts CheckCore, which moves the phase through checking, current, downloading, ready or error.
 * Each phase change goes through Set, which pushes Status to the notify callback. HandOff launches
 * the installer only from the installed launcher, and only when manifest, pending release and
 * installer hash still agree; otherwise Recheck clears pending and forces the next check.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Zenvodor.Desktop;

/// <summary>옛 자동 런처 폴더에 먼저 내려받아 새 런처에 검증시키는 무인 경로.</summary>
public sealed class LauncherUpdater
{
    private static readonly FieldEndpoint Endpoint = Link.DefaultField;
    /// <summary>
    /// A single client is shared by all instances, with redirects and cookies off.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
    })
    {
        BaseAddress = new(Endpoint.Address),
        Timeout = TimeSpan.FromMinutes(15),
    };

    private readonly Action<string, object> notify;
    private readonly string folder;
    /// <summary>
    /// offered is the release being downloaded; pending is the release whose installer and manifest
    /// are on disk.
    /// </summary>
    private LauncherRelease? pending, offered;
    /// <summary>
    /// Completes on a restored release, a started download or the end of the first check.
    /// </summary>
    private readonly TaskCompletionSource firstCheck = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string phase = "idle", message = "";
    private int percent;
    private Task? checking;
    /// <summary>
    /// Starts at its default value, so the first unforced Check runs.
    /// </summary>
    private DateTime nextCheck;

    public LauncherUpdater(string home, Action<string, object> notify)
    {
        this.notify = notify;
        folder = Path.Combine(home, "self-update");
    }

    private string Installer => Path.Combine(folder, "ZENVODORLauncherSetup.exe");
    private string Manifest => Path.Combine(folder, "release.p7m");
    private string Attempt => Path.Combine(folder, "attempt.json");

    public Task FirstCheck => firstCheck.Task;
    public bool Available => Ready || phase == "downloading";
    public bool Failed => phase == "error";
    public bool Ready => pending is not null;
    public object Status => new
    {
        current = Wire.LauncherVersion.ToString(),
        available = (phase == "downloading" ? offered : pending)?.Version,
        phase,
        percent,
        message,
    };

    /// <summary>
    /// Nullable.Value throws if the endpoint has no deployment id.
    /// </summary>
    private static LauncherRelease Verify(byte[] signed) =>
        LauncherFeed.Verify(signed, Endpoint.PublicKeyPin, Endpoint.DeploymentId!.Value);

    public void Restore()
    {
        try
        {
            if (!File.Exists(Manifest)) return;
            var candidate = Verify(File.ReadAllBytes(Manifest));
            // Only a newer release whose installer is present is restored; anything else is
            // deleted.
            if (LauncherFeed.Runtime(candidate.Version) > Wire.LauncherVersion && File.Exists(Installer))
            {
                pending = candidate;
                firstCheck.TrySetResult();
                Set("ready", "재시작 후 적용");
            }
            else
            {
                File.Delete(Installer);
                File.Delete(Manifest);
                File.Delete(Attempt);
            }
        }
        catch (Exception exception)
        {
            Set("error", Bridge.Message(exception));
        }
    }

    /// <summary>무인 1분 주기 확인과 로그인 직전 강제 확인이 겹치지 않게 한다. 55~65초 jitter로 한 시각 확인 집중을 막는다.</summary>
    public void Check(bool force, CancellationToken ct)
    {
        // Skips while a check is running; only unforced calls wait for nextCheck.
        if (checking is { IsCompleted: false } || !force && DateTime.UtcNow < nextCheck) return;
        // Random.Next excludes 66, giving 55 to 65 seconds.
        nextCheck = DateTime.UtcNow.AddSeconds(Random.Shared.Next(55, 66));
        checking = CheckCore(ct);
    }

    private async Task CheckCore(CancellationToken ct)
    {
        try
        {
            // A ready release keeps its phase during background checks.
            if (!Ready) Set("checking", "런처 확인 중");
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Fetching the manifest gets 20 seconds, apart from the 15-minute download limit.
            deadline.CancelAfter(TimeSpan.FromSeconds(20));
            var signed = await LauncherFeed.Check(Http, deadline.Token);
            if (signed is null) throw new Fault("런처 배포 목록이 아직 게시되지 않았습니다.", 422);
            var release = Verify(signed);
            if (LauncherFeed.Runtime(release.Version) <= Wire.LauncherVersion)
            {
                if (!Ready) Set("current", "최신 런처");
                return;
            }
            // A pending release that is newer than the feed's is kept.
            if (pending is not null && Version.Parse(pending.Version) > Version.Parse(release.Version))
                return;
            // Record equality: the same release is already downloaded and on disk.
            if (pending == release && phase == "ready" && File.Exists(Installer) && File.Exists(Manifest)) return;
            offered = release;
            percent = 0;
            Set("downloading", "런처 받는 중");
            firstCheck.TrySetResult();
            // Drops updates once the phase has left downloading or the percent is unchanged.
            IProgress<int> report = new Progress<int>(n =>
            {
                if (phase != "downloading" || n == percent) return;
                percent = n;
                notify("launcherUpdate", Status);
            });
            using var transfer = CancellationTokenSource.CreateLinkedTokenSource(ct);
            transfer.CancelAfter(TimeSpan.FromMinutes(15));
            await Task.Run(() => LauncherFeed.Download(Http, release, Installer, report.Report, transfer.Token), transfer.Token);
            // The manifest is saved only after the download returns.
            Wire.WriteAtomic(Manifest, signed);
            pending = release;
            Set("ready", "재시작 후 적용");
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            // A failure retries after one minute; an existing pending release stays ready.
            nextCheck = DateTime.UtcNow.AddMinutes(1);
            Set(Ready ? "ready" : "error", Bridge.Message(exception));
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Releases FirstCheck waiters after failure or cancellation too.
            firstCheck.TrySetResult();
        }
    }

    private void Set(string state, string text)
    {
        phase = state;
        message = text;
        notify("launcherUpdate", Status);
    }

    /// <summary>검증된 미디어를 실행했는지 반환한다. false면 호출자가 일반 런처로 복귀해도 된다.</summary>
    public bool HandOff(string mode, bool manual)
    {
        // A newer download in progress blocks the hand-off.
        if (!Ready || phase == "downloading") return false;
        var production = Path.Combine(Shell.Local, "Programs", "ZENVODOR.Deployment", "ZENVODORLauncher", "ZENVODORLauncher.exe");
        // Elsewhere, a manual request raises a Fault and an automatic one declines.
        if (!string.Equals(Environment.ProcessPath, production, StringComparison.OrdinalIgnoreCase))
        {
            if (manual)
                throw new Fault("이 PC에 설치된 현장 런처에서 다시 시작해 주세요.", 422);
            return false;
        }
        // Missing files, a bad manifest, a mismatch with pending, a version that is no longer
        // newer, or a failed hash check all lead to Recheck.
        if (!File.Exists(Manifest) || !File.Exists(Installer)) return Recheck();
        LauncherRelease release;
        try
        {
            release = Verify(File.ReadAllBytes(Manifest));
        }
        catch (Exception exception) when (
            exception is Fault or System.Security.Cryptography.CryptographicException or JsonException or FormatException)
        {
            return Recheck();
        }
        if (release != pending || LauncherFeed.Runtime(release.Version) <= Wire.LauncherVersion) return Recheck();
        var last = Wire.Load<LastAttempt>(Attempt);
        // Unattended runs skip the same hash for six hours after an attempt; manual runs do not
        // wait.
        if (!manual && last?.Sha256 == release.Sha256 && last.Utc.AddHours(6) > DateTime.UtcNow)
            return false;
        // FileShare.Read blocks writers from the hash check through the launch.
        using var file = File.Open(Installer, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!LauncherFeed.Matches(file, release)) return Recheck();
        using var self = Process.GetCurrentProcess();
        var start = new ProcessStartInfo(Installer)
        {
            UseShellExecute = false,
            WorkingDirectory = folder,
        };
        string[] args = ["--self-update", self.Id.ToString(), self.StartTime.ToUniversalTime().Ticks.ToString(), mode];
        foreach (var x in args) start.ArgumentList.Add(x);
        // The attempt is recorded before launch, so a failed start still counts.
        Wire.WriteAtomic(Attempt, Wire.Bytes(new LastAttempt(release.Sha256, DateTime.UtcNow)));
        using var process = Process.Start(start) ?? throw new Fault("런처 업데이트를 시작할 수 없습니다.", 422);
        return true;
    }

    private bool Recheck()
    {
        // Ready turns false and the next Check runs at once.
        pending = null;
        nextCheck = DateTime.MinValue;
        Set("error", "런처 설치 파일을 다시 확인합니다.");
        return false;
    }

    private sealed record LastAttempt(string Sha256, DateTime Utc);
}
