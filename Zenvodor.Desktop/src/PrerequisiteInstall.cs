/*
 * Works out which managed prerequisites still need installing and runs their installers one at a
 * time, keeping a receipt per item in a state file. Needed, Confirm and Run share the receipts
 * dictionary, which is loaded once in the constructor and rewritten atomically after every change.
 * While an installer runs, its receipt also holds the process id and start time, so a later call
 * can reattach to it. After an exit that asks for a reboot, the receipt holds the current boot id,
 * which blocks further work until Windows restarts. Where the registry can answer, the system's
 * real state overrides the receipt.
 */
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Dictionary = System.Collections.Generic.Dictionary<string, Zenvodor.Desktop.InstallerReceipt>;

namespace Zenvodor.Desktop;

/// <summary>관리형 종속성을 확인하고 설치 프로그램 단위로 이어서 적용합니다.</summary>
public sealed class PrerequisiteInstall {
    /// <summary>
    /// Returns true or false only when the registry can settle the question, and null when this
    /// item has no registry check. Callers then fall back to the receipt.
    /// </summary>
    static bool? SystemInstalled(Requirement item) {
        string file = Path.GetFileName(item.Installer.Path);
        if (Paths.Names.Equals(item.Code, "dotnet-framework")) {
            // Each known version maps to the minimum Release value that satisfies it. Unknown
            // versions map to 0, which yields null.
            int release = item.Version switch {
                "4.5" => 378389, "4.5.1" => 378675, "4.5.2" => 379893,
                "4.6" => 393295, "4.6.1" => 394254, "4.6.2" => 394802,
                "4.7" => 460798, "4.7.1" => 461308, "4.7.2" => 461808,
                "4.8" => 528040, "4.8.1" => 533320, _ => 0 };
            // The check applies only when the file name matches the offline or web installer
            // pattern for that version. For 4.7.2 the pattern starts "ndp472".
            if (release is 0 || !Regex.IsMatch(file, "^ndp" + item.Version.Replace(".", "")
                + "(?:-kb[0-9]+)?-(?:x86-x64(?:-allos)?(?:-enu|-kor)?|web)\\.exe\\z",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return null;
            // Reads the 32-bit registry view.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
            return key?.GetValue("Release") is int actual && actual >= release;
        }
        // WebView2 is checked only for the x64 installer on a 64-bit OS with a parseable version.
        // Any other item returns null.
        if (!Paths.Names.Equals(item.Code, "webview2")
            || !Paths.Names.Equals(file, "MicrosoftEdgeWebView2RuntimeInstallerX64.exe")
            || !Environment.Is64BitOperatingSystem || !Version.TryParse(item.Version, out var need)) return null;
        // A per-machine install is found under the 32-bit view of LocalMachine and a per-user
        // install under CurrentUser. Either one is enough.
        foreach (var root in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }) {
            using var hive = RegistryKey.OpenBaseKey(root, root == RegistryHive.LocalMachine
                ? RegistryView.Registry32 : RegistryView.Default);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
            if (Version.TryParse(key?.GetValue("pv") as string, out var actual)
                && actual > new Version(0, 0, 0, 0) && actual >= need) return true;
        }
        return false;
    }
    /// <summary>
    /// Returns the open stream so that FileShare.Read keeps writers out of the verified file until
    /// the caller disposes it. On any failure the stream is closed before the exception propagates.
    /// </summary>
    static System.IO.FileStream OpenVerified(Install install, Requirement item) {
        var path = Paths.Under(install.Root, Paths.Managed(item.Installer.Path));
        var stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.Read);
        try {
            // Both the size and the SHA-256 must match the manifest.
            if (stream.Length != item.Installer.SizeBytes
                || Packages.CopyChecked(stream, Stream.Null, stream.Length) != item.Installer.Sha256)
                throw new Fault("종속성 설치 파일의 SHA-256이 다릅니다. " + item.Code, 422);
            return stream;
        } catch { stream.Dispose(); throw; }
    }
    /// <summary>
    /// The first 16 bytes of the returned data serve as an id of the current boot. A Restart value
    /// equal to it means Windows has not restarted since that install.
    /// </summary>
    static Guid BootId() {
        var data = new byte[64];
        if (NtQuerySystemInformation(90, data, data.Length, out var returned) != 0 || returned < 16)
            throw new Fault("Windows 재부팅 상태를 확인할 수 없습니다.", 422);
        return new Guid(data.AsSpan(0, 16));
    }
    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int informationClass,
        [Out] byte[] data, int length, out int returned);
    /// <summary>
    /// The start-time match guards against a reused PID belonging to an unrelated process.
    /// </summary>
    static Process? Running(InstallerReceipt receipt) {
        if (receipt?.Pid is not > 0) return null;
        // A process that is gone, or that this user cannot open, is not the installer it started.
        Process? process = null;
        try {
            process = Process.GetProcessById(receipt.Pid);
            if (!process.HasExited && process.StartTime.ToUniversalTime().Ticks == receipt.StartTicks)
                return process;
        } catch (ArgumentException) {} catch (InvalidOperationException) {} catch (System.ComponentModel.Win32Exception) {}
        process?.Dispose();
        return null;
    }
    string stateFile;
    readonly Dictionary receipts;
    public PrerequisiteInstall(string stateFile) {
        this.stateFile = stateFile;
        // Receipt keys are item codes, compared with Paths.Names.
        receipts = new(Wire.Load<Dictionary>(stateFile) ?? new(), Paths.Names);
    }
    /// <summary>
    /// Order matters. A pending reboot or a live installer keeps the item needed whatever the
    /// registry says. Next a definite registry answer decides. Only then is the receipt consulted.
    /// </summary>
    public Requirement[] Needed(Manifest manifest) {
        return Prerequisites.List(manifest.ManagedFiles).Where(item => {
            receipts.TryGetValue(item.Code, out var receipt);
            if (receipt?.Restart is { } due && due == BootId()) return true;
            if (receipt?.Pid is > 0 && Running(receipt) is { } active) { active.Dispose(); return true; }
            if (SystemInstalled(item) is { } installed) return !installed;
            // A nonzero Pid marks a run that started but never recorded its outcome.
            return receipt is null || receipt.Hash != item.Installer.Sha256
                || receipt.Version != item.Version || receipt.Pid != 0;
        }).ToArray();
    }
    /// <summary>
    /// Records an item as done at the user's word. It refuses while its installer is still open, or
    /// when the registry says the item is missing. An undecidable check is accepted.
    /// </summary>
    public void Confirm(Requirement item) {
        using (var process = Running(Prior(item)))
            if (process is not null) throw new Fault("설치 창이 아직 실행 중입니다. 창을 닫은 뒤 확인해 주세요.", 422);
        if (SystemInstalled(item) is { } installed) {
            if (!installed) throw new Fault(
                $"Windows에서 {item.Code} {item.Version} 이상을 확인할 수 없습니다. 설치 진행을 눌러 주세요.", 422);
        }
        // The stored receipt has Pid 0, so Needed treats the item as satisfied when the registry
        // cannot decide.
        receipts[item.Code] = new(item.Installer.Sha256, item.Version);
        Wire.WriteAtomic(stateFile, Wire.Bytes(receipts));
    }
    /// <summary>
    /// Throws while a reboot from an earlier install is still pending in this boot.
    /// </summary>
    InstallerReceipt? Prior(Requirement item) {
        receipts.TryGetValue(item.Code, out var receipt);
        if (receipt?.Restart is { } due && due == BootId())
            throw new Fault("Windows를 다시 시작한 뒤 업무 프로그램을 실행해 주세요.", 422);
        return receipt;
    }
    public async Task Run(Install install, Requirement item, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        var prior = Prior(item);
        // The file is verified off the calling thread, and the handle stays open for the whole
        // run.
        using var stream = await Task.Run(() => OpenVerified(install, item), ct);
        var path = stream.Name; Process? running = Running(prior);
        using (running) {
        // An installer still running from an earlier call is reused only when it came from the
        // same file hash.
        if (running is not null && prior!.Hash != item.Installer.Sha256)
            throw new Fault("이전 종속성 설치 작업이 끝난 후 다시 시도해 주세요.", 422);
        if (running is null && SystemInstalled(item) is true) return;
        var start = new ProcessStartInfo(path) { UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(path)! };
        if (Path.GetExtension(path).Equals(".msi", StringComparison.OrdinalIgnoreCase)) {
            start.FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            start.ArgumentList.Add("/i"); start.ArgumentList.Add(path);
            start.ArgumentList.Add("/norestart");
        }
        var result = new InstallerReceipt(item.Installer.Sha256, item.Version);
        try {
            using Process process = running ?? Process.Start(start)
                ?? throw new Fault("종속성 설치 창을 열 수 없습니다.", 422);
            // Pid and start time are saved before waiting, so that after an app restart Needed and
            // Run can find the still-running installer.
            if (!process.HasExited) {
                receipts[item.Code] = result with { Pid = process.Id,
                    StartTicks = process.StartTime.ToUniversalTime().Ticks };
                Wire.WriteAtomic(stateFile, Wire.Bytes(receipts));
            }
            await process.WaitForExitAsync(ct);
            // A Win32 error wrapped in an HRESULT is unwrapped. For example, 0x80070BC2 becomes
            // 3010.
            int code = process.ExitCode, plain = code >>> 16 == 0x8007 ? code & 0xFFFF : code;
            // For 1641 and 3010 the install succeeded but needs a restart. 1638 counts as success
            // when the registry confirms a sufficient version.
            if (plain is 1641 or 3010) result = result with { Restart = BootId() };
            else if (plain != 0 && !(plain == 1638 && SystemInstalled(item) is true)) {
                // Dropping the receipt on failure keeps the item in Needed.
                receipts.Remove(item.Code);
                Wire.WriteAtomic(stateFile, Wire.Bytes(receipts));
                throw new Fault(plain switch {
                    1223 or 1602 => "종속성 설치를 취소했습니다.",
                    1638 when SystemInstalled(item) is null => $"{item.Code}의 다른 버전이 이미 설치되어 있습니다. ‘설치 완료’를 눌러 이 항목을 넘길 수 있습니다.",
                    1638 => $"{item.Code}의 다른 버전이 설치되어 있습니다. Windows에 {item.Version} 이상을 설치해 주세요.",
                    _ => $"종속성 설치가 완료되지 않았습니다. {item.Code} · 종료 코드 {code}" }, 422);
            } else if (SystemInstalled(item) is false)
                throw new Fault($"설치 후 Windows에서 {item.Code} {item.Version} 이상을 확인할 수 없습니다.", 422);
        } catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 1223) {
            throw new Fault("Windows 설치 권한 확인을 취소했습니다.", 422);
        }
        // The final receipt has Pid 0 and may carry the boot id.
        receipts[item.Code] = result;
        Wire.WriteAtomic(stateFile, Wire.Bytes(receipts));
        if (result.Restart is not null)
            throw new Fault("종속성 설치가 끝났습니다. Windows를 다시 시작한 뒤 업무 프로그램을 실행해 주세요.", 422);
        }
    }
}
