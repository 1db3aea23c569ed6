/*
 * Extracts an embedded zip payload into a folder and checks each entry against an embedded JSON
 * manifest of path, byte count and SHA-256. It then installs or updates products from that folder
 * into a target directory. The constructor must run first, because it fills the manifest array and
 * dictionary that Verify, UpdateLauncher and Install read. Install and UpdateLauncher hold the
 * same per-user named mutex, copy files through a staging folder inside the target, and push an
 * undo action for each move or replacement, so a failure rolls back in reverse order. Displaced
 * files get a .previous-<id> name and are deleted only after success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
sealed class SetupFiles {
    /// <summary>
    /// Case-insensitive comparer shared by the manifest dictionary, the seen set and the hash
    /// comparison, so paths differing only in case count as the same file.
    /// </summary>
    static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
    const string LauncherEntry = "ZENVODORLauncher/ZENVODORLauncher.exe";
    /// <summary>
    /// Copy of the manifest kept beside the installed launcher; the next update reads it to learn
    /// which files an earlier install placed.
    /// </summary>
    const string Receipt = "ZENVODORLauncher/.zenvodor-installed.json";
    readonly string source;
    /// <summary>
    /// Manifest entries keyed by path. The trusted array below keeps the manifest's own order,
    /// which the install and update loops iterate.
    /// </summary>
    readonly Dictionary<string, Item> files;
    readonly Item[] trusted;
    /// <summary>
    /// One manifest entry; all three members are required, so deserialization fails if any is
    /// missing.
    /// </summary>
    [DataContract]
    sealed class Item {
        [DataMember(Name="path", IsRequired=true)] public string Path { get; set; }
        [DataMember(Name="bytes", IsRequired=true)] public long Bytes { get; set; }
        [DataMember(Name="sha256", IsRequired=true)] public string Hash { get; set; }
    }
    public SetupFiles(string folder) {
        source = Path.GetFullPath(folder);
        var assembly = typeof(SetupFiles).Assembly;
        using (var stream = assembly.GetManifestResourceStream("ZENVODOR.Payload.json")) trusted = Read(stream);
        // ToDictionary throws ArgumentException if two manifest paths differ only by case.
        files = trusted.ToDictionary(i => i.Path, Names);
        var seen = new HashSet<string>(Names);
        using (var embeddedPayload = assembly.GetManifestResourceStream("ZENVODOR.Payload.zip"))
        using (var archive = new ZipArchive(embeddedPayload, ZipArchiveMode.Read)) {
            foreach (var entry in archive.Entries) {
                // Each zip entry must name a manifest path, appear once, and declare the
                // manifest's byte count before any bytes are written.
                Item item; if (!files.TryGetValue(entry.FullName, out item) || !seen.Add(item.Path) || entry.Length != item.Bytes) throw new InvalidDataException("설치 파일 구성이 내장 명세와 다릅니다.");
                string file = Path.Combine(source, item.Path); Directory.CreateDirectory(Path.GetDirectoryName(file));
                // FileMode.CreateNew throws if the file already exists, so the folder must not
                // already hold payload files.
                using (var input = entry.Open()) using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] buffer = new byte[128 * 1024]; long left = item.Bytes; int n;
                    // Counts the declared size down while copying, so oversized content fails
                    // before the excess is written: with Bytes 100, reads of 64 then 40 leave 36
                    // then -4, which throws.
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { left -= n; if (left < 0) throw new InvalidDataException("설치 파일 크기가 초과되었습니다."); output.Write(buffer, 0, n); }
                    // A nonzero remainder after the stream ends means the entry was shorter than
                    // declared.
                    if (left != 0) throw new InvalidDataException("설치 파일이 잘렸습니다.");
                }
            }
        }
        // The seen set holds only manifest paths, so an equal count means every manifest file came
        // from the zip.
        if (seen.Count != trusted.Length) throw new InvalidDataException("설치 파일이 누락되었습니다.");
    }
    static Item[] Read(Stream stream) {
        // Rejects a missing resource (null stream) and manifests over 4 MiB (4 << 20 bytes).
        if (stream == null || stream.Length > 4 << 20) throw new InvalidDataException("설치 명세가 올바르지 않습니다.");
        var values = (Item[])new DataContractJsonSerializer(typeof(Item[])).ReadObject(stream);
        if (values == null || values.Length == 0) throw new InvalidDataException("설치 명세가 비어 있습니다.");
        // Paths must be relative and forward-slash separated, with no empty, ".", ".." or
        // trailing-dot/space segment and no invalid file-name characters. Sizes must be
        // non-negative and hashes exactly 64 hex digits.
        foreach (var i in values) if (i == null || string.IsNullOrEmpty(i.Path) || i.Path.Contains("\\") || i.Bytes < 0 || i.Hash == null || i.Hash.Length != 64 || !i.Hash.All(Uri.IsHexDigit) || i.Path.Split('/').Any(p => p.Length == 0 || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ") || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new InvalidDataException("설치 명세에 잘못된 파일 정보가 있습니다.");
        return values;
    }
    string SourceFile(string relative) {
        string path = source;
        // Checks every segment from the source root down; File.GetAttributes throws if a segment
        // is missing, and a reparse point (symlink or junction) at any level is rejected.
        foreach (string part in relative.Split('/')) { path = Path.Combine(path, part); if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("설치 원본에 연결 경로가 있습니다. " + relative); }
        return path;
    }
    static bool Matches(string path, Item item) {
        // A missing file or wrong length returns false without hashing.
        if (!File.Exists(path) || new FileInfo(path).Length != item.Bytes) return false;
        // BitConverter yields dash-separated uppercase pairs; removing the dashes gives 64
        // characters, compared case-insensitively with the manifest hash.
        using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(path)) return Names.Equals(BitConverter.ToString(sha.ComputeHash(input)).Replace("-", ""), item.Hash);
    }
    /// <summary>
    /// Rehashes every extracted file and throws on the first mismatch.
    /// </summary>
    public void Verify() { foreach (Item item in files.Values) if (!Matches(SourceFile(item.Path), item)) throw new InvalidDataException("파일 검증 실패 " + item.Path); }
    /// <summary>
    /// Writes the raw manifest resource bytes, so the receipt can later be parsed again with Read.
    /// </summary>
    static void SaveReceipt(string path) { using (Stream source = typeof(SetupFiles).Assembly.GetManifestResourceStream("ZENVODOR.Payload.json"), output = File.Create(path)) source.CopyTo(output); }
    static Version RuntimeOf(string file) { var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(file); return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart); }
    // Updates the already installed launcher when the payload carries a newer version.
    public void UpdateLauncher(string target) {
        // Updating accepts only a payload whose every file lies under ZENVODORLauncher/.
        if (!files.ContainsKey(LauncherEntry) || trusted.Any(i => !i.Path.StartsWith("ZENVODORLauncher/", StringComparison.Ordinal))) throw new InvalidDataException("현장 런처 전용 설치 파일이 필요합니다.");
        // The name includes the user's SID and matches Install's mutex, so the two operations
        // exclude each other within the session.
        using (Mutex mutex = new Mutex(false, @"Local\ZENVODOR.Install." + WindowsIdentity.GetCurrent().User.Value)) {
            // AbandonedMutexException still grants ownership to this thread, so work continues and
            // the finally block can release it.
            try { if (!mutex.WaitOne(0)) throw new IOException("다른 설치 작업이 진행 중입니다."); } catch (AbandonedMutexException) { }
            try {
                var incoming = RuntimeOf(SourceFile(LauncherEntry));
                // The payload launcher must carry the same version as the running setup assembly.
                if (incoming != RuntimeOf(typeof(SetupFiles).Assembly.Location)) throw new InvalidDataException("설치본과 내부 런처 버전이 다릅니다.");
                // GetVersionInfo throws if no launcher is installed at the target, so updating
                // requires an existing install.
                var existing = RuntimeOf(Path.Combine(target, LauncherEntry));
                // Equal or older payloads leave the installation untouched.
                if (incoming > existing) UpdateFiles(target);
            } finally { mutex.ReleaseMutex(); }
        }
    }
    // Removes files of the previous receipt that the payload no longer carries. User files remain outside this receipt.
    void UpdateFiles(string target) {
        // Staging inside the target keeps the later File.Move and File.Replace calls on one
        // volume.
        string stage = Directory.CreateDirectory(Path.Combine(target, ".update-" + Guid.NewGuid().ToString("N"))).FullName;
        var undo = new Stack<Action>(); bool cleanup = true;
        try {
            string current = Path.Combine(target, Receipt);
            if (File.Exists(current)) {
                Item[] installed; using (var stream = File.OpenRead(current)) installed = Read(stream);
                // Old receipt entries under the launcher folder that the new payload no longer
                // lists.
                foreach (var item in installed.Where(i => i.Path.StartsWith("ZENVODORLauncher/", StringComparison.Ordinal) && !files.ContainsKey(i.Path))) {
                    string path = Path.Combine(target, item.Path);
                    // Files missing or changed since install are left where they are.
                    if (!File.Exists(path) || !Matches(path, item)) continue;
                    // Moved into the stage instead of deleted; the stage is removed on success,
                    // and the undo moves the file back on failure.
                    string saved = Path.Combine(stage, Guid.NewGuid().ToString("N")); File.Move(path, saved);
                    undo.Push(() => File.Move(saved, path));
                }
            }
            string payloadReceipt = Path.Combine(stage, "receipt");
            SaveReceipt(payloadReceipt);
            // OrderBy puts false before true and is stable, so the launcher executable is
            // processed last and the other files keep manifest order.
            foreach (var item in trusted.OrderBy(i => Names.Equals(i.Path, LauncherEntry))) {
                bool launcher = Names.Equals(item.Path, LauncherEntry);
                // The receipt is swapped in just before the launcher executable.
                if (launcher) ReplaceFile(payloadReceipt, current, stage, undo);
                string destination = Path.Combine(target, item.Path);
                // Files already matching the manifest are not copied again.
                if (File.Exists(destination) && Matches(destination, item)) continue;
                string ready = Path.Combine(stage, Guid.NewGuid().ToString("N"));
                File.Copy(SourceFile(item.Path), ready);
                // The staged copy is rehashed before it replaces anything.
                if (!Matches(ready, item)) throw new InvalidDataException("런처 파일 검증 실패 " + item.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                ReplaceFile(ready, destination, stage, undo);
            }
        } catch {
            // Undo runs newest first; if an undo step fails, the stage is kept and its path is put
            // in the thrown message.
            try { while (undo.Count > 0) undo.Pop()(); } catch {
                cleanup = false;
                throw new IOException("런처 복구 자료를 보관했습니다. " + stage);
            }
            throw;
        } finally { if (cleanup) Directory.Delete(stage, true); }
    }
    /// <summary>
    /// File.Replace puts the incoming file at path and moves the old one into the stage, and the
    /// undo swaps the old one back. When no file exists, it is moved in and the undo deletes it.
    /// </summary>
    static void ReplaceFile(string incoming, string path, string stage, Stack<Action> undo) {
        if (File.Exists(path)) {
            string saved = Path.Combine(stage, Guid.NewGuid().ToString("N"));
            File.Replace(incoming, path, saved); undo.Push(() => File.Replace(saved, path, null));
        } else { File.Move(incoming, path); undo.Push(() => File.Delete(path)); }
    }
    public void Install(string component, string target, string desktop, string menus, string startup, bool desktopOn, bool startupOn) {
        bool launcher = component == "Launcher";
        // Launcher requires a payload without the publisher executable, and Publisher one without
        // the launcher executable; any other component value is rejected.
        if ((launcher && files.ContainsKey(@"ZENVODORPublisher/ZENVODORPublisher.exe")) || (!launcher && (component != "Publisher" || files.ContainsKey(LauncherEntry)))) throw new InvalidDataException("설치 파일의 제품이 다릅니다.");
        // Publisher installs two top-level folders; Launcher installs one.
        string[] parts = launcher ? new[] { "ZENVODORLauncher" } : new[] { "ZENVODORPublisher", "DeploymentApi" };
        using (Mutex mutex = new Mutex(false, @"Local\ZENVODOR.Install." + WindowsIdentity.GetCurrent().User.Value)) {
            try { if (!mutex.WaitOne(0)) throw new IOException("다른 설치 작업이 진행 중입니다."); }
            catch (AbandonedMutexException) { }
            try { InstallLocked(parts, target, desktop, menus, startup, desktopOn, startupOn); } finally { mutex.ReleaseMutex(); }
        }
    }
    void InstallLocked(string[] parts, string target, string desktop, string menus, string startup, bool desktopOn, bool startupOn) {
        // Creates the target if needed and normalizes it to a full path.
        target = Directory.CreateDirectory(target).FullName;
        string id = Guid.NewGuid().ToString("N");
        string stage = Directory.CreateDirectory(Path.Combine(target, ".install-" + id)).FullName;
        var undo = new Stack<Action>(); var retired = new List<string>(); bool cleanup = true;
        try {
            foreach (string part in parts) {
                string entry = part + "/" + part + ".exe";
                // Each part's main executable, named part/part.exe, must be listed.
                if (!files.ContainsKey(entry) || !trusted.Any(i => Names.Equals(i.Path, entry))) throw new InvalidDataException("배포본에 해당 프로그램이 없습니다. " + part);
                // The trailing "/" keeps a folder such as "ZENVODORLauncher2/" from matching; this
                // prefix test is case-sensitive.
                foreach (var item in trusted.Where(i => i.Path.StartsWith(part + "/", StringComparison.Ordinal))) {
                    string file = Path.Combine(stage, item.Path.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(file)); File.Copy(SourceFile(item.Path), file);
                    if (!Matches(file, item)) throw new InvalidDataException("설치 파일이 손상되었습니다. " + item.Path);
                }
            }
            // Only a launcher install writes a receipt for later updates.
            if (parts.Contains("ZENVODORLauncher")) SaveReceipt(Path.Combine(stage, Receipt));
            foreach (string part in parts) {
                string ready = Path.Combine(stage, part), dest = Path.Combine(target, part), keep = dest + ".previous-" + id;
                // An existing product folder is moved aside as .previous-<id> rather than deleted.
                // On failure, the undo steps move it back; on success it is retired with the rest.
                if (Directory.Exists(dest)) { Directory.Move(dest, keep); undo.Push(() => Directory.Move(keep, dest)); retired.Add(keep); }
                // This undo is popped before the one that restores the previous folder, so the new
                // copy leaves dest before the old folder returns.
                Directory.Move(ready, dest); undo.Push(() => Directory.Move(dest, ready));
            }
            // DeploymentApi gets no shortcuts.
            foreach (string part in parts.Where(p => p != "DeploymentApi")) {
                bool launcher = part == "ZENVODORLauncher";
                string exe = Path.Combine(target, part, part + ".exe");
                string menu = launcher ? "ZENVODOR 런처 관리.lnk" : "ZENVODOR 배포 관리.lnk";
                // The Start menu shortcut is always enabled.
                SetShortcut(menus, menu, exe, "--manage", true, id, undo, retired);
                // For Publisher the desktop shortcut uses the same name as the menu shortcut.
                SetShortcut(desktop, launcher ? "ZENVODOR 현장 런처.lnk" : menu, exe, "--manage", desktopOn, id, undo, retired);
                // The launcher starts at sign-in with --login; Publisher with --manage.
                SetShortcut(startup, launcher ? "ZENVODOR Launcher.lnk" : "ZENVODOR Publisher.lnk", exe, launcher ? "--login" : "--manage", startupOn, id, undo, retired);
                if (launcher) {
                    string icon = Path.Combine(desktop, "ZENVODORLauncher.exe");
                    // Only files under 1 MiB are hashed; a desktop ZENVODORLauncher.exe whose hash
                    // is in the listed set is retired like other displaced files.
                    if (File.Exists(icon) && new FileInfo(icon).Length < 1 << 20) {
                        string hash; using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(icon)) hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                        if (new[] { "57900C989F623F52EAE6A652DD0CA456922705E129129EB874F4E1E9DDF35194", "42CE51947458BEACFBD1FA4917202BCD53140208080629D82BC9856E2452FA47", "504B3FBE1C0DA4DEC9EC375C4869C75888AA803D6EC252B57E1A2F19357509CA" }.Contains(hash)) Retire(icon, id, undo, retired);
                    }
                }
            }
        } catch {
            // Undo runs newest first; if it fails, staged and previous copies stay under the
            // target and the message names it.
            try { while (undo.Count > 0) undo.Pop()(); }
            catch { cleanup = false; throw new IOException("설치 복구가 중단됐습니다. 기존본과 설치 자료를 보관한 위치 " + target); }
            throw;
        }
        finally { if (cleanup && Directory.Exists(stage)) Directory.Delete(stage, true); }
        // Displaced folders, shortcuts and files are deleted only after the whole install has
        // succeeded. Until then they stay available to rollback.
        foreach (string file in retired) if (Directory.Exists(file)) Directory.Delete(file, true); else File.Delete(file);
    }
    /// <summary>
    /// Renames rather than deletes, so rollback can rename back; success deletes the recorded name.
    /// </summary>
    static void Retire(string path, string id, Stack<Action> rollback, List<string> retired) {
        string old = path + ".previous-" + id; File.Move(path, old);
        rollback.Push(() => File.Move(old, path)); retired.Add(old);
    }
    static void SetShortcut(string folder, string name, string exe, string arguments, bool enable, string id, Stack<Action> rollback, List<string> retired) {
        string path = Path.Combine(folder, name);
        // Disabled and absent: nothing to do.
        if (!enable && !File.Exists(path)) return;
        if (File.Exists(path)) {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            try {
                dynamic link = shell.CreateShortcut(path);
                // A same-named shortcut pointing elsewhere makes enabling fail and disabling leave
                // it untouched.
                try { if (!Names.Equals((string)link.TargetPath, exe)) { if (enable) throw new IOException("다른 프로그램의 바로가기가 같은 이름을 사용합니다. " + path); return; } }
                finally { Marshal.FinalReleaseComObject(link); }
            } finally { Marshal.FinalReleaseComObject(shell); }
        }
        // Disabling one of this product's own shortcuts retires it.
        if (!enable) { Retire(path, id, rollback, retired); return; }
        Directory.CreateDirectory(folder);
        // The temporary name is unique per install and sits in the destination folder, so Replace
        // works within one volume.
        string temp = Path.Combine(folder, ".ZENVODOR-" + id + ".lnk");
        try {
            Shortcut(temp, exe, arguments);
            // Replace returns the backup's path; it is recorded so it is deleted after success.
            string saved = Replace(temp, path, id, rollback); if (saved != null) retired.Add(saved);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Returns the .previous-&lt;id&gt; backup path when dest existed, otherwise null.
    /// </summary>
    static string Replace(string temp, string dest, string id, Stack<Action> rollback) {
        if (File.Exists(dest)) {
            string old = dest + ".previous-" + id; File.Replace(temp, dest, old);
            rollback.Push(() => File.Replace(old, dest, null)); return old;
        } else { File.Move(temp, dest); rollback.Push(() => File.Delete(dest)); return null; }
    }
    static void Shortcut(string path, string exe, string arguments) {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        try {
            dynamic link = shell.CreateShortcut(path);
            try {
                // Icon index 0 of the executable; Save writes the .lnk file.
                link.TargetPath = exe; link.WorkingDirectory = Path.GetDirectoryName(exe); link.Arguments = arguments; link.IconLocation = exe + ",0"; link.Save();
            } finally { Marshal.FinalReleaseComObject(link); }
        } finally { Marshal.FinalReleaseComObject(shell); }
    }
}
