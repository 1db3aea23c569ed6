/*
 * Marks a working root as in use through a named Windows Job Object. Start creates or reuses the
 * job for the root's name and launches the executable suspended. It assigns the process to the job
 * and only then resumes it, so the child belongs to the job before it runs. Active opens the same
 * name from any process and reports whether the job has live members. The name comes from the full
 * path with any trailing separator trimmed, upper-cased, then hashed, so case or
 * trailing-separator variants of one folder share a job.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Zenvodor.Desktop;

/// <summary>
/// A live, kernel-owned membership marker for one canonical ZENVODOR root instance.
/// The current AppHost owns it; later hosts only open it to detect the current owner.
/// </summary>
public static class ChildJob
{
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateJobObject(nint security, string name);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle OpenJobObject(uint access, bool inherit, string name);

    /// <summary>
    /// Counts must match the layout this call fills for information class 1, or the active count is
    /// read from the wrong offset.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool QueryInformationJobObject(SafeFileHandle job, int kind, out Counts counts,
        int size, nint returned);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle job, nint process);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcess(string? image, StringBuilder command, nint processSecurity,
        nint threadSecurity, bool inherit, uint flags, nint environment, string directory,
        ref Startup startup, out Info info);

    [DllImport("kernel32", SetLastError = true)]
    private static extern uint ResumeThread(nint thread);

    [DllImport("kernel32")]
    private static extern bool TerminateProcess(nint h, uint code);

    [DllImport("kernel32")]
    private static extern bool CloseHandle(nint h);

    // Keeps a closed normal AppHost instance holding its membership token while it runs.
    private static readonly Dictionary<string, SafeFileHandle> owned = new(Paths.Names);

    /// <summary>
    /// The Local\ prefix scopes the name to the current session. Example: "C:\Work\" and "c:\work"
    /// normalize to the same string and therefore the same 32-character name.
    /// </summary>
    private static string Name(string root) => @"Local\ZENVODOR.Work." + Wire.Hash(
        Encoding.UTF8.GetBytes(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)).ToUpperInvariant()))[..32];

    /// <summary>
    /// True when a running process owns this canonical root. File ACLs cannot
    /// defend against a process already running under this Windows account, so
    /// callers must treat an open error as "cannot prove safe" and fail closed.
    /// </summary>
    public static bool Active(string root)
    {
        // Access 4 requests query rights only, enough to read the process counts.
        using var job = OpenJobObject(4 /* JOB_OBJECT_QUERY */, false, Name(root));
        if (job.IsInvalid)
        {
            // Not found means no host has created this job, so the root is not active; every other
            // open error throws so callers fail closed.
            if (Marshal.GetLastWin32Error() == 2 /* ERROR_FILE_NOT_FOUND */) return false;
            throw new Win32Exception();
        }
        // A job that exists but has no remaining members counts as inactive; a failed query
        // throws.
        return !QueryInformationJobObject(job, 1 /* ActiveProcesses */, out var counts,
            Marshal.SizeOf<Counts>(), nint.Zero) ? throw new Win32Exception() : counts.active > 0;
    }

    /// <summary>
    /// Quotes one argument for the usual Windows command-line parsing. Backslashes stay literal
    /// unless followed by a quote or the end: before a quote they become 2n+1, at the end 2n.
    /// Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string Quote(string v)
    {
        var result = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in v)
        {
            if (c == '\\') { slashes++; continue; }
            if (c == '"') { result.Append('\\', slashes * 2 + 1); result.Append('"'); }
            else { result.Append('\\', slashes); result.Append(c); }
            slashes = 0;
        }
        return result.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>Starts a process already bound to this normal AppHost's named Job Object.</summary>
    public static Process Start(string root, string exe, string[] args)
    {
        string name = Name(root);
        // One job handle per name is created and kept in owned for the process lifetime, which
        // keeps the named job alive while this host runs.
        if (!owned.TryGetValue(name, out var job))
        {
            job = CreateJobObject(nint.Zero, name);
            if (job.IsInvalid) throw new Win32Exception();
            owned.Add(name, job);
        }
        // The executable itself is quoted as the first token, followed by each argument.
        var command = new StringBuilder(string.Join(" ", new[] { exe }.Concat(args).Select(Quote)));
        var startup = new Startup { size = Marshal.SizeOf<Startup>() };
        // Paths of 260 characters or more get the \\?\ prefix, or \\?\UNC\ in place of the leading
        // \\ for shares; paths that already carry \\?\ are left alone.
        string image = exe.Length >= 260 && !exe.StartsWith(@"\\?\", StringComparison.Ordinal)
            ? (exe.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + exe[2..] : @"\\?\" + exe)
            : exe;
        // Created suspended without inherited handles, using root as the working directory, so the
        // job assignment below happens before any child code runs.
        if (!CreateProcess(image, command, nint.Zero, nint.Zero, false, 0x00000004 /* CREATE_SUSPENDED */,
                nint.Zero, root, ref startup, out var proc)) throw new Win32Exception();
        try
        {
            if (!AssignProcessToJobObject(job, proc.process)) throw new Win32Exception();
            var child = Process.GetProcessById((int)proc.pid);
            // Reading Handle opens a handle while the child is still suspended, so the returned
            // Process stays bound to it after the native handles are closed.
            _ = child.Handle;
            // ResumeThread signals failure with uint.MaxValue; any other value is the previous
            // suspend count.
            if (ResumeThread(proc.thread) == uint.MaxValue) { child.Dispose(); throw new Win32Exception(); }
            return child;
        }
        catch
        {
            // Any failure after creation terminates the suspended child, so no half-started
            // process is left running.
            TerminateProcess(proc.process, 1);
            throw;
        }
        finally
        {
            // The native handles from CreateProcess are closed on every path; the returned Process
            // keeps its own handle.
            CloseHandle(proc.thread); CloseHandle(proc.process);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Counts
    {
        /// <summary>
        /// Four 64-bit CPU-time totals, followed by the page-fault count and the total, active and
        /// terminated process counts.
        /// </summary>
        public long user, kernel, periodUser, periodKernel;
        public uint faults, total, active, terminated;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Info
    {
        /// <summary>
        /// Handles and ids of the new process and its primary thread, filled by CreateProcess.
        /// </summary>
        public nint process, thread;
        public uint pid, tid;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Startup
    {
        /// <summary>
        /// CreateProcess requires size to equal the structure's byte size, which Start sets from
        /// Marshal.SizeOf.
        /// </summary>
        public int size;
        public string? reserved, desktop, title;
        public int x, y, width, height, charsX, charsY, fill, flags;
        public short show, extra;
        public nint bytes, input, output, error;
    }
}
