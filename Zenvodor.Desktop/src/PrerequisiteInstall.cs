using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Dictionary = System.Collections.Generic.Dictionary<string, Zenvodor.Desktop.InstallerReceipt>;

namespace Zenvodor.Desktop;

/// <summary>관리형 종속성을 확인하고 설치 프로그램 단위로 이어서 적용합니다.</summary>
public sealed class PrerequisiteInstall {
    static bool? SystemInstalled(Requirement item) {
        string File = Path.GetFileName(item.Installer.Path);
        if (Paths.Names.Equals(item.Code, "dotnet-framework")) {
            int Release = item.Version switch {
                "4.5" => 378389, "4.5.1" => 378675, "4.5.2" => 379893,
                "4.6" => 393295, "4.6.1" => 394254, "4.6.2" => 394802,
                "4.7" => 460798, "4.7.1" => 461308, "4.7.2" => 461808,
                "4.8" => 528040, "4.8.1" => 533320, _ => 0 };
            // Null means "cannot judge from Windows". This applies when the version is unknown or
            // the file name does not belong to that version, for example
            // ndp48-x86-x64-allos-enu.exe for 4.8.
            if (Release is 0 || !Regex.IsMatch(File, "^ndp" + item.Version.Replace(".", "")
                + "(?:-kb[0-9]+)?-(?:x86-x64(?:-allos)?(?:-enu|-kor)?|web)\\.exe\\z",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return null;
            using var Hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var Key = Hive.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
            // A missing key, or a Release value that is not a DWORD, counts as not installed.
            return Key?.GetValue("Release") is int Actual && Actual >= Release;
        }
        if (!Paths.Names.Equals(item.Code, "webview2")
            || !Paths.Names.Equals(File, "MicrosoftEdgeWebView2RuntimeInstallerX64.exe")
            || !Environment.Is64BitOperatingSystem || !Version.TryParse(item.Version, out var Need)) return null;
        foreach (var Root in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }) {
            using var Hive = RegistryKey.OpenBaseKey(Root, Root == RegistryHive.LocalMachine
                ? RegistryView.Registry32 : RegistryView.Default);
            using var Key = Hive.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
            if (Version.TryParse(Key?.GetValue("pv") as string, out var Actual)
                && Actual > new Version(0, 0, 0, 0) && Actual >= Need) return true;
        }
        return false;
    }
    static System.IO.FileStream OpenVerified(Install install, Requirement item) {
        var Path2 = Paths.Under(install.Root, Paths.Managed(item.Installer.Path));
        var Stream = new System.IO.FileStream(Path2, System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.Read);
        try {
            // The size is checked before hashing, so a file of the wrong length is never read in
            // full. The stream stays open with read-only sharing while the installer runs.
            if (Stream.Length != item.Installer.SizeBytes
                || Packages.CopyChecked(Stream, System.IO.Stream.Null, Stream.Length) != item.Installer.Sha256)
                throw new Fault("종속성 설치 파일의 SHA-256이 다릅니다. " + item.Code, 422);
            return Stream;
        } catch { Stream.Dispose(); throw; }
    }
    static Guid BootId() {
        var Data = new byte[64];
        if (NtQuerySystemInformation(90, Data, Data.Length, out var Returned) != 0 || Returned < 16)
            throw new Fault("Windows 재부팅 상태를 확인할 수 없습니다.", 422);
        return new Guid(Data.AsSpan(0, 16));
    }
    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int informationClass,
        [Out] byte[] data, int length, out int returned);
    static Process? Running(InstallerReceipt receipt) {
        if (receipt?.Pid is not > 0) return null;
        // A process that is gone, or that this user cannot open, is not the installer it started.
        Process? Process = null;
        try {
            Process = Process.GetProcessById(receipt.Pid);
            // A matching start time guards against a reused PID. A different process with the old
            // PID is never taken for the installer.
            if (!Process.HasExited && Process.StartTime.ToUniversalTime().Ticks == receipt.StartTicks)
                return Process;
        } catch (ArgumentException) {} catch (InvalidOperationException) {} catch (System.ComponentModel.Win32Exception) {}
        Process?.Dispose();
        return null;
    }
    string Receipt;
    readonly Dictionary receipts;
    public PrerequisiteInstall(string stateFile) {
        Receipt = stateFile;
        // Receipt keys are compared with the Paths.Names comparer. An unreadable or absent state
        // file starts empty.
        receipts = new(Wire.Load<Dictionary>(Receipt) ?? new(), Paths.Names);
    }
    public Requirement[] Needed(Manifest manifest) {
        return Prerequisites.List(manifest.ManagedFiles).Where(item => {
            receipts.TryGetValue(item.Code, out var Receipt);
            // A restart receipt from the current boot keeps the item pending. Any other boot id
            // lets the remaining checks decide.
            if (Receipt?.Restart is { } Due && Due == BootId()) return true;
            if (Receipt?.Pid is > 0 && Running(Receipt) is { } Active) { Active.Dispose(); return true; }
            var Local = SystemInstalled(item);
            if (Local is { } Installed) return !Installed;
            // A stored PID whose process is gone means the install was interrupted, so the item is
            // needed again. A receipt for another hash or version also makes it needed.
            return Receipt is null || Receipt.Hash != item.Installer.Sha256
                || Receipt.Version != item.Version || Receipt.Pid != 0;
        }).ToArray();
    }
    public void Confirm(Requirement item) {
        // Confirming while the installer window is still open would record a premature
        // receipt.
        using (var Process = Running(Prior(item)))
            if (Process is not null) throw new Fault("설치 창이 아직 실행 중입니다. 창을 닫은 뒤 확인해 주세요.", 422);
        if (SystemInstalled(item) is { } Installed) {
            if (!Installed) throw new Fault(
                $"Windows에서 {item.Code} {item.Version} 이상을 확인할 수 없습니다. 설치 진행을 눌러 주세요.", 422);
        }
        // A receipt with Pid 0 and no restart marks the item as done for this hash and version.
        receipts[item.Code] = new(item.Installer.Sha256, item.Version);
        Wire.WriteAtomic(Receipt, Wire.Bytes(receipts));
    }
    InstallerReceipt? Prior(Requirement item) {
        receipts.TryGetValue(item.Code, out var Receipt);
        if (Receipt?.Restart is { } Due && Due == BootId())
            throw new Fault("Windows를 다시 시작한 뒤 업무 프로그램을 실행해 주세요.", 422);
        return Receipt;
    }
    public async Task Run(Install install, Requirement item, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        var Prior = this.Prior(item);
        using var Stream = await Task.Run(() => OpenVerified(install, item), ct);
        var Path = Stream.Name; Process? Running = PrerequisiteInstall.Running(Prior);
        using (Running) {
        // An installer still running from a different hash must finish before this one starts.
        if (Running is not null && Prior!.Hash != item.Installer.Sha256)
            throw new Fault("이전 종속성 설치 작업이 끝난 후 다시 시도해 주세요.", 422);
        if (Running is null && SystemInstalled(item) is true) return;
        var Start = new ProcessStartInfo(Path) { UseShellExecute = true,
            WorkingDirectory = System.IO.Path.GetDirectoryName(Path)! };
        if (System.IO.Path.GetExtension(Path).Equals(".msi", StringComparison.OrdinalIgnoreCase)) {
            Start.FileName = System.IO.Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            Start.ArgumentList.Add("/i"); Start.ArgumentList.Add(Path);
            Start.ArgumentList.Add("/norestart");
        }
        var Result = new InstallerReceipt(item.Installer.Sha256, item.Version);
        try {
            using Process Process = Running ?? Process.Start(Start)
                ?? throw new Fault("종속성 설치 창을 열 수 없습니다.", 422);
            if (!Process.HasExited) {
                // The PID and start time are saved before waiting. If this program is closed and
                // started again, Running can reattach to the same installer instead of launching a
                // second one.
                receipts[item.Code] = Result with { Pid = Process.Id,
                    StartTicks = Process.StartTime.ToUniversalTime().Ticks };
                Wire.WriteAtomic(Receipt, Wire.Bytes(receipts));
            }
            await Process.WaitForExitAsync(ct);
            // Installers that report through an HRESULT wrap the Win32 code as 0x8007xxxx, so the
            // low 16 bits are unwrapped. For example, 0x80070BC2 becomes 3010. The unsigned shift
            // keeps a negative int from sign-extending.
            int Code = Process.ExitCode, Plain = Code >>> 16 == 0x8007 ? Code & 0xFFFF : Code;
            // 1641 and 3010 mean success with a restart pending. The current boot id is stored so
            // that Needed and Prior treat the item as unfinished until the boot id changes.
            if (Plain is 1641 or 3010) Result = Result with { Restart = BootId() };
            else if (Plain != 0 && !(Plain == 1638 && SystemInstalled(item) is true)) {
                // The receipt is dropped so the next Needed call reassesses the item from scratch.
                receipts.Remove(item.Code);
                Wire.WriteAtomic(Receipt, Wire.Bytes(receipts));
                throw new Fault(Plain switch {
                    1223 or 1602 => "종속성 설치를 취소했습니다.",
                    1638 when SystemInstalled(item) is null => $"{item.Code}의 다른 버전이 이미 설치되어 있습니다. ‘설치 완료’를 눌러 이 항목을 넘길 수 있습니다.",
                    1638 => $"{item.Code}의 다른 버전이 설치되어 있습니다. Windows에 {item.Version} 이상을 설치해 주세요.",
                    _ => $"종속성 설치가 완료되지 않았습니다. {item.Code} · 종료 코드 {Code}" }, 422);
            } else if (SystemInstalled(item) is false)
                throw new Fault($"설치 후 Windows에서 {item.Code} {item.Version} 이상을 확인할 수 없습니다.", 422);
        } catch (System.ComponentModel.Win32Exception Error) when (Error.NativeErrorCode == 1223) {
            throw new Fault("Windows 설치 권한 확인을 취소했습니다.", 422);
        }
        receipts[item.Code] = Result;
        Wire.WriteAtomic(Receipt, Wire.Bytes(receipts));
        if (Result.Restart is not null)
            throw new Fault("종속성 설치가 끝났습니다. Windows를 다시 시작한 뒤 업무 프로그램을 실행해 주세요.", 422);
        }
    }
}
