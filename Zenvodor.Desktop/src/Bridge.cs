/*
 * Routes named commands from the hosted page to the engine objects and returns either a fresh
 * state snapshot or a result for that command. The constructor picks a Publisher or Launcher home
 * folder and builds one Link. The Launcher, the publishing service, and either the field-file
 * client or the receiver all share that Link, and saved state is loaded before the first command.
 * Invoke first handles commands common to both modes. It reaches the publisher-only commands only
 * in publisher mode, and any unmatched name raises a 422 Fault. Paths picked in dialogs are held
 * in fields between the choose and the stage or upload commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Zenvodor.Desktop;

/// <summary>Presentation adapter. Policy belongs to the engine services.</summary>
public sealed class Bridge
{
    /// <summary>
    /// Set once in the constructor. It decides the home subfolder, which endpoint Connect probes,
    /// whether image requests are checked against cached catalogs, and whether publisher-only
    /// commands can be reached.
    /// </summary>
    private readonly bool publisher;
    private readonly Link link;
    public FieldFileClient? FieldPickup { get; }
    public Launcher Launcher { get; }
    /// <summary>
    /// Created only in publisher mode, while FieldPickup is created only in launcher mode, so
    /// exactly one of the two is non-null; fieldList and fieldSave rely on this when they
    /// dereference it.
    /// </summary>
    private readonly FieldFileReceiver? receiver;
    private readonly Publisher publishing;
    private readonly Shell window;
    public string Home { get; }
    /// <summary>
    /// Folder or ZIP path picked by chooseSource; stage reads it unless installers_only is set, and
    /// staging does not clear it.
    /// </summary>
    private string? source;
    /// <summary>
    /// Image path picked by chooseLogo; a successful uploadLogo sends it and then resets it to
    /// null.
    /// </summary>
    private string? logo;
    private readonly Action<string, object> notify;
    /// <summary>
    /// Maps random ids handed to the page onto installer paths picked in the dialog, so stage
    /// receives only ids from the page, never raw paths. Entries are kept in memory only and are
    /// never removed.
    /// </summary>
    private readonly Dictionary<Guid, string> installerChoices = [];

    /// <summary>
    /// Resolves a mapped drive letter such as "Z:" to its remote UNC name; NetworkPath is the only
    /// caller.
    /// </summary>
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string drive, StringBuilder remote, ref int size);

    public Bridge(bool pub, Action<string, object> send, Shell shell)
    {
        publisher = pub;
        notify = send;
        window = shell;
        // The environment variable overrides the base folder, otherwise Shell.Local\ZENVODOR is
        // used, and a Publisher or Launcher subfolder keeps the two modes' config and history
        // apart. Example: pub false with no variable set gives <Local>\ZENVODOR\Launcher.
        Home = Path.Combine(Environment.GetEnvironmentVariable("ZENVODOR_DESKTOP_HOME")
            ?? Path.Combine(Shell.Local, "ZENVODOR"), pub ? "Publisher" : "Launcher");
        // Built before the services because every one of them is constructed around this same
        // Link.
        link = new(Home);
        Launcher = new(link, send, Log);
        if (!pub) FieldPickup = new(link, Launcher);
        else receiver = new(link, send);
        publishing = new(link, send);
        // Loading launcher state and restoring any prepared publish draft here lets the very first
        // boot command report them.
        Launcher.Load();
        publishing.Restore();
    }

    static string S(JsonElement a, string k) => a.GetProperty(k).GetString() ?? "";
    static int I(JsonElement a, string k) => a.GetProperty(k).GetInt32();
    /// <summary>
    /// A literal JSON null deserializes to null and becomes a 422 Fault instead of a null reference
    /// later.
    /// </summary>
    static Choice ChoiceOf(JsonElement a) => JsonSerializer.Deserialize<Choice>(a, Wire.Json)
        ?? throw new Fault("실행 선택을 확인해 주세요.", 422);

    /// <summary>
    /// Fault messages pass through unchanged, and cancellation and timeouts share one text. HTTP
    /// failures append the status code when one exists, otherwise a hint about address and
    /// certificate. Cryptographic failures point at signature or account credentials, and anything
    /// else shows its own message.
    /// </summary>
    public static string Message(Exception e) => e switch
    {
        Fault f => f.Message,
        OperationCanceledException => "작업을 취소했거나 연결 시간이 초과되었습니다.",
        HttpRequestException h => "배포 서버에 연결할 수 없습니다. " + (h.StatusCode?.ToString() ?? "서버 주소와 인증서를 확인해 주세요."),
        System.Security.Cryptography.CryptographicException => "배포 서명 또는 사용자 계정의 자격을 확인해 주세요.",
        _ => e.Message
    };
    public void Log(string message)
    {
        // Read-modify-write of history.json, with the newest row first; State re-reads the same
        // file.
        var file = Path.Combine(Home, "history.json");
        var items = Wire.Load<string[]>(file) ?? [];
        var row = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message;
        // Compares only the message part after the two-space separator, so repeating the same
        // action leaves one row regardless of its timestamp.
        if (items.FirstOrDefault()?.EndsWith("  " + message) == true) return;
        // Prepend then Take(160) keeps the 160 newest rows and drops the oldest.
        Wire.WriteAtomic(file, Wire.Bytes(items.Prepend(row).Take(160).ToArray()));
    }

    /// <summary>
    /// Snapshot that most commands return to the page. connected is true whenever the link holds a
    /// config, and history is re-read from disk on every call.
    /// </summary>
    object State() => new
    {
        publisher, update = window.Updater?.Status, extraFolder = FieldPickup?.ExtraFolder, connected = link.Config is not null,
        address = link.Config?.Address, username = link.Config?.Username, machine = Environment.MachineName,
        online = Launcher.Online, status = Launcher.Status, catalogs = Launcher.Catalogs(), state = Launcher.State,
        proposal = Launcher.Proposal, requiredInstall = Launcher.RequiredInstall, waitingForCatalog = Launcher.WaitingForCatalog,
        prepared = publishing.Prepared, canTest = Launcher.CanTest,
        history = Wire.Load<string[]>(Path.Combine(Home, "history.json")) ?? []
    };

    /// <summary>
    /// Allowed only when the link points at the fixed local management address that Local enrolls.
    /// The setup-status probe runs before any dialog, so an unreachable server fails first. The
    /// chosen EXE's ProductName version resource is checked before the DeploymentApi tool is run
    /// with --publish-launcher and the file path.
    /// </summary>
    async Task<object?> PublishLauncher(CancellationToken ct)
    {
        if (link.Config?.Address != "https://127.0.0.1:58443")
            throw new Fault("배포 관리에서 이 PC의 관리 서버에 연결해 주세요.");
        await link.Json("GET", "/v1/admin/setup/status", ct: ct);
        // Cancelling the dialog returns null to the page without logging anything.
        var file = FileChoice("게시할 현장 런처 설치 EXE 선택", "현장 런처 설치 파일|ZENVODORLauncherSetup*.exe");
        if (file is null) return null;
        var version = FileVersionInfo.GetVersionInfo(file);
        if (version.ProductName != "ZENVODOR Field Launcher Setup")
            throw new Fault("현장 런처 전용 설치 EXE를 선택해 주세요.");
        // The tool is expected in a DeploymentApi folder that sits beside the application's base
        // directory; Local uses the same path.
        var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "DeploymentApi", "DeploymentApi.exe"));
        var options = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
            RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // ArgumentList passes the file path as one argument with quoting applied, so paths
        // containing spaces survive.
        options.ArgumentList.Add("--publish-launcher");
        options.ArgumentList.Add(file);
        ct.ThrowIfCancellationRequested();
        using var worker = Process.Start(options) ?? throw new Fault("런처 게시 도구를 시작할 수 없습니다.");
        // Reading stderr starts before the stdout loop so both pipes drain at the same time, and
        // the child cannot stall on a full stderr buffer while stdout is being read.
        var error = worker.StandardError.ReadToEndAsync();
        try
        {
            // Each stdout line not starting with '{' is forwarded as a progress message with
            // current and total zero; lines starting with '{' are not shown.
            for (string? line; (line = await worker.StandardOutput.ReadLineAsync()) is not null;)
                if (!line.StartsWith('{')) notify("progress", new { message = line, current = 0, total = 0 });
            await worker.WaitForExitAsync();
            // A nonzero exit code turns the trimmed stderr text into the Fault the page shows.
            if (worker.ExitCode != 0) throw new Fault((await error).Trim());
        }
        finally { notify("progressEnd", new { }); }
        // Logged only after the tool exited with code zero.
        Log("현장 런처 게시 · " + version.FileVersion);
        return new { version = version.FileVersion };
    }

    /// <summary>
    /// Tries the enrollment without persisting it and probes the admin or field company list,
    /// depending on mode. Any failure restores the previous config, or clears it when there was
    /// none, and rethrows. Only after success is the config persisted and launcher and publishing
    /// state reloaded, and launcher mode also refreshes its catalogs.
    /// </summary>
    async Task Connect(Enrollment e, CancellationToken ct)
    {
        var old = link.Config;
        try { link.Set(e, false); await link.Json("GET", publisher ?
            "/v1/admin/companies" : "/v1/companies", ct: ct); }
        catch { if (old is not null) link.Set(old); else link.Clear(); throw; }
        link.Set(e, true); Launcher.Load(); publishing.Restore();
        if (!publisher) await Launcher.Refresh(ct);
        Log("배포 서버 연결 등록");
    }

    /// <summary>
    /// Enrolls against the local DeploymentApi using its public.json and the bootstrap credential
    /// protected for the current user. When the API cannot be reached or its files are absent, it
    /// starts the API and retries every 250 ms, up to 30 times (about 7.5 s plus request time),
    /// before raising a Fault.
    /// </summary>
    async Task Local(CancellationToken ct)
    {
        var home = Shell.ServerHome;
        var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "DeploymentApi", "DeploymentApi.exe"));
        var cred = Path.Combine(home, "bootstrap.credential");
        // --init runs only when the credential is missing and the tool exists, and Local waits for
        // it to exit before checking again.
        if (!File.Exists(cred) && File.Exists(exe))
        {
            using var init = Process.Start(new ProcessStartInfo(exe, "--init")
            { UseShellExecute = false, CreateNoWindow = true })!;
            await init.WaitForExitAsync(ct);
        }
        if (!File.Exists(cred))
            throw new Fault("이 계정에서 API의 --init 초기 등록을 먼저 실행해 주세요.");
        // Captured once outside Apply so that every retry restores the config in place before
        // Local started.
        var old = link.Config;
        async Task Apply()
        {
            var json = Wire.Read<JsonElement>(File.ReadAllBytes(Path.Combine(home, "public.json")));
            // DPAPI with CurrentUser scope decrypts only under the Windows account that protected
            // it. A CryptographicException here is outside the retry filter, so it surfaces at
            // once and Message maps it.
            var plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(cred), null, DataProtectionScope.CurrentUser));
            // The enrollment pairs the local address with the deployment id, public key pin,
            // decrypted credential and TLS pin from public.json.
            var e = new Enrollment("https://127.0.0.1:58443", json.GetProperty("deployment_id").GetGuid(),
                S(json, "public_key_pin"), plain, S(json, "tls_pin"));
            // Probes the setup status before persisting, the same order Connect uses; a failed probe
            // puts the previous config, or none, back.
            try { link.Set(e, false); await link.Json("GET", "/v1/admin/setup/status", ct: ct); }
            catch { if (old is not null) link.Set(old); else link.Clear(); throw; }
            // Persisted only after the probe succeeded. In this path the launcher is not reloaded,
            // unlike in Connect.
            link.Set(e, true); publishing.Restore();
        }
        // Only HttpRequestException or FileNotFoundException lead to starting the API and
        // retrying; all other errors propagate directly.
        try { await Apply(); }
        catch (Exception ex) when (ex is HttpRequestException or FileNotFoundException)
        {
            if (!File.Exists(exe)) throw new Fault("배포 API를 시작한 다음 로컬 관리 연결을 선택해 주세요.");
            // The Process object is disposed at once; the started API keeps running on its own.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe)! })?.Dispose();
            for (var n = 0; n < 30; n++)
            {
                // Delay observes ct, so cancelling ends the retry loop with
                // OperationCanceledException.
                await Task.Delay(250, ct);
                try { await Apply(); return; }
                catch (Exception e2) when (e2 is HttpRequestException or FileNotFoundException) { }
            }
            throw new Fault("로컬 API 시작을 확인할 수 없습니다.");
        }
    }

    /// <summary>
    /// UNC paths are returned unchanged; for a mapped drive the "X:" prefix is replaced by the
    /// remote name. Example: Z:\Builds with Z: mapped to \\host\share gives \\host\share\Builds.
    /// </summary>
    static string NetworkPath(string path)
    {
        if (path.StartsWith(@"\\")) return path;
        // Passed by ref because the API reports the needed buffer size through it.
        var capacity = 2048;
        var remote = new StringBuilder(capacity);
        // Length 3 or more requires at least "X:\". A zero return means the drive is a network
        // mapping, and local or unmapped drives fall through to the Fault.
        if (path.Length >= 3 && WNetGetConnection(path[..2], remote, ref capacity) == 0)
            return remote + path[2..];
        throw new Fault("서버 계정에서 접근 가능한 네트워크 공유 폴더를 선택해 주세요.");
    }

    static string? Folder(string title)
    {
        // Returns null when the user cancels, and callers pass that on as a null result.
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    static string? FileChoice(string title, string filter)
    {
        // Same cancel rule as Folder; filter strings use the "label|patterns" form.
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    async Task<object?> CompanyImage(JsonElement a, CancellationToken ct)
    {
        // Both the asset id and the hash are needed to locate and verify the cached file, so a
        // company missing either one gets no image.
        var company = JsonSerializer.Deserialize<Company>(a, Wire.Json)!;
        if (company.LogoAssetId is null || company.LogoSha256 is null) return null;
        // In launcher mode the company must equal, by ==, one of the cached catalogs' companies,
        // so the page cannot request images for companies outside them.
        if (!publisher && !Launcher.Catalogs().Any(c => c.Company == company)) return null;
        return await ImageData(company.CompanyId, new(company.LogoAssetId.Value, company.LogoSha256), ct);
    }

    async Task<object?> ProductImage(JsonElement a, CancellationToken ct)
    {
        var product = JsonSerializer.Deserialize<Product>(a, Wire.Json)!;
        if (product.Icon is null) return null;
        // In launcher mode the product must appear in its company's catalog with the same icon
        // value, for the same reason as in CompanyImage.
        if (!publisher && !Launcher.Catalogs().Any(c => c.Company.CompanyId == product.CompanyId &&
            c.Products.Any(l => l.Product.ProductId == product.ProductId && l.Product.Icon == product.Icon))) return null;
        return await ImageData(product.CompanyId, product.Icon, ct);
    }

    /// <summary>
    /// A cached file is reused when its hash matches, otherwise the image is downloaded. Downloads
    /// over 1 MiB (1 &lt;&lt; 20 = 1,048,576 bytes) or with a mismatched hash return null and are
    /// not cached. IO, HTTP, cancellation and Fault errors also return null, so a missing image
    /// never fails the page.
    /// </summary>
    async Task<object?> ImageData(int company, IconAsset asset, CancellationToken ct)
    {
        // Cache path is <link.Space>\logos\<company id>\<asset id without dashes>.png; product
        // icons share this folder.
        var cache = Path.Combine(link.Space, "logos", company.ToString(), asset.AssetId.ToString("N") + ".png");
        try
        {
            if (!File.Exists(cache) || Wire.FileHash(cache) != asset.Sha256)
            {
                using var response = await link.Send("GET", $"/v1/companies/{company}/logos/{asset.AssetId}.png", ct: ct);
                var bytes = await response.Content.ReadAsByteArrayAsync(ct);
                if (bytes.Length > 1 << 20 || Wire.Hash(bytes) != asset.Sha256) return null;
                Wire.WriteAtomic(cache, bytes);
            }
            // Returned as a PNG data URL, so the page needs no file access.
            return "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(cache));
        }
        catch (Exception e) when (e is IOException or HttpRequestException or OperationCanceledException or Fault) { return null; }
    }

    /// <summary>
    /// The page's commands; file paths come only from the dialogs here, never from the page.
    /// </summary>
    public async Task<object?> Invoke(string cmd, JsonElement a, CancellationToken ct)
    {
        switch (cmd)
        {
            case "boot": return State();
            // The page supplies the whole enrollment, which goes through the same
            // probe-then-persist path as login.
            case "connect": await Connect(JsonSerializer.Deserialize<Enrollment>(a, Wire.Json)!, ct); return State();
            // Link.Login exchanges the username and password for an enrollment, which Connect then
            // probes and persists.
            case "login": await Connect(await link.Login(Link.DefaultField, S(a, "username"), S(a, "password"), ct), ct); return State();
            // Services are reloaded after forgetting so the returned state shows no connection.
            case "forget": link.Forget(); Launcher.Load(); publishing.Restore(); Log("배포 서버 연결 해제"); return State();
            case "refresh": await Launcher.Refresh(ct); return State();
            case "details": return Launcher.Details(I(a, "company_id"), I(a, "product_id"));
            case "registerDevice": await Launcher.RegisterDevice(S(a, "name"), a.GetProperty("automatic").GetBoolean(), ct); return State();
            case "defaults":
                Launcher.Defaults(ChoiceOf(a), a.GetProperty("login").GetBoolean(), a.GetProperty("auto").GetBoolean(),
                    a.TryGetProperty("auto_update", out var autoUpdate) ? autoUpdate.GetBoolean() : null);
                return State();
            case "chooseFolder":
                // Cancelling leaves the folder unchanged and returns null.
                if (Folder("제품 설치 폴더 선택") is not { } root) return null;
                Launcher.SetFolder(ChoiceOf(a), root); return State();
            case "run":
                // The build and base hash the page displayed are passed along with the choice.
                // progressEnd is sent whether the run succeeds or throws, so the page always
                // closes its progress view.
                try { await Launcher.RunSelected(ChoiceOf(a), a.GetProperty("shown_build").GetInt64(), a.GetProperty("shown_base_hash").GetString(), ct); }
                finally { notify("progressEnd", new { }); }
                return State();
            case "approve":
                try { await Launcher.Approve(ct); } finally { notify("progressEnd", new { }); }
                return State();
            case "defer": Launcher.Defer(); return State();
            case "estimate": return await Launcher.Estimate(ct);
            case "cancelPrepared": Launcher.CancelPrepared(ChoiceOf(a), a.GetProperty("build").GetInt64()); return State();
            case "uninstall": await Launcher.Uninstall(ChoiceOf(a), S(a, "hash"), ct); return State();
            case "confirm": Launcher.Confirm(ChoiceOf(a)); return State();
            case "installRequirements":
                // Both confirmation values are optional and become null when absent.
                await Launcher.InstallRequirements(ct, a.TryGetProperty("confirmed_code", out var code) ? code.GetString() : null,
                    a.TryGetProperty("manifest_hash", out var hash) ? hash.GetString() : null);
                return State();
            case "deferInstall": Launcher.DeferInstall(); return State();
            case "fieldFolder":
                // Launcher mode only; in publisher mode FieldPickup is null and the page gets a
                // 422.
                var pickup = FieldPickup ?? throw new Fault("현장 런처에서만 사용할 수 있습니다.", 422);
                // clear set to true removes the folder through AddFolder(null). Otherwise a dialog
                // picks one, and cancelling returns null.
                if (a.TryGetProperty("clear", out var clear) && clear.GetBoolean()) pickup.AddFolder(null);
                else if (Folder("현장 PC의 업무 자료 폴더 선택") is { } shared) pickup.AddFolder(shared);
                else return null;
                return State();
            case "companyImage": return await CompanyImage(a, ct);
            case "productImage": return await ProductImage(a, ct);
        }
        // Launcher mode stops here, so none of the commands below are reachable without the
        // publisher flag.
        if (!publisher) throw new Fault("알 수 없는 명령입니다. " + cmd, 422);
        switch (cmd)
        {
            case "local": await Local(ct); Log("로컬 관리 서버 연결"); return State();
            case "api":
                // Generic passthrough to link.Json. A JSON null body counts as no body, key is
                // optional, and match is used only when it is a number.
                return await link.Json(S(a, "method"), S(a, "path"), a.TryGetProperty("body", out var body) && body.ValueKind != JsonValueKind.Null ? body : null,
                    a.TryGetProperty("key", out var key) ? key.GetString() : null, a.TryGetProperty("match", out var match) && match.ValueKind == JsonValueKind.Number ? match.GetInt64() : null, ct);
            // The picked folder is converted to a UNC path so the server can reach it; a folder on
            // a local drive raises a Fault.
            case "shareFolder": return Folder("설치 파일을 둘 공유 폴더 선택") is { } share ? NetworkPath(share) : null;
            case "chooseSource":
                // The zip flag chooses between the ZIP file dialog and the folder dialog.
                var chosen = a.GetProperty("zip").GetBoolean() ? FileChoice("실행 폴더 ZIP 선택", "ZIP 파일|*.zip") : Folder("실행 폴더 선택");
                if (chosen is null) return null;
                source = chosen; return new { name = Path.GetFileName(chosen) };
            case "chooseInstaller":
                if (FileChoice("종속성 설치 파일 선택", "설치 파일|*.exe;*.msi") is not { } installer) return null;
                // Each pick gets a new Guid, so choosing the same file twice yields two separate
                // ids.
                var id = Guid.NewGuid(); installerChoices[id] = installer;
                return new { id, name = Path.GetFileName(installer) };
            case "stage":
                // Every installer entry is resolved by id. An unknown id, such as one issued
                // before a restart, raises a 422 asking the user to pick again.
                var installers = a.GetProperty("installers").EnumerateArray().Select(x => new InstallerInput(S(x, "code"), S(x, "version"),
                    installerChoices.GetValueOrDefault(x.GetProperty("id").GetGuid()) ?? throw new Fault("종속성 설치 파일을 다시 선택해 주세요.", 422))).ToArray();
                // installers_only stages with an empty source; otherwise a prior chooseSource is
                // required.
                var from = a.GetProperty("installers_only").GetBoolean() ? "" : source ?? throw new Fault("실행 폴더 또는 ZIP을 선택해 주세요.", 422);
                try
                {
                    return await publishing.Stage(from, I(a, "company_id"), I(a, "product_id"), JsonSerializer.Deserialize<Draft>(a.GetProperty("draft"), Wire.Json)!,
                        ct, a.GetProperty("overlay").GetBoolean(), installers);
                }
                finally { notify("progressEnd", new { }); }
            case "upload":
                // Captured before uploading so that Finish and the log use the company and product
                // of the staged build.
                var prepared = publishing.Prepared ?? throw new Fault("먼저 실행 폴더를 검증해 주세요.", 422);
                long build;
                try { build = await publishing.Upload(ct); } finally { notify("progressEnd", new { }); }
                // Reached only when Upload returned a build number; progressEnd has already been
                // sent by the finally above.
                publishing.Finish(prepared.Company, prepared.Product, build);
                Log($"빌드 업로드 · {prepared.Company}/{prepared.Product} #{build}");
                return new { build };
            case "publishLauncher": return await PublishLauncher(ct);
            case "chooseLogo":
                if (FileChoice("업체 로고 선택", "이미지|*.png;*.jpg;*.jpeg;*.webp") is not { } image) return null;
                logo = image;
                // Returns a preview data URL, and Mime chooses its type from the file extension.
                return $"data:{Mime(image)};base64,{Convert.ToBase64String(File.ReadAllBytes(image))}";
            case "uploadLogo":
                var picture = logo ?? throw new Fault("업체 로고를 먼저 선택해 주세요.", 422);
                await Upload($"/v1/admin/companies/{I(a, "company_id")}/logo", File.ReadAllBytes(picture), Mime(picture), ct);
                // Cleared after a successful upload, so another uploadLogo needs a new choice.
                logo = null; return new { };
            case "productIcon":
                if (FileChoice("제품 아이콘 선택", "아이콘|*.ico;*.png") is not { } icon) return null;
                // The picked .ico or .png is decoded, BestFrame selects one frame, and that frame
                // is re-encoded as a single-frame PNG. OnLoad caching lets the input stream close
                // before encoding.
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                using (var input = File.OpenRead(icon))
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(ProductIconFile.BestFrame(
                        System.Windows.Media.Imaging.BitmapFrame.Create(input, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad))));
                using (var png = new MemoryStream())
                {
                    encoder.Save(png);
                    await Upload($"/v1/admin/companies/{I(a, "company_id")}/products/{I(a, "product_id")}/icon", png.ToArray(), "image/png", ct);
                }
                return new { };
            // receiver is non-null here because only publisher mode reaches these cases.
            case "fieldList": return await receiver!.List(I(a, "company_id"), a.GetProperty("device_id").GetGuid(), S(a, "key"), ct);
            case "fieldSave":
                if (Folder("받은 자료를 저장할 폴더 선택") is not { } directory) return null;
                // Saves the selected keys into the picked folder and returns what Save reports.
                return new { saved = await receiver!.Save(I(a, "company_id"), a.GetProperty("device_id").GetGuid(),
                    a.GetProperty("keys").EnumerateArray().Select(k => k.GetString() ?? "").ToArray(), directory, ct) };
        }
        // Reached for names unknown in either mode.
        throw new Fault("알 수 없는 명령입니다. " + cmd, 422);
    }

    /// <summary>
    /// PUTs the bytes with the given content type and disposes the response at once; nothing from
    /// the reply is read.
    /// </summary>
    async Task Upload(string path, byte[] data, string type, CancellationToken ct)
    {
        using var content = new ByteArrayContent(data) { Headers = { ContentType = new(type) } };
        using var response = await link.Send("PUT", path, content, ct: ct);
    }

    /// <summary>
    /// .png and .webp map to their own types; every other extension, including .jpg and .jpeg, is
    /// sent as image/jpeg.
    /// </summary>
    static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
}
