/*
 * Hosts a WebView2 page in a single-instance WPF window that serves either as the field launcher
 * or, in publisher mode, as the deployment manager. Start builds a per-user, per-session mutex and
 * pipe name; a later start forwards its intent over the pipe to the first window, which receives
 * it in Listen. Page messages, forwarded intents and the launcher's timer ticks all pass through
 * one semaphore, so only one of them works on the launcher at a time. Startup intents wait until
 * the page sends its first "boot" command and, for the launcher, may pause while a launcher update
 * is offered. Quit cancels everything, waits for that semaphore, then disposes the view and shuts
 * the application down.
 */
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Drawing;
using WF = System.Windows.Forms;

namespace Zenvodor.Desktop;

public sealed class Shell : System.Windows.Window
{
    private readonly bool publisher;
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 view = new();
    private readonly Bridge bridge;
    private readonly WF.NotifyIcon? tray;
    /// <summary>
    /// Held by page commands, Intent and Tick, so Quit can wait on it before tearing down the view.
    /// </summary>
    private readonly SemaphoreSlim serial = new(1, 1);
    /// <summary>
    /// Cancels only the current operation (the page's "cancel" command), and is replaced with a
    /// fresh source before later work; lifetime is cancelled only on Quit.
    /// </summary>
    private CancellationTokenSource work = new();
    private readonly CancellationTokenSource lifetime = new();
    private bool ready, closing, quitting, allowClose;
    /// <summary>
    /// Holds the startup intent until the page is ready; a newer forwarded intent overwrites an
    /// older one.
    /// </summary>
    private string? pendingIntent;
    /// <summary>
    /// A "desktop" or "login" start held back while a launcher update is checked or offered; null
    /// once resumed.
    /// </summary>
    private string? deferredStartup;
    /// <summary>
    /// MinValue makes the next tick poll at once; the power and network handlers reset it to that.
    /// </summary>
    private DateTime nextPoll = DateTime.MinValue;
    private readonly System.Windows.Threading.DispatcherTimer timer = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };
    private readonly string pipe;

    public LauncherUpdater? Updater { get; }

    public static string Local =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public static string ServerHome =>
        Environment.GetEnvironmentVariable("ZENVODOR_DEPLOY_HOME") ??
        Path.Combine(Local, "ZENVODOR", "DeploymentApi");
    /// <summary>
    /// The user's SID and session id, hashed and cut to 24 characters, so each user in each session
    /// gets their own instance name.
    /// </summary>
    private static string UserKey =>
        Wire.Hash(System.Text.Encoding.UTF8.GetBytes(
            System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value + "/" +
            System.Diagnostics.Process.GetCurrentProcess().SessionId))[..24];

    public static void Start(bool publisher, string[] args)
    {
        // The same name serves as the mutex name and the pipe name, so a second process knows
        // where to send its intent.
        var name = "ZENVODOR.R4." + UserKey + (publisher ? ".Publisher" : ".Launcher");
        var home = Environment.GetEnvironmentVariable("ZENVODOR_DESKTOP_HOME");
        // A non-empty ZENVODOR_DESKTOP_HOME adds a hash of its full, upper-cased path to the name.
        // Each distinct home then runs as a separate instance, and case differences in the path do
        // not split them.
        if (home is not null && home.Length > 0)
            name += "." + Wire.Hash(System.Text.Encoding.UTF8.GetBytes(
                    Path.GetFullPath(home).ToUpperInvariant()))[..16];
        // The mutex stays owned until Start returns, which happens only after app.Run ends.
        using var mutex = new Mutex(true, @"Local\" + name, out var first);
        // Checks run in order: publisher "--setup", launcher "--minimized", "--login", then
        // "--manage", "--tray" or any publisher start, else "desktop". A launcher given both
        // "--minimized" and "--login" gets "minimized"; a publisher given "--login" gets "login".
        var intent = (publisher && args.Contains("--setup")) ? "setup" :
                     (!publisher && args.Contains("--minimized")) ? "minimized" :
                     args.Contains("--login") ? "login" :
                     ((args.Contains("--manage") || args.Contains("--tray")) || publisher) ? "manage" :
                     "desktop";
        if (!first)
        {
            try
            {
                using var client = new System.IO.Pipes.NamedPipeClientStream(
                    ".", name, System.IO.Pipes.PipeDirection.Out,
                    System.IO.Pipes.PipeOptions.CurrentUserOnly);
                // Waits up to 6000 ms for the first instance's listener; a timeout shows a retry
                // message and this process exits.
                client.Connect(6000);
                using var writer = new StreamWriter(client);
                writer.WriteLine(intent);
            }
            catch (TimeoutException)
            {
                System.Windows.MessageBox.Show("기존 창을 여는 중입니다. 잠시 후 다시 시도해 주세요.");
            }
            return;
        }
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        var win = new Shell(publisher, name, intent);
        // At session end allowClose lets the Closing handler pass, and ShutdownSoon stops work
        // without waiting.
        app.SessionEnding += (_, _) =>
        {
            win.allowClose = true;
            win.ShutdownSoon();
        };
        app.Run(win);
    }

    private Shell(bool pub, string name, string intent)
    {
        publisher = pub;
        pipe = name;
        pendingIntent = intent;
        Title = pub ? "ZENVODOR 배포 관리" : "ZENVODOR 런처";
        Width = pub ? 1200 : 1100; Height = 780; MinWidth = 740; MinHeight = 520;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        var iconPath = Path.Combine(AppContext.BaseDirectory, "www", "assets", "ZENVODOR.ico");
        Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(iconPath));
        Content = view;
        if (intent == "minimized")
        {
            ShowActivated = false;
            WindowState = System.Windows.WindowState.Minimized;
        }

        bridge = new Bridge(pub, Emit, this);
        if (!pub)
        {
            tray = new(); tray.Text = "ZENVODOR 현장 런처"; tray.Icon = new Icon(iconPath);
            tray.DoubleClick += (_, _) => RestoreWindow();
            tray.ContextMenuStrip = new();
            tray.ContextMenuStrip.Items.Add("런처 열기", null,
                (_, _) => RestoreWindow());
            Updater = new(bridge.Home, Emit);
            Updater.Restore();
            timer.Tick += async (_, _) => await Tick();
            Microsoft.Win32.SystemEvents.PowerModeChanged += PowerChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += NetworkChanged;
        }

        // A normal close is cancelled and turned into one queued Quit; the flags stop repeated
        // clicks from queuing more, and Quit later sets allowClose so the final close goes
        // through.
        Closing += (_, e) =>
        {
            if (allowClose) return;
            e.Cancel = true;
            if (closing || quitting) return;
            closing = true;
            _ = Dispatcher.BeginInvoke(new Action(Quit));
        };
        // Any failure while booting shows a message and quits, unless quitting already began, in
        // which case the error is dropped.
        Loaded += async (_, _) =>
        {
            try { await Boot(); }
            catch (Exception e) when (!quitting)
            { System.Windows.MessageBox.Show("화면을 열 수 없습니다. " + e.Message, Title); Quit(); }
            catch (Exception) when (quitting) { }
        };
        Listen();
    }

    private async Task Boot()
    {
        // Starts the launcher update check before the WebView is created, so its result can be
        // ready by the time StartWithUpdate waits on it.
        Updater?.Check(false, lifetime.Token);
        var environment = await CoreWebView2Environment.CreateAsync(
            userDataFolder: Path.Combine(bridge.Home, "WebView2"));
        // Quit may have run during the await, so the view is not set up after shutdown began.
        if (quitting) return;
        await view.EnsureCoreWebView2Async(environment);
        if (quitting) return;
        var web = view.CoreWebView2;
        web.Settings.AreHostObjectsAllowed = false;
        web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.AreDevToolsEnabled = false;
        web.Settings.IsPasswordAutosaveEnabled = false;
        web.Settings.IsGeneralAutofillEnabled = false;
        web.Settings.IsStatusBarEnabled = false;
        // Files under the app's www folder are served as the https host zenvodor-app.invalid, and
        // navigation is held to its index page.
        web.SetVirtualHostNameToFolderMapping(
            "zenvodor-app.invalid", Path.Combine(AppContext.BaseDirectory, "www"),
            CoreWebView2HostResourceAccessKind.DenyCors);
        web.NavigationStarting += (_, e) =>
        {
            if (e.Uri != "https://zenvodor-app.invalid/index.html") e.Cancel = true;
        };
        web.NewWindowRequested += (_, e) => e.Handled = true;
        web.PermissionRequested += (_, e) =>
            e.State = CoreWebView2PermissionState.Deny;
        web.WebMessageReceived += async (_, e) =>
        {
            // Messages from any other source, or arriving during shutdown, get no reply at all.
            if (e.Source != "https://zenvodor-app.invalid/index.html" || quitting) return;
            var req = Wire.Read<JsonElement>(
                System.Text.Encoding.UTF8.GetBytes(e.WebMessageAsJson));
            var id = req.GetProperty("id").GetString()!;
            var cmd = req.GetProperty("cmd").GetString() ?? "";
            // "cancel" and "runCurrent" skip the semaphore, so a cancel can reach work that is
            // holding it.
            if (cmd == "cancel") { work.Cancel(); Answer(id, new { ok = true }); return; }
            if (cmd == "runCurrent" && !publisher)
            {
                try { bridge.Launcher.RunCurrent(); Answer(id, new { }); }
                catch (Exception ex) { Reply(new { id, error = Bridge.Message(ex) }); }
                return;
            }
            await serial.WaitAsync();
            try
            {
                if (quitting) return;
                // After a cancel the old source stays cancelled, so the next command swaps in a
                // new one before it runs.
                if (work.IsCancellationRequested && !quitting)
                { work.Dispose(); work = new(); }
                if (cmd == "checkLauncher" && Updater is not null)
                {
                    Updater.Check(true, lifetime.Token);
                    Answer(id, Updater.Status);
                    return;
                }
                if (cmd == "restartLauncher" && Updater is not null)
                {
                    // The deferred startup intent, or "manage" when none is pending, becomes the
                    // mode handed to the update. On success no answer is sent, since Quit sets
                    // quitting and Reply then posts nothing; on refusal the Fault reaches the
                    // catch below as an error reply.
                    if (!TryUpgrade(deferredStartup ?? "manage", true))
                        throw new Fault("업무 프로그램과 설치·자료 전송이 끝난 뒤 업데이트해 주세요.", 422);
                    return;
                }
                if (cmd == "deferLauncher" && Updater is not null)
                {
                    ResumeStartup();
                    Answer(id, new { });
                    return;
                }
                var answer = await bridge.Invoke(cmd,
                    req.GetProperty("arg"), work.Token);
                Answer(id, answer);
                // Only the first successful "boot" starts the timer and releases the held intent,
                // defaulting to "manage"; it runs after this handler releases the semaphore.
                if (cmd == "boot" && !ready)
                {
                    ready = true; timer.Start();
                    var intent = pendingIntent ?? "manage"; pendingIntent = null;
                    _ = Dispatcher.BeginInvoke(new Action(() => StartWithUpdate(intent)));
                }
            }
            catch (Exception ex) { Reply(new { id, error = Bridge.Message(ex) }); }
            finally { serial.Release(); }
        };
        web.Navigate("https://zenvodor-app.invalid/index.html");
    }

    /// <summary>
    /// Serves one client at a time; each connection gives one line, and only "login", "manage" and
    /// "desktop" are acted on.
    /// </summary>
    private async Task Listen()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                using var server = new System.IO.Pipes.NamedPipeServerStream(
                    pipe, System.IO.Pipes.PipeDirection.In, 1,
                    System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.CurrentUserOnly |
                    System.IO.Pipes.PipeOptions.Asynchronous);
                // ConfigureAwait(false) lets this loop run off the UI thread, which is why Intent
                // is queued through the Dispatcher.
                await server.WaitForConnectionAsync(lifetime.Token).ConfigureAwait(false);
                using var reader = new StreamReader(server);
                var msg = await reader.ReadLineAsync(lifetime.Token).ConfigureAwait(false);
                if (msg is "login" or "manage" or "desktop")
                    _ = Dispatcher.BeginInvoke(new Action(() => Intent(msg)));
            }
            catch (OperationCanceledException) { break; }
            catch (System.IO.IOException)
            {
                // A broken connection only restarts the loop; it ends once lifetime is cancelled.
                if (lifetime.IsCancellationRequested) break;
            }
        }
    }

    public async void Intent(string intent)
    {
        if (quitting) return;
        // Before the page's first "boot", the intent is stored and applied later by
        // StartWithUpdate.
        if (!ready) { pendingIntent = intent; return; }
        if (intent == "minimized") return;
        // "manage" and every publisher intent only bring the window forward; "setup" also asks the
        // publisher page to open setup.
        if (intent == "manage" || publisher)
        {
            RestoreWindow();
            if (publisher && intent == "setup")
                Emit("openSetup", new { });
            return;
        }
        await serial.WaitAsync();
        try
        {
            if (quitting) return;
            var launcher = bridge.Launcher;
            var saved = launcher.State.Saved;
            // With nothing saved, or a "login" start while login start is off, the window is shown
            // instead of running anything.
            if (saved is null || (intent == "login" && !launcher.State.Login))
            { RestoreWindow(); return; }
            if (work.IsCancellationRequested) { work.Dispose(); work = new(); }
            await launcher.Refresh(work.Token);
            // "desktop" runs the default; "login" tries Automatic with the saved auto-run setting
            // and, if it returns false, records a "startup" decision instead.
            if (intent == "desktop")
                await launcher.RunDefault(saved, work.Token);
            else
            {
                var run = launcher.State.AutoRun;
                if (!await launcher.Automatic(saved, run, work.Token))
                    launcher.Decide(saved, "startup", run, true);
            }
            Emit("changed", new { });
        }
        catch (Exception ex) { RestoreWindow(); Emit("notice", new { message = Bridge.Message(ex) }); }
        finally { serial.Release(); }
    }

    /// <summary>
    /// Runs every 3 seconds; a tick skips the launcher work when a command or intent holds the
    /// semaphore rather than waiting for it.
    /// </summary>
    private async Task Tick()
    {
        if (publisher || quitting || !ready) return;
        bridge.FieldPickup?.Tick(lifetime.Token);
        if (!await serial.WaitAsync(0)) return;
        try
        {
            // A cancel from the page ends only the work under way, so polling gets a fresh source.
            if (work.IsCancellationRequested) { work.Dispose(); work = new(); }
            Updater?.Check(false, lifetime.Token);
            var poll = DateTime.UtcNow >= nextPoll;
            // Next(52, 69) gives 52 to 68 seconds, so a full poll happens about once a minute at a
            // varying moment.
            if (poll) nextPoll = DateTime.UtcNow.AddSeconds(
                Random.Shared.Next(52, 69));
            // Each tick still runs, with poll false between polls, and the page is told of changes
            // only after a poll.
            await bridge.Launcher.Tick(poll, IsVisible, work.Token);
            if (poll) Emit("changed", new { });
        }
        catch (Exception ex) { bridge.Log(Bridge.Message(ex)); }
        finally { serial.Release(); }
    }

    private void PowerChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Clears nextPoll on the UI thread so the first tick after resume polls at once;
        // NetworkChanged does the same when a network appears.
        if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            _ = Dispatcher.BeginInvoke(new Func<DateTime>(() =>
                nextPoll = DateTime.MinValue));
    }

    private void NetworkChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable)
            _ = Dispatcher.BeginInvoke(new Func<DateTime>(() =>
                nextPoll = DateTime.MinValue));
    }

    public void RestoreWindow()
    {
        Show();
        if (WindowState == System.Windows.WindowState.Minimized)
            WindowState = System.Windows.WindowState.Normal;
        // The tray icon appears only while the window is hidden.
        if (tray is not null) tray.Visible = false;
        Activate();
    }

    public void Emit(string type, object value)
    {
        // Callbacks from other threads are re-posted to the UI thread, so the window, tray and
        // WebView are touched there only.
        if (!Dispatcher.CheckAccess())
        { Dispatcher.BeginInvoke(new Action(() => Emit(type, value))); return; }
        if (quitting) return;
        if (tray is not null && type == "roleStarted")
        {
            tray.Visible = true;          // 덜 보이게: 업무 실행 중이면 트레이로 숨김
            Hide();
        }
        // The window returns from the tray only when the launcher reports no running work.
        if (tray?.Visible == true && type == "rolesEnded" && !bridge.Launcher.HasRunningWork)
            RestoreWindow();
        // A failed update releases any startup held back for it.
        if (type == "launcherUpdate" && Updater?.Failed == true)
            ResumeStartup();
        Reply(new { type, value });
    }

    private void Answer(string id, object value) => Reply(new { id, value });
    private void Reply(object o)
    {
        // Messages are dropped before the WebView exists and after shutdown begins.
        if (!quitting && view.CoreWebView2 is not null)
            view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(o, Wire.Json));
    }

    /// <summary>
    /// Stops new work at once but does not cancel lifetime or wait for the semaphore; Quit does
    /// both.
    /// </summary>
    private void ShutdownSoon()
    {
        quitting = true;
        if (tray is not null) { tray.Visible = false; tray.ContextMenuStrip?.Dispose(); tray.Icon?.Dispose(); tray.Dispose(); }
        bridge.Launcher.Ending = true;
        work.Cancel();
        timer.Stop();
    }

    private bool TryUpgrade(string mode, bool manual)
    {
        // Refuses while no update is ready, while field pickup is serving, or while the launcher
        // says it cannot restart.
        if (Updater?.Ready != true
            || (bridge.FieldPickup?.Serving ?? false) || !bridge.Launcher.CanRestart()) return false;
        try
        {
            if (!Updater.HandOff(mode, manual)) return false;
            Quit();
            return true;
        }
        catch (Exception ex) when (!manual)
        { bridge.Log(Bridge.Message(ex)); return false; }
    }

    private async void StartWithUpdate(string intent)
    {
        // The pattern "desktop" or "login" applies to intent, so only these starts wait for the
        // update check, and only in the launcher.
        if (Updater is not null && intent is "desktop" or "login")
        {
            deferredStartup = intent;
            // Waits for the first check or 4 seconds, whichever comes first; a cancelled delay
            // does not throw here.
            await Task.WhenAny(Updater.FirstCheck, Task.Delay(4000, lifetime.Token));
            // A null deferredStartup means ResumeStartup already ran, for example from
            // "deferLauncher" or a failed update.
            if (quitting || deferredStartup is null) return;
            // With an update offered, the held intent stays pending until the page restarts or
            // defers.
            if (Updater.Available) Emit("launcherUpdate", Updater.Status);
            else ResumeStartup();
            return;
        }
        Intent(intent);
    }

    private void ResumeStartup()
    {
        var intent = deferredStartup;
        // Clearing before dispatch makes each held intent resume once.
        deferredStartup = null;
        if (intent is not null && !quitting)
            _ = Dispatcher.BeginInvoke(new Action(() => Intent(intent)));
    }

    public async void Quit()
    {
        if (quitting) return;
        ShutdownSoon();
        // Ends Listen and any lifetime-bound checks; the semaphore wait then lets an in-flight
        // command or tick finish before the view is disposed.
        lifetime.Cancel();
        await serial.WaitAsync();
        try
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= PowerChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= NetworkChanged;
            Content = null;
            view.Dispose();
            allowClose = true;
            System.Windows.Application.Current.Shutdown();
        }
        finally
        {
            serial.Release();
        }
    }

    public static string StartupLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                     "ZENVODOR Launcher.lnk");
    public static void LoginShortcut(bool enable)
    {
        var link = StartupLink;
        // File.Delete does not throw when the shortcut is already gone.
        if (!enable) { File.Delete(link); return; }
        var target = Path.Combine(
            Local, "Programs", "ZENVODOR.Deployment", "ZENVODORLauncher",
            "ZENVODORLauncher.exe");
        // The shortcut targets only the per-user installed launcher, never the running executable.
        if (!File.Exists(target))
            throw new Fault("로그인 자동 시작은 배포본의 사용자 설치를 먼저 실행해 주세요.", 422);
        // The shortcut is built through the WScript.Shell COM object and starts the launcher with
        // "--login", which Start maps to the "login" intent.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic item = shell.CreateShortcut(link);
        item.TargetPath = target;
        item.Arguments = "--login";
        item.WorkingDirectory = Path.GetDirectoryName(target);
        item.IconLocation = target + ",0";
        item.Save();
    }
}
