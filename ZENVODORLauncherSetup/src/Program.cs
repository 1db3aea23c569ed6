/*
 * Installs the field launcher for the current user through a small window, or, given --self-update
 * and three more arguments, waits for the running launcher to exit, replaces it with no window and
 * starts it again. Both paths work through a fresh temporary folder handed to SetupFiles, whose
 * Verify runs before either install step, and the finally block removes that folder. The install
 * target is a fixed folder under the user's local application data, shared by the window, the
 * update and the restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

static class Program {
    const string Title = "ZENVODOR 현장 런처 설치";
    static readonly string Target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZENVODOR.Deployment");

    /// <summary>
    /// With --self-update pid startTicks mode it updates the launcher in place and starts it again;
    /// otherwise it shows the install window.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        // Update mode needs exactly four arguments with --self-update first; any other command
        // line opens the install window.
        bool update = args.Length == 4 && args[0] == "--self-update";
        // A new GUID per run keeps concurrent setups from sharing a folder.
        string folder = Path.Combine(Path.GetTempPath(), "ZENVODOR.Setup." + Guid.NewGuid().ToString("N"));
        try {
            // A malformed pid or tick count throws here, so the run returns 1, but the finally
            // block still restarts the launcher.
            if (update) WaitFor(int.Parse(args[1]), long.Parse(args[2]));
            var files = new SetupFiles(folder);
            files.Verify();
            if (update) files.UpdateLauncher(Target);
            else { Application.EnableVisualStyles(); Application.Run(Window(files)); }
            return 0;
        } catch (Exception e) {
            // The update runs without a window; a failed one leaves the installed launcher as it was.
            if (!update) MessageBox.Show(e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        } finally {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // The restart sits in finally, so after an update the launcher comes back whether the
            // update succeeded or failed.
            if (update) Restart(args[3]);
        }
    }

    // The same id and start time name the launcher that handed off, not a later process reusing its id.
    static void WaitFor(int pid, long startTicks) {
        try {
            // GetProcessById throws ArgumentException when no such process runs, and StartTime
            // throws InvalidOperationException once it has exited; both mean there is nothing to
            // wait for.
            using (var process = Process.GetProcessById(pid))
                if (process.StartTime.ToUniversalTime().Ticks == startTicks) process.WaitForExit();
        } catch (ArgumentException) { } catch (InvalidOperationException) { }
    }

    static void Restart(string mode) {
        string exe = Path.Combine(Target, "ZENVODORLauncher", "ZENVODORLauncher.exe");
        // With no launcher executable installed there is nothing to restart.
        if (!File.Exists(exe)) return;
        var start = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        // Only login and manage map to a launcher flag; any other mode starts it with no
        // arguments.
        if (mode == "login") start.Arguments = "--login"; else if (mode == "manage") start.Arguments = "--manage";
        // The handle is disposed at once, and the started launcher keeps running on its own.
        using (Process.Start(start)) { }
    }

    static Form Window(SetupFiles files) {
        var form = new Form { Text = Title, Width = 380, Height = 200, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen };
        var desktop = new CheckBox { Text = "바탕 화면 바로 가기 만들기", Checked = true, Left = 20, Top = 20, Width = 320 };
        var startup = new CheckBox { Text = "Windows 로그인 시 자동 시작", Checked = true, Left = 20, Top = 50, Width = 320 };
        var install = new Button { Text = "설치", Left = 20, Top = 90, Width = 100 };
        // Install errors are caught inside the handler and shown, leaving the window open for
        // another try; only success closes it.
        install.Click += (sender, e) => {
            try {
                files.Install("Launcher", Target, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs), Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                    desktop.Checked, startup.Checked);
                MessageBox.Show("현장 런처를 설치했습니다. " + Target, Title);
                form.Close();
            } catch (Exception error) {
                MessageBox.Show("설치하지 못했습니다. " + error.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        form.Controls.AddRange(new Control[] { desktop, startup, install });
        return form;
    }
}
