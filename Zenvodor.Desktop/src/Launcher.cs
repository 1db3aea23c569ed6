/*
 * Keeps a per-device launcher state file, the company catalogs checked by Wire.Verify, and the
 * processes of running product roles, and uses them to decide which build of each chosen product
 * to install, offer or start. Load rebuilds all of this from disk and re-attaches role processes
 * that are still alive. Decide turns a choice into a Proposal, which RunSelected, Automatic and
 * Defer then act on, while ApplyPending installs a State.Prepared build and Start launches a role,
 * rolling back to the last confirmed build when launching fails. Tick is the periodic driver that
 * reaps exited roles, polls, re-sends removal reports, applies pending builds, runs Decide or
 * Automatic for each watched product and reports to the server. Every state change is followed by
 * Save, and user-facing refusals are Fault exceptions, mostly with status 422.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace Zenvodor.Desktop;

public sealed partial class Launcher(Link link, Action<string, object> notify, Action<string> log) {
    private Link link = link;
    private Action<string, object> notify = notify;
    private Action<string> log = log;
    /// <summary>
    /// Keyed by company id and filled only from catalog files that pass Wire.Verify; Listing
    /// refuses any company that is not here.
    /// </summary>
    private readonly Dictionary<int, Catalog> catalogs = new();
    /// <summary>
    /// Keyed "productId/roleCode", as built in Start; Busy and Tick rely on that prefix to find a
    /// product's roles.
    /// </summary>
    private readonly Dictionary<string, Process> children = new();
    /// <summary>
    /// Holds each product's busy state from the last Tick; a change from true to false puts the
    /// product into awaitingSafeExit.
    /// </summary>
    private readonly Dictionary<int, bool> wasBusy = new();
    /// <summary>
    /// Products whose roles have just exited; Tick retries an automatic update or an exit-time
    /// offer for them on every tick until one goes through.
    /// </summary>
    private readonly HashSet<int> awaitingSafeExit = [];
    /// <summary>
    /// True while a prepared install waits and no catalog refresh has happened since Load;
    /// ApplyPending also waits for refreshed.
    /// </summary>
    public bool WaitingForCatalog => State.Prepared != null && !refreshed;
    public LocalState State { get; private set; } = new();
    public Offer? Proposal { get; private set; }
    public bool Online { get; private set; }
    /// <summary>
    /// Cleared by Load; ApplyPending does nothing while this is false.
    /// </summary>
    private bool refreshed;
    /// <summary>
    /// Removal and state reports are sent only when this has a value.
    /// </summary>
    private Guid? clientId;
    public bool CanTest { get; private set; }
    public bool Ending { get; set; }
    public string Status { get; private set; } = "서버 연결을 설정해 주세요.";
    /// <summary>
    /// Install roots of tracked roles, compared with the Paths.Names comparer; Tick drops a root
    /// once ChildJob.Active reports it idle.
    /// </summary>
    private readonly HashSet<string> runningFolders = new(Paths.Names);
    public bool HasRunningWork => children.Count != 0 || runningFolders.Count != 0;
    public RequirementOffer? RequiredInstall { get; private set; }
    private string statePath => Path.Combine(link.Space, "launcher.json");

    /// <summary>
    /// Shape of access.json: the companies whose catalogs are reloaded, the test permission and the
    /// client id.
    /// </summary>
    private record Access(int[] Companies, bool CanTest, Guid? ClientId);

    /// <summary>
    /// Resets every in-memory session value before reading disk, so a second Load never mixes old
    /// catalogs or proposals with the new state. With no link.Config it stops after installing a
    /// fresh LocalState.
    /// </summary>
    public void Load() {
        catalogs.Clear();
        RequiredInstall = null;
        Proposal = null;
        Online = false;
        CanTest = false;
        clientId = null;
        wasBusy.Clear();
        awaitingSafeExit.Clear();
        refreshed = false;
        State = link.Config == null ? new LocalState() : Wire.Load<LocalState>(statePath) ?? new LocalState();
        if (link.Config == null) return;
        // For the default home with no environment override, the Login flag comes from whether the
        // startup shortcut exists, so the file on disk wins over the stored value.
        if (Environment.GetEnvironmentVariable("ZENVODOR_DESKTOP_HOME") == null && Paths.Names.Equals(link.Home, Path.Combine(Shell.Local, "ZENVODOR", "Launcher"))) {
            State.Login = File.Exists(Shell.StartupLink);
        }
        string directory = Path.Combine(link.Space, "catalogs");
        Access? saved = Wire.Load<Access>(Path.Combine(link.Space, "access.json"));
        if (saved != null) {
            CanTest = saved.CanTest;
            clientId = saved.ClientId;
        }
        // Iterates a copy because failing entries are removed from State.Active inside the loop. A
        // saved role is re-attached only when its pid exists, its start time in UTC ticks matches
        // and its image path matches; this stops a reused pid from being taken for the old role.
        foreach (var pair in State.Active.ToArray()) {
            try {
                var proc = Process.GetProcessById(pair.Value.Pid);
                // Reading Handle makes an inaccessible or exited process fail here, inside the
                // filtered catch.
                _ = proc.Handle;
                if (proc.StartTime.ToUniversalTime().Ticks != pair.Value.StartTicks
                    || !Paths.Names.Equals(WorkSafety.Image(proc), pair.Value.Exe))
                    { proc.Dispose(); throw new ArgumentException(); }
                children[pair.Key] = proc;
                wasBusy[pair.Value.Product] = true;
                if (pair.Value.Root != null) runningFolders.Add(pair.Value.Root);
            } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) {
                // A role whose fate is unknown marks the product Uncertain; Guard receives that
                // flag, and only Confirm clears it.
                State.Uncertain.Add(pair.Value.Product);
                State.Active.Remove(pair.Key);
                Save();
            }
        }
        // Only companies listed in access.json are reloaded, each from "{company}.p7m"; a file
        // that fails verification is logged and left out of catalogs.
        foreach (int company in saved?.Companies ?? []) {
            string file = Path.Combine(directory, company + ".p7m");
            if (!File.Exists(file)) continue;
            try {
                var config = link.Config;
                catalogs[company] = Wire.Verify(File.ReadAllBytes(file),
                    config.PublicKeyPin, config.DeploymentId, company, Floor(company));
            } catch (Exception) { log("이전 업체 카탈로그를 검증할 수 없습니다."); }
        }
    }
    /// <summary>
    /// Reads the stored revision for a company, which Load hands to Wire.Verify together with the
    /// key pin and deployment id.
    /// </summary>
    private long Floor(int c) => Wire.Load<long>(Path.Combine(link.Space, "catalogs", c + ".revision"));
    private void Save() => Wire.WriteAtomic(statePath, Wire.Bytes(State));
    public Catalog[] Catalogs() => [.. catalogs.Values];

    /// <summary>
    /// Older install location inside link.Space: products/{company}/{product}/app.
    /// </summary>
    private string LegacyRoot(int c, int p) => Path.Combine(link.Space, "products", c.ToString(), p.ToString(), "app");
    private string ProductRoot(int c, int p) {
        // The id is the first 24 characters of the hash of the upper-cased space path, so spaces
        // that differ only by letter case share one apps folder, and different spaces get separate
        // ones.
        string id = Wire.Hash(System.Text.Encoding.UTF8.GetBytes(link.Space.ToUpperInvariant()))[..24];
        return Paths.Under(link.Home, $"apps/{id}/{c}-{p}");
    }
    public Install InstallFor(int c, int p) => new(InstallRoot(c, p));
    /// <summary>
    /// Resolution order: a folder the operator chose with SetFolder wins; otherwise the current
    /// root is used unless it is empty and the legacy root has contents. Example: ProductRoot holds
    /// nothing and LegacyRoot holds app files, so the legacy root is returned.
    /// </summary>
    public string InstallRoot(int c, int p) {
        if (State.Folders.TryGetValue(p, out string? legacy)) return legacy;
        string oldInsideSpace = LegacyRoot(c, p), current = ProductRoot(c, p);
        return !HasProductContents(current) && HasProductContents(oldInsideSpace) ? oldInsideSpace : current;
    }
    /// <summary>
    /// A root counts as empty when it holds only the .zenvodor-deployment work folder and that
    /// folder holds nothing but product.lock, which is the leftover of a lock taken on an empty
    /// root.
    /// </summary>
    private static bool HasProductContents(string root) {
        if (!Directory.Exists(root)) return false;
        string work = Paths.Under(root, ".zenvodor-deployment");
        if (Directory.EnumerateFileSystemEntries(root).Any(entry => !Paths.Names.Equals(entry, work)))
            return true;
        return Directory.Exists(work) && Directory.EnumerateFileSystemEntries(work).Any(entry =>
            !Paths.Names.Equals(Path.GetFileName(entry), "product.lock"));
    }
    // Returns the first runtime module whose full path, or its .exe.config,
    // reaches the 260-character path limit.
    public static string? LongRuntimePath(string root, IEnumerable<string> paths) {
        // Only executable module extensions are checked. For an .exe the longer .config path is
        // measured. Example: a 240-character root plus a separator plus "bin\app.exe.config" is
        // 259 characters and passes, but two more characters in the root return that path.
        foreach (string path in paths) {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension is not ".exe" and not ".dll" and not ".pyd" and not ".ocx") continue;
            string relative = extension == ".exe" ? path + ".config" : path;
            if (Path.Combine(root, relative).Length >= 260) return relative;
        }
        return null;
    }
    /// <summary>
    /// Keeps the current root when every managed module fits. Otherwise a move is allowed only for
    /// an install in the legacy space folder with no operator-chosen folder, and only if the
    /// shorter ProductRoot fits; every other case throws Fault 422 naming the long path.
    /// </summary>
    private string RuntimeDestination(Choice ch, Install current, Manifest manifest) {
        var paths = manifest.ManagedFiles.Select(entry => entry.Path);
        string? runtimePath = LongRuntimePath(current.Root, paths);
        if (runtimePath == null) return current.Root;
        string safe = ProductRoot(ch.CompanyId, ch.ProductId);
        if (State.Folders.ContainsKey(ch.ProductId) || !Paths.Names.Equals(current.Root, LegacyRoot(ch.CompanyId, ch.ProductId))
            || LongRuntimePath(safe, paths) != null)
            throw new Fault("설치 폴더가 길어 실행 모듈을 열 수 없습니다. 더 짧은 전용 폴더를 선택해 주세요. " + runtimePath, 422);
        return safe;
    }
    /// <summary>
    /// Moves a legacy install to the shorter root before launch. The checks run under the install
    /// lock and the work guard: no interrupted install, no prepared build, and a destination
    /// without product contents.
    /// </summary>
    private Install RuntimeFolder(Choice ch, Install current, Listing listing, Installed release) {
        string destination = RuntimeDestination(ch, current, release.Manifest);
        if (Paths.Names.Equals(current.Root, destination)) return current;
        using (var mutation = current.Lock())
        using (var work = Guard(current, listing)) {
            if (current.Interrupted || State.Prepared != null || HasProductContents(destination))
                throw new Fault("실행 폴더 이동 전 설치 상태를 확인해 주세요.", 422);
            // A destination that is only an empty skeleton is removed piece by piece, lock file,
            // work folder, then root, because Directory.Move needs a target that does not exist
            // and the non-recursive deletes need empty folders, which the HasProductContents check
            // ensures.
            if (Directory.Exists(destination)) {
                string workFolder = Paths.Under(destination, ".zenvodor-deployment");
                if (Directory.Exists(workFolder)) {
                    File.Delete(Paths.Under(workFolder, "product.lock"));
                    Directory.Delete(workFolder);
                }
                Directory.Delete(destination);
            }
        }
        // The parent must exist for Directory.Move to succeed.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        Directory.Move(current.Root, destination);
        log("이전 기본 설치 폴더의 경로를 줄였습니다. " + destination);
        return new(destination);
    }
    private Listing Listing(Choice ch) => Listing(ch.CompanyId, ch.ProductId);
    /// <summary>
    /// An unknown company or product gives Fault 422; SingleOrDefault throws if a catalog lists the
    /// same product twice.
    /// </summary>
    private Listing Listing(int company, int product) {
        Catalog? found = catalogs.GetValueOrDefault(company);
        return found?.Products.SingleOrDefault(x => x.Product.ProductId == product)
            ?? throw new Fault("사용할 수 있는 프로그램을 선택해 주세요.", 422);
    }

    public async Task RegisterDevice(string name, bool automatic, CancellationToken ct) {
        var doc = await link.Json("PUT", "/v1/field/device", new { name, machineName = Environment.MachineName }, null, null, ct);
        // Stores the name the server returns, which may differ from the requested one.
        State.DeviceName = doc.GetProperty("name").GetString()!;
        State.AutoUpdate = automatic;
        Save();
    }
    /// <summary>
    /// Returns the compatible builds by number, the first valid stable candidate, the first valid
    /// test candidate (only with test permission and an account) and the selected build. A build is
    /// valid when it is stable-visible or testing is allowed, and compatible with the installed
    /// manifest, or with null when nothing is installed. ToDictionary throws on duplicate build
    /// numbers.
    /// </summary>
    private (Dictionary<long, Release>, Candidate?, Candidate?, long?) Policy(Listing listing, Installed? current) {
        var valid = listing.Builds
            .Where(b => (CanTest || b.StableVisible)
                && Wire.Compatible(b.Compatibility, current?.Manifest.Detail.Compatibility))
            .ToDictionary(b => b.BuildNo);
        Candidate? stable = listing.Stable.FirstOrDefault(x => valid.ContainsKey(x.BuildNo));
        Candidate? testable = CanTest && link.Config?.AccountId != null
            ? listing.Test.FirstOrDefault(x => valid.ContainsKey(x.BuildNo)) : null;
        // Stable wins over test. Example: stable 40, test 43 and an installed, valid 42 give a
        // selection of 42 through the rule below.
        long? selected = stable?.BuildNo ?? testable?.BuildNo;
        // A newer compatible installed build is never rolled back to the
        // recommended one.
        if (selected != null && current != null && current.Manifest.BuildNo > selected
            && valid.ContainsKey(current.Manifest.BuildNo))
            selected = current.Manifest.BuildNo;
        return (valid, stable, testable, selected);
    }
    /// <summary>
    /// Builds the anonymous detail object for the UI; recommendedBuild is null when no candidate is
    /// valid.
    /// </summary>
    public object Details(int c, int p) {
        var i = InstallFor(c, p);
        var current = i.Current;
        var policy = Policy(Listing(c, p), current);
        return new {
            installedBuild = current?.Manifest.BuildNo,
            installedHash = current?.ManifestSha256,
            recommendedBuild = policy.Item4,
            selectableBuilds = policy.Item1.Keys,
            triedBuild = State.Good.GetValueOrDefault(p),
            path = i.Root,
            uncertain = State.Uncertain.Contains(p),
            interrupted = i.Interrupted
        };
    }

    /// <summary>
    /// Sizes the transfer for the pending proposal from its release data, planned against the
    /// proposal's base build and hash.
    /// </summary>
    public async Task<object> Estimate(CancellationToken ct) {
        var o = Proposal ?? throw new Fault("대기 중인 설치 안내가 없습니다.", 422);
        byte[] data = await ReleaseData(o, InstallFor(o.Choice.CompanyId, o.Choice.ProductId), ct);
        var plan = Wire.TransferPlan(Wire.Read<Manifest>(data), o.From, o.FromHash);
        return new { bytes = plan.Sum(x => x.SizeBytes), packages = plan.Length, kind = plan[0].Kind };
    }
    /// <summary>
    /// Rejects a role the product lacks or a pin that is not a build the account may see. A null
    /// autoUpdate leaves State.AutoUpdate as it is.
    /// </summary>
    public void Defaults(Choice ch, bool login, bool auto, bool? autoUpdate = null) {
        var listing = Listing(ch);
        if (listing.Product.Roles.All(r => r.RoleCode != ch.RoleCode)
            || ch.Pin != null && !listing.Builds.Any(x => x.BuildNo == ch.Pin && (x.StableVisible || CanTest)))
            throw new Fault("기본 실행 역할 또는 빌드를 확인해 주세요.", 422);
        // Only the default launcher home owns the login autorun entry.
        if (Paths.Names.Equals(link.Home, Path.Combine(Shell.Local, "ZENVODOR", "Launcher")))
            Shell.LoginShortcut(login);
        State.Saved = ch;
        State.Login = login;
        State.AutoRun = auto;
        if (autoUpdate is bool enabled) State.AutoUpdate = enabled;
        Save();
    }
    public void SetFolder(Choice ch, string root) {
        var listing = Listing(ch);
        // Takes roles from the pinned build, or without a pin from the first stable build, or the
        // first test build when testing is allowed; otherwise from the product's role list. Their
        // entry paths are checked against the full chosen root.
        Role[] roles = listing.Builds.FirstOrDefault(b => b.BuildNo == ch.Pin
            || (ch.Pin == null && (listing.Stable.FirstOrDefault()?.BuildNo ?? (CanTest ? listing.Test.FirstOrDefault()?.BuildNo : null)) == b.BuildNo))
            ?.Roles ?? listing.Product.Roles;
        string? runtimeRoot = LongRuntimePath(Path.GetFullPath(root),
            roles.Select(role => role.EntryRelativePath));
        if (runtimeRoot != null)
            throw new Fault("역할 실행 경로가 너무 깁니다. 더 짧은 전용 폴더를 선택해 주세요. " + runtimeRoot, 422);
        // The folder can only be chosen before anything is prepared or installed for this product.
        if (State.Prepared != null || InstallFor(ch.CompanyId, ch.ProductId).Current != null)
            throw new Fault("설치가 시작된 제품은 폴더를 변경할 수 없습니다.", 422);
        var chosen = new DirectoryInfo(root);
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // A drive root (no Parent) and anything under the Windows folder are refused.
        if (chosen.Parent == null || chosen.FullName.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new Fault("전용 프로그램 폴더를 선택해 주세요.", 422);
        var install = new Install(root);
        // A folder that already holds another product's install is refused, while one holding this
        // product is adopted.
        if (install.Current != null && (install.Current.Manifest.CompanyId != ch.CompanyId || install.Current.Manifest.ProductId != ch.ProductId))
            throw new Fault("다른 프로그램의 설치 폴더입니다.", 422);
        State.Folders[ch.ProductId] = install.Root;
        Save();
    }
    /// <summary>
    /// Busy when a tracked child of this product is still running, or when WorkSafety.Busy finds
    /// role activity in the install root, using installed roles or, before install, the catalog
    /// roles.
    /// </summary>
    private bool Busy(Install i, Listing l) => children.Any(p => p.Key.StartsWith(l.Product.ProductId + "/")
        && !p.Value.HasExited) || WorkSafety.Busy(i.Root, i.Current?.Manifest.Detail.Roles ?? l.Product.Roles);
    /// <summary>
    /// True only when nothing runs, waits, is uncertain or is proposed, and no catalog product is
    /// busy; Ending blocks it as well.
    /// </summary>
    public bool CanRestart() => !Ending && State.Active.Count == 0 && children.Count == 0 && runningFolders.Count == 0
        && State.Prepared == null && State.Uncertain.Count == 0
        && RequiredInstall == null
        && Proposal == null && !catalogs.Values.Any(c => c.Products.Any(l => Busy(InstallFor(c.Company.CompanyId, l.Product.ProductId), l)));
    /// <summary>
    /// Passes the root and roles to WorkSafety.Acquire, plus a flag set for one specific product
    /// code or display name and the product's Uncertain flag.
    /// </summary>
    private IDisposable Guard(Install i, Listing l) => WorkSafety.Acquire(i.Root,
        i.Current?.Manifest.Detail.Roles ?? l.Product.Roles,
        l.Product.ProductCode.Equals("viqr", StringComparison.OrdinalIgnoreCase) || l.Product.DisplayName.Equals("ViQR", StringComparison.OrdinalIgnoreCase), State.Uncertain.Contains(l.Product.ProductId));
    /// <summary>
    /// Example: product 7 gives "7/" followed by the notice id as 32 hex digits, which is the key
    /// used in State.Seen.
    /// </summary>
    private static string NoticeKey(int product, Guid n) => product + "/" + n.ToString("N");
    /// <summary>
    /// Phases "poll", "exit" and "automatic" count as automatic, while "manual" and "startup" do
    /// not. Decide either starts the current build, returns silently, throws a Fault, or sets
    /// Proposal and usually notifies "offer".
    /// </summary>
    public void Decide(Choice ch, string phase, bool run, bool announce = true) {
        if (link.Config?.AccountId != null && State.DeviceName == null) throw new Fault("먼저 이 PC의 이름을 등록해 주세요.", 422);
        // An existing proposal or prepared build makes further calls no-ops until it is resolved.
        if (Ending || Proposal != null || State.Prepared != null) return;
        var l = Listing(ch); var i = InstallFor(ch.CompanyId, ch.ProductId);
        // Running a product records it in Observed without a pin, so Tick keeps watching it for
        // updates.
        if (run) { State.Observed[ch.ProductId] = ch with { Pin = null }; Save(); }
        // An interrupted install is recovered under the guard before Current is read.
        if (i.Interrupted) i.Recover(() => Guard(i, l));
        var current = i.Current; var (valid, stable, testable, selected) = Policy(l, current);
        long? target = ch.Pin ?? selected;
        if (target == null || !valid.TryGetValue(target.Value, out Release? release)) throw new Fault("호환되는 공개 빌드가 없습니다.", 422);
        bool busy = Busy(i, l);
        bool auto = phase is "poll" or "exit" or "automatic";
        bool urgent = stable?.Priority == "urgent";
        if (ch.Pin != null && auto) {
            // A pinned build only gives way to an urgent stable release.
            if (urgent && stable != null && current?.Manifest.BuildNo != stable.BuildNo) release = valid[stable.BuildNo];
            else return;
            // The target follows the urgent stable build so the checks below compare against it.
            target = release.BuildNo;
        }
        // The same build number and manifest hash means nothing to install.
        if (current != null && current.Manifest.BuildNo == target && current.ManifestSha256 == release.ManifestSha256) {
            if (run) Start(ch, i, l);
            return;
        }
        if (State.Failed.GetValueOrDefault(ch.ProductId) == target) {
            // Retry a failed target only for fresh operator intent; automatic
            // and startup paths stay on the proven build instead of relaunching
            // a crash loop.
            if (auto || phase == "startup") {
                // Only the last confirmed good build, and never the failed one, is started here.
                if (run && current != null && current.Manifest.BuildNo != target
                    && State.Good.GetValueOrDefault(ch.ProductId) == current.Manifest.BuildNo)
                    Start(ch, i, l);
                return;
            }
        }
        if (!Online && !Directory.Exists(i.Snapshot(release.ManifestSha256))) {
            // A field PC may keep using its exact installed version offline.
            if (ch.Pin == null && run && current != null && State.Good.GetValueOrDefault(ch.ProductId) == current.Manifest.BuildNo) {
                Start(ch, i, l);
                return;
            }
            throw new Fault("선택한 빌드가 이 PC에 없습니다. 서버 연결이 필요합니다.", 422);
        }
        // Without urgency a busy product gets no offer, unless the operator asked for a pinned
        // build. The return runs whether or not the current build is started.
        if (busy && !urgent && !(ch.Pin != null && !auto)) {
            if (run && current != null) Start(ch, i, l); return;
        }
        // Polling only raises urgent offers; normal ones wait for exit or a manual request.
        if (auto && phase == "poll" && !urgent) return;
        // The notice id comes from whichever candidate is the target; a pinned build found in
        // neither list gets Guid.Empty.
        Guid n = stable?.BuildNo == target ? stable.NoticeId : testable?.BuildNo == target ? testable.NoticeId : Guid.Empty;
        string key = NoticeKey(ch.ProductId, n);
        if (auto && phase != "automatic" && State.Seen.TryGetValue(key, out string? seen)) {
            // A notice deferred outside an exit prompt is shown once more at exit.
            if (!(phase == "exit" && seen != "exit")) return;
        }
        // No exit-time offer is made while roles are still running.
        if (phase == "exit" && busy) return;
        // The phase becomes "busy" when roles are running, and the launch after install is
        // requested only if the product is idle.
        Proposal = new(ch, release, n, urgent && target == stable?.BuildNo ? "urgent" : "normal", target == stable?.BuildNo ? stable.UrgencyReason : null,
            busy ? "busy" : phase, run && !busy, current?.Manifest.BuildNo, current?.ManifestSha256, false);
        // Automatic proposals are not shown, because Automatic approves them directly.
        if (announce && phase != "automatic") notify("offer", Proposal);
    }
    public async Task RunSelected(Choice ch, long shownBuild, string? shownBaseHash, CancellationToken ct) {
        // An existing proposal is shown again instead of being recomputed.
        if (Proposal != null) { notify("offer", Proposal); return; }
        // Decide runs silently so that this method chooses between approving and showing.
        Decide(ch, "manual", true, false);
        if (Proposal is not Offer offer) return;
        // Approves without a prompt only when the offer is the build and base hash the UI showed,
        // includes the launch, and is not an upgrade. Example: installed 42 and offer 40 approve
        // at once, a fresh install (From null) does too, but an offer of 45 over 42 is shown as an
        // offer.
        if (offer.Build.BuildNo == shownBuild
            && offer.FromHash == shownBaseHash && offer.RunAfter
            && (offer.From == null || offer.Build.BuildNo <= offer.From)) {
            // Only an upgrade over the shown base needs a further prompt.
            try { await Approve(ct); } catch { if (Proposal == offer) Proposal = null; throw; }
            finally { notify("progressEnd", new { }); }
            return;
        }
        notify("offer", offer);
    }
    public async Task RunDefault(Choice ch, CancellationToken ct) {
        string? hash = InstallFor(ch.CompanyId, ch.ProductId).Current?.ManifestSha256;
        // The shown build is the pin or the recommended selection; with neither it throws Fault
        // 422.
        long shown = ch.Pin ?? Policy(Listing(ch), InstallFor(ch.CompanyId, ch.ProductId).Current).Item4
            ?? throw new Fault("실행할 수 있는 공개 버전이 없습니다.", 422);
        await RunSelected(ch, shown, hash, ct);
    }
    /// <summary>
    /// Returns false when it did not try, so Tick moves on to other steps. It returns true once
    /// Decide has run, even if Decide made no proposal. State.Saved is compared as a record, by
    /// value.
    /// </summary>
    public async Task<bool> Automatic(Choice choice, bool run, CancellationToken ct) {
        if (!State.AutoUpdate || !Online || State.Saved != choice || choice.Pin != null || State.Uncertain.Contains(choice.ProductId)
            || State.Prepared != null || Proposal != null
            || InstallFor(choice.CompanyId, choice.ProductId).Current == null) return false;
        var listing = Listing(choice);
        // Takes the first stable candidate, without checking compatibility here, or a test
        // candidate under test permission.
        Candidate? next = listing.Stable.FirstOrDefault()
            ?? (CanTest && link.Config?.AccountId != null ? listing.Test.FirstOrDefault() : null);
        var release = listing.Builds.FirstOrDefault(b => b.BuildNo == next?.BuildNo);
        // A build that needs a migration is never applied automatically.
        if (release == null || release.Compatibility.RequiresMigration) return false;
        Decide(choice, "automatic", run);
        if (Proposal == null) return true;
        try { await Approve(ct); } catch { Proposal = null; throw; } finally { notify("progressEnd", new { }); }
        return true;
    }
    public void Defer() {
        var o = Proposal ?? throw new Fault("대기 중인 안내가 없습니다.", 422);
        // The phase is stored in Seen, so Decide suppresses this notice until an exit prompt, or
        // for good when the phase was "exit".
        Proposal = null; State.Seen[NoticeKey(o.Choice.ProductId, o.Notice)] = o.Phase; Save();
        // Continuing with the old binary after an explicit deferral is a
        // normal product workflow, not an operator error.
        if (o.RunAfter && o.From != null && !Ending)
            Start(o.Choice, InstallFor(o.Choice.CompanyId, o.Choice.ProductId), Listing(o.Choice));
        log("업데이트를 미뤘습니다.");
    }
    /// <summary>
    /// The prepared build must still match the product and build the UI showed, and the install
    /// must not be interrupted.
    /// </summary>
    public void CancelPrepared(Choice choice, long build) {
        var pending = State.Prepared ?? throw new Fault("대기 중인 설치가 없습니다.", 422);
        var offer = pending.Offer;
        if (offer.Choice.CompanyId != choice.CompanyId || offer.Choice.ProductId != choice.ProductId
            || offer.Build.BuildNo != build)
            throw new Fault("대기 중인 설치가 바뀌었습니다. 다시 확인해 주세요.", 422);
        if (InstallFor(choice.CompanyId, choice.ProductId).Interrupted)
            throw new Fault("설치 파일을 복구한 뒤 취소해 주세요.", 422);
        // Marking the notice "exit" keeps both poll and exit prompts from offering it again.
        State.Seen[NoticeKey(choice.ProductId, offer.Notice)] = "exit";
        State.Prepared = null;
        Save();
        Status = "대기 중인 버전 변경을 취소했습니다.";
        log(Status);
    }
    public async Task ApplyPending() {
        // Waits for a catalog refresh so the withdrawal check below uses current data.
        if (Ending || !refreshed || State.Prepared is not Pending pending) return;
        var o = pending.Offer; var c = o.Choice; var l = Listing(c);
        // A build withdrawn from the catalog is no longer applied.
        if (!l.Builds.Any(b => b.BuildNo == o.Build.BuildNo && b.ManifestSha256 == o.Build.ManifestSha256 && (CanTest || b.StableVisible)))
            { State.Prepared = null; Save(); throw new Fault("준비한 빌드가 회수되었습니다.", 422); }
        var i = InstallFor(c.CompanyId, c.ProductId);
        // The manifest is re-read from the snapshot json and its hash is checked before it is
        // trusted.
        byte[] data = await File.ReadAllBytesAsync(i.Snapshot(o.Build.ManifestSha256) + ".json");
        if (Wire.Hash(data) != o.Build.ManifestSha256) throw new Fault("준비한 설치 명세가 손상되었습니다.", 422);
        var target = new Installed(Wire.Read<Manifest>(data), o.Build.ManifestSha256);
        // Apply is skipped when the target is already installed, for example after an interrupted
        // run of this method.
        if (i.Current?.ManifestSha256 != target.ManifestSha256) {
            try {
                notify("progress", new { label = "", done = 0, total = 0 });
                await Task.Run(() => i.Apply(target, pending.Consent, () => {
                    // Throwing 409 from the guard callback during Windows shutdown sends control
                    // to the catch below.
                    if (Ending) throw new Fault("윈도우 종료 중입니다.", 409);
                    return Guard(i, l);
                }, null));
            } catch (Fault e) when (e.Status == 409) {
                // Keep the prepared build for the next safe point, without the
                // pending launch.
                if (pending.Offer.RunAfter) {
                    State.Prepared = pending with { Offer = o with { RunAfter = false } };
                    Save();
                }
                // Notifies only when the status text changes, so repeated ticks do not resend the
                // same waiting message.
                if (Status != e.Message) { Status = e.Message; notify("waiting", new { label = Status }); }
                return;
            }
        }
        // A saved pin follows the applied build only while it still matches
        // the offer's choice.
        if (o.ReplacePin && State.Saved is Choice saved && saved.CompanyId == c.CompanyId
            && saved.ProductId == c.ProductId && saved.Pin == c.Pin)
            State.Saved = saved with { Pin = o.Build.BuildNo };
        // A successful apply clears the prepared build and any pending removal report for the
        // product.
        State.Prepared = null; State.RemovedReports.Remove(c.ProductId);
        // Marking the notice "exit" stops it from being offered again.
        State.Seen[NoticeKey(c.ProductId, o.Notice)] = "exit"; Save();
        log("설치 검증 완료 · " + o.Build.DisplayVersion + " #" + o.Build.BuildNo);
        if (o.RunAfter && !Ending) Start(c, i, l);
        else if (!RequireInstall(c, target, false)) { Status = "업데이트 완료"; notify("applied", new { label = Status }); }
    }
    /// <summary>
    /// Starts the base install while an update waits. It requires the installed hash to be the
    /// offer's base hash, then clears RunAfter so the update does not launch a second copy.
    /// </summary>
    public void RunCurrent() {
        var offer = Proposal ?? State.Prepared?.Offer ?? throw new Fault("대기 중인 업데이트가 없습니다.", 422);
        var ch = offer.Choice; var install = InstallFor(ch.CompanyId, ch.ProductId);
        if (install.Current == null || install.Current.ManifestSha256 != offer.FromHash)
            throw new Fault("승인 당시의 현재 설치본이 없습니다.", 422);
        Start(ch, install, Listing(ch));
        if (Proposal != null) Proposal = offer with { RunAfter = false };
        if (State.Prepared != null) { State.Prepared = State.Prepared with { Offer = offer with { RunAfter = false } }; Save(); }
    }
    /// <summary>
    /// Prerequisite receipts are kept per company and product in one json file under link.Space.
    /// </summary>
    private PrerequisiteInstall Receipts(Choice ch) => new(Paths.Under(link.Space, $"prerequisites/{ch.CompanyId}-{ch.ProductId}.json"));
    /// <summary>
    /// Returns true and notifies "requirements" when the release needs prerequisites; the caller
    /// then skips its launch or its completion notice.
    /// </summary>
    private bool RequireInstall(Choice ch, Installed release, bool runAfter) {
        var needed = Receipts(ch).Needed(release.Manifest);
        if (needed.Length == 0) return false;
        // A missing runtime holds the launch until the operator installs it.
        RequiredInstall = new RequirementOffer(ch, release.ManifestSha256, runAfter, needed);
        Status = "종속성 설치 필요";
        notify("requirements", RequiredInstall);
        return true;
    }
    public void DeferInstall() => RequiredInstall = null;
    /// <summary>
    /// Two modes: with confirmedCode, the operator confirms one listed item, and manifestHash must
    /// match the offer; without it, every needed item is run under the install lock and the guard.
    /// The installed hash must equal the offer's, and the build must still be visible.
    /// </summary>
    public async Task InstallRequirements(CancellationToken ct, string? confirmedCode = null, string? manifestHash = null) {
        var offer = RequiredInstall ?? throw new Fault("대기 중인 종속성 설치가 없습니다.", 422);
        var ch = offer.Choice; var listing = Listing(ch); var install = InstallFor(ch.CompanyId, ch.ProductId);
        var release = install.Current ?? throw new Fault("설치된 프로그램이 없습니다.", 422);
        if (release.ManifestSha256 != offer.ManifestHash
            || confirmedCode is not null && manifestHash != offer.ManifestHash
            || !listing.Builds.Any(b => b.ManifestSha256 == offer.ManifestHash && (b.StableVisible || CanTest)))
            throw new Fault("제품 빌드가 변경되었습니다. 현재 설치본을 다시 선택해 주세요.", 422);
        var receipts = Receipts(ch);
        if (confirmedCode is not null) {
            Requirement confirmed = offer.Items.SingleOrDefault(item => Paths.Names.Equals(item.Code, confirmedCode))
                ?? throw new Fault("설치 목록에서 확인할 항목을 다시 선택해 주세요.", 422);
            receipts.Confirm(confirmed);
            log("작업자가 종속성 설치 완료 확인 · " + confirmed.Code + " " + confirmed.Version);
        } else {
            try {
                using var mutation = install.Lock(); using var work = Guard(install, listing);
                foreach (var item in receipts.Needed(release.Manifest)) {
                    notify("progress", new { label = item.Code + " " + item.Version + " 설치 중", done = 0, total = 0 });
                    await receipts.Run(install, item, ct);
                    log("종속성 설치 완료 · " + item.Code + " " + item.Version);
                }
            } finally { notify("progressEnd", new { }); }
        }
        // Needs are recomputed, so a partial success narrows the offer to what is still missing.
        var missing = receipts.Needed(release.Manifest);
        if (missing.Length != 0) { RequiredInstall = offer with { Items = missing }; return; }
        RequiredInstall = null;
        Status = "종속성 설치 완료";
        if (offer.RunAfter && !Ending) Start(ch, install, listing);
    }
    /// <summary>
    /// Saves the pid, UTC start ticks, executable and root so Load can check that a pid still
    /// belongs to this role after a launcher restart.
    /// </summary>
    private void TrackRole(Choice ch, string key, string root, string exe, Process proc) {
        State.Active[key] = new(ch.ProductId, proc.Id, proc.StartTime.ToUniversalTime().Ticks, exe, root);
        runningFolders.Add(root);
        children[key] = proc; wasBusy[ch.ProductId] = true; Save();
        notify("roleStarted", new { });
    }
    /// <summary>
    /// The checks come before launching: no shutdown or interrupted install, an installed build
    /// still listed and visible, and the chosen role present.
    /// </summary>
    private void Start(Choice ch, Install i, Listing l, bool rollback = false) {
        if (Ending || i.Interrupted) throw new Fault("설치 복구 또는 종료 처리가 진행 중입니다.", 422);
        var current = i.Current ?? throw new Fault("설치된 프로그램이 없습니다.", 422);
        // A withdrawn or inaccessible installed build is not started.
        if (!l.Builds.Any(x => x.BuildNo == current.Manifest.BuildNo
            && x.ManifestSha256 == current.ManifestSha256 && (x.StableVisible || CanTest)))
            throw new Fault("현재 설치본이 회수되었거나 접근 권한이 없습니다.", 422);
        // The install may move to a shorter root here, so the entry path is built from the
        // returned root.
        i = RuntimeFolder(ch, i, l, current);
        var role = current.Manifest.Detail.Roles.SingleOrDefault(r => r.RoleCode == ch.RoleCode)
            ?? throw new Fault("설치본에 해당 역할이 없습니다.", 422);
        string file = Paths.Under(i.Root, Paths.Managed(role.EntryRelativePath));
        string key = ch.ProductId + "/" + role.RoleCode;
        try {
            using var mutation = i.Lock();
            // A tracked live role is only focused, and an untracked running copy of the entry file
            // is focused and adopted, so a second instance is never launched.
            if (children.TryGetValue(key, out Process? live) && !live.HasExited) { WorkSafety.Focus(live); notify("roleStarted", new { }); return; }
            if (WorkSafety.Running(file) is Process outside) { WorkSafety.Focus(outside); TrackRole(ch, key, i.Root, file, outside); return; }
            if (RequireInstall(ch, current, true)) return;
            // A changed executable is treated as corruption.
            if (!i.Matches(i.Root, current.Manifest.ManagedFiles.Single(e => Paths.Names.Equals(e.Path, role.EntryRelativePath)))) throw new IOException("실행 파일 해시 불일치");
            Process p = ChildJob.Start(i.Root, file, role.Arguments ?? []);
            TrackRole(ch, key, i.Root, file, p);
            Status = "기동 미확인 · " + role.DisplayName;
            log(Status);
        } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException) {
            // The failed build is recorded so automatic and startup paths in Decide stop retrying
            // it.
            State.Failed[ch.ProductId] = current.Manifest.BuildNo; Save();
            var old = l.Builds.FirstOrDefault(b => b.BuildNo == State.Good.GetValueOrDefault(ch.ProductId));
            // Roll back to the last confirmed build only when that is verified
            // to be compatible.
            if (rollback || ch.Pin != null || old == null || old.BuildNo == current.Manifest.BuildNo
                || !current.Manifest.Detail.Compatibility.RollbackVerified
                || !Wire.Compatible(old.Compatibility, current.Manifest.Detail.Compatibility))
                throw new Fault("업무 프로그램을 시작하지 못했습니다. 이전 정상본을 확인해 주세요.", 422);
            // The prior build's manifest must still be in its snapshot with a matching hash.
            string oldManifest = i.Snapshot(old.ManifestSha256) + ".json";
            if (!File.Exists(oldManifest) || Wire.FileHash(oldManifest) != old.ManifestSha256)
                throw new Fault("이전 정상본의 검증 자료가 없습니다.", 422);
            var prior = new Installed(Wire.Read<Manifest>(File.ReadAllBytes(oldManifest)), old.ManifestSha256);
            i.Apply(prior, Install.Consent(prior.Manifest, prior.ManifestSha256, current), () =>
                Guard(i, l), null);
            // The recursive call passes rollback as true, so a second launch failure throws
            // instead of looping.
            Start(ch, i, l, true);
        }
    }
    /// <summary>
    /// Refused while an update for this product is proposed or prepared. Removal runs on a worker
    /// thread under the guard, then clears every per-product record so a reinstall starts fresh.
    /// </summary>
    public async Task Uninstall(Choice ch, string hash, CancellationToken ct) {
        var listing = Listing(ch);
        if (Ending || State.Prepared?.Offer.Choice.ProductId == ch.ProductId
            || Proposal?.Choice.ProductId == ch.ProductId)
            throw new Fault("진행 중인 업데이트를 마치거나 취소한 뒤 삭제해 주세요.", 422);
        var install = InstallFor(ch.CompanyId, ch.ProductId);
        await Task.Run(() => install.Uninstall(ch.CompanyId, ch.ProductId, hash, () =>
            Guard(install, listing)), ct);
        State.Good.Remove(ch.ProductId); State.Failed.Remove(ch.ProductId); State.Uncertain.Remove(ch.ProductId);
        State.Observed.Remove(ch.ProductId);
        if (State.Saved?.ProductId == ch.ProductId) { State.Saved = null; State.AutoRun = false; }
        wasBusy.Remove(ch.ProductId); awaitingSafeExit.Remove(ch.ProductId);
        // The removal is reported to the server until it is acknowledged.
        State.RemovedReports[ch.ProductId] = ch;
        Save(); log(listing.Product.DisplayName + " 설치 패키지 삭제 · 현장 데이터 보존");
        await ReportRemoval(ch, ct);
    }
    /// <summary>
    /// Sent only online with a client id. Success drops the pending report; network, Fault or
    /// cancel errors leave it for Tick to resend on the next poll.
    /// </summary>
    private async Task ReportRemoval(Choice ch, CancellationToken ct) {
        if (!Online || clientId == null) return;
        try {
            await link.Json("POST", $"/v1/clients/{clientId}/reports", new {
                companyId = ch.CompanyId, productId = ch.ProductId, roleCode = ch.RoleCode,
                machineName = Environment.MachineName, osUser = Environment.UserName,
                loginStartup = State.Login, autoRunAfterLogin = false,
                healthStatus = "not_installed", activeRunInstanceCodes = Array.Empty<string>(),
                launcherVersion = Wire.LauncherVersion.ToString(), visibility = "visible"
            }, null, null, ct);
            State.RemovedReports.Remove(ch.ProductId);
            Save();
        } catch (Exception ex) when (ex is HttpRequestException or Fault or OperationCanceledException) {
            Status = "삭제 완료 · 서버 상태 보고 대기";
        }
    }
    /// <summary>
    /// Two modes: for an Uncertain product, it clears the flag once a guard over every installed
    /// role can be taken. Otherwise the selected role must be running, and its build becomes the
    /// confirmed good one.
    /// </summary>
    public void Confirm(Choice ch) {
        var i = InstallFor(ch.CompanyId, ch.ProductId); var c = i.Current ?? throw new Fault("설치된 프로그램이 없습니다.", 422);
        if (State.Uncertain.Contains(ch.ProductId)) {
            // Clearing the warning needs every installed role to be free.
            using (WorkSafety.Acquire(i.Root, c.Manifest.Detail.Roles, true, false)) {
                State.Uncertain.Remove(ch.ProductId); Save();
            }
            return;
        }
        var role = c.Manifest.Detail.Roles.Single(r => r.RoleCode == ch.RoleCode);
        var running = WorkSafety.Running(Paths.Under(i.Root, role.EntryRelativePath))
            ?? throw new Fault("선택한 역할이 실행 중일 때 정상 기동을 확인해 주세요.", 422);
        using (running) {
            State.Good[ch.ProductId] = c.Manifest.BuildNo; State.Failed.Remove(ch.ProductId); Save();
            log("작업자가 정상 기동을 확인했습니다.");
        }
    }
    /// <summary>
    /// Order matters: exited roles are reaped before Refresh, the device check comes after Refresh,
    /// and pending builds are applied before each watched product is evaluated.
    /// </summary>
    public async Task Tick(bool poll, bool visible, CancellationToken ct) {
        if (Ending || link.Config == null) return;
        bool worked = HasRunningWork;
        var exited = children.Where(k => k.Value.HasExited).ToArray();
        foreach (var pair in exited) {
            // A nonzero or unreadable exit code marks the product Uncertain; the product id is
            // parsed from the key's prefix.
            try { if (pair.Value.ExitCode != 0) State.Uncertain.Add(int.Parse(pair.Key.Split('/')[0])); }
            catch (InvalidOperationException) { State.Uncertain.Add(int.Parse(pair.Key.Split('/')[0])); }
            State.Active.Remove(pair.Key); children.Remove(pair.Key); pair.Value.Dispose(); Save();
        }
        runningFolders.RemoveWhere(root => !ChildJob.Active(root));
        // "rolesEnded" also fires when only an untracked running folder went idle.
        if (exited.Length != 0 || worked && !HasRunningWork) notify("rolesEnded", new { });
        if (poll) {
            await Refresh(ct);
        }
        // Config is checked again because Refresh may have changed it; an account without a
        // registered device name does nothing more.
        if (link.Config == null || (link.Config.AccountId != null && State.DeviceName == null)) return;
        // Removals not yet acknowledged are reported again.
        if (poll) foreach (var removed in State.RemovedReports.Values.ToArray()) await ReportRemoval(removed, ct);
        if (State.Prepared != null)
            try { await ApplyPending(); } finally { notify("progressEnd", new { }); }
        Choice? saved = State.Saved;
        // Watched products are the observed ones plus the saved default, which replaces an
        // observed entry for the same product.
        Dictionary<int, Choice> watching = State.Observed.Values.ToDictionary(v => v.ProductId);
        if (saved != null) watching[saved.ProductId] = saved;
        foreach (Choice choice in watching.Values) {
            if (!catalogs.TryGetValue(choice.CompanyId, out Catalog? catalog)
                || catalog.Products.All(x => x.Product.ProductId != choice.ProductId)) continue;
            var item = Listing(choice); var engine = InstallFor(choice.CompanyId, choice.ProductId);
            bool active = Busy(engine, item);
            // A change from busy to idle marks the product as awaiting a safe exit.
            if (wasBusy.GetValueOrDefault(choice.ProductId) && !active) awaitingSafeExit.Add(choice.ProductId);
            wasBusy[choice.ProductId] = active;
            // After a role exits, retry on every tick instead of waiting for
            // the next poll.
            if (!active && (poll || awaitingSafeExit.Contains(choice.ProductId)) &&
                await Automatic(choice, false, ct)) { awaitingSafeExit.Remove(choice.ProductId); continue; }
            if (!active && awaitingSafeExit.Contains(choice.ProductId) && !State.Uncertain.Contains(choice.ProductId)) {
                // Offer a deferred update once the product is free after exit.
                try { using (Guard(engine, item)) { } Decide(choice, "exit", false); awaitingSafeExit.Remove(choice.ProductId); continue; }
                catch (Fault e) { Status = e.Message; continue; }
            }
            if (poll && Online) Decide(choice, "poll", false);
        }
        // The report covers only the saved product, and only when its catalog is loaded.
        if (saved == null || !watching.ContainsKey(saved.ProductId) || !catalogs.ContainsKey(saved.CompanyId)) return;
        var install = InstallFor(saved.CompanyId, saved.ProductId);
        bool busy = wasBusy.GetValueOrDefault(saved.ProductId);
        if (poll && Online && clientId != null) {
            // Report the saved product's state to the server.
            long? current = install.Current?.Manifest.BuildNo;
            await link.Json("POST", $"/v1/clients/{clientId}/reports", new {
                companyId = saved.CompanyId, productId = saved.ProductId, roleCode = saved.RoleCode,
                machineName = Environment.MachineName, osUser = Environment.UserName,
                loginStartup = State.Login, autoRunAfterLogin = State.AutoRun,
                currentBuildNo = current, triedBuildNo = State.Good.TryGetValue(saved.ProductId, out long tried) ? tried : (long?)null,
                testModePin = saved.Pin, healthStatus = busy ? "running"
                    : State.Prepared != null ? "waiting_for_exit" : current == null ? "not_installed" : "ready",
                activeRunInstanceCodes = children.Keys.Where(k => k.StartsWith(saved.ProductId + "/")).Select(k => k.Split('/')[1]).ToArray(),
                launcherVersion = Wire.LauncherVersion.ToString(),
                visibility = visible ? "visible" : "tray"
            }, null, null, ct);
        }
    }
}
