/*
 * Deletes two app-owned directory trees, the root under the local folder and a fixed folder under
 * the temp folder, after validating all five arguments and a project list file. Main validates
 * first, then optionally waits for a given process to exit, then deletes each tree with retries,
 * checking again before every attempt. The helper predicates reject paths that pass through
 * reparse points, sit inside or contain a .git entry, or overlap a listed project. The exit code
 * is 0 on success, 3 on any rejected input, 2 if the wait times out and 1 on deletion failure or
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

internal static class ProfileCleanup {
    private const uint ACCESS = 128U, SHARE = 7U, CREATE = 3U, FLAGS = 0x00200000U;
    /// <summary>
    /// Mask for SingleOwnedFile: a set bit means the handle refers to a directory or a reparse
    /// point, so the list is refused.
    /// </summary>
    private const uint ATTRS = (uint)(FileAttributes.Directory | FileAttributes.ReparsePoint);
    [DllImport("kernel32.dll", EntryPoint="CreateFileW", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
        string path, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool GetFileInformationByHandle(
        Microsoft.Win32.SafeHandles.SafeFileHandle file, out FileInfoNative info);
    /// <summary>
    /// Sequential layout so the fields match the native record filled in by
    /// GetFileInformationByHandle, field for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfoNative {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created;
        public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
        public System.Runtime.InteropServices.ComTypes.FILETIME Written;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }
    /// <summary>
    /// True only if the path opens, its information can be read, it has exactly one hard link and
    /// it is neither a directory nor a reparse point; a failed open yields an invalid handle and
    /// false.
    /// </summary>
    private static bool SingleOwnedFile(string path) {
        using (var file = CreateFile(path, ACCESS, SHARE,
            IntPtr.Zero, CREATE, FLAGS, IntPtr.Zero)) {
            FileInfoNative info;
            return !file.IsInvalid && GetFileInformationByHandle(file, out info)
                && info.Links == 1 && (info.Attributes & ATTRS) == 0;
        }
    }
    /// <summary>
    /// Compares full paths case-insensitively after trimming a trailing separator, so C:\X\ and
    /// c:\x are equal.
    /// </summary>
    private static bool Same(string a, string b) {
        return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }
    private static bool Linked(string p) {
        return (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0;
    }
    private static bool Overlaps(string a, string b) {
        a = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar);
        b = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar);
        // Equal paths, or either one inside the other, overlap. Appending the separator keeps
        // C:\a\b from matching C:\a\bc.
        return Same(a, b)
            || a.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || b.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Walks from the full path up to the volume root, where GetDirectoryName returns null. Any
    /// existing component that is a reparse point, or any level holding a .git file or folder,
    /// fails the check.
    /// </summary>
    private static bool SafeParents(string p) {
        for (string cur = Path.GetFullPath(p); !String.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur)) {
            if (Directory.Exists(cur) || File.Exists(cur)) {
                if (Linked(cur)) return false;
            }
            if (Directory.Exists(Path.Combine(cur, ".git"))
                || File.Exists(Path.Combine(cur, ".git"))) return false;
        }
        return true;
    }
    /// <summary>
    /// A plain file at the path fails, and a missing path passes because there is nothing to
    /// delete. Otherwise a depth-first walk fails on any reparse point or any entry named .git.
    /// </summary>
    private static bool SafeTree(string path) {
        if (File.Exists(path)) return false;
        if (!Directory.Exists(path)) return true;
        var stack = new Stack<string>();
        stack.Push(path);
        while (stack.Count > 0) {
            string cur = stack.Pop();
            if (Linked(cur)) return false;
            foreach (var entry in Directory.EnumerateFileSystemEntries(cur)) {
                if (Linked(entry) || String.Equals(Path.GetFileName(entry),
                    ".git", StringComparison.OrdinalIgnoreCase)) return false;
                if (Directory.Exists(entry)) stack.Push(entry);
            }
        }
        return true;
    }
    [STAThread]
    private static int Main(string[] args) {
        try {
            // Five arguments: a process id or --now, the root, the local folder, the temp folder
            // and the list file.
            if (args.Length != 5) return 3;
            bool immediate = args[0] == "--now";
            int pid = 0;
            if (!immediate && (!Int32.TryParse(args[0], out pid) || pid <= 0)) return 3;
            string root = Path.GetFullPath(args[1]);
            string local = Path.GetFullPath(args[2]);
            string temp = Path.GetFullPath(args[3]);
            // The root must be exactly local\Priroro, so an arbitrary folder cannot be passed as
            // the root.
            if (!Same(root, Path.Combine(local, "Priroro"))) return 3;
            string[] managed = { root, Path.Combine(temp, "priroro-updater") };
            foreach (string p in managed)
                if (!SafeParents(p) || !SafeTree(p)) return 3;
            string list = Path.GetFullPath(args[4]);
            // The list must be root\cleanup-projects.txt, a single-linked regular file of at most
            // 64 KiB.
            if (!Same(list, Path.Combine(root, "cleanup-projects.txt")) || !SafeParents(list)
                || !File.Exists(list) || !SingleOwnedFile(list)
                || new FileInfo(list).Length > 65536) return 3;
            var projects = File.ReadAllLines(list);
            // After the header line, each non-blank line is a project path. If it equals or nests
            // with a managed tree, the run is refused. A malformed path throws and ends in exit
            // code 1.
            if (projects.Length == 0 || projects[0] != "Priroro cleanup v1") return 3;
            for (int i = 1; i < projects.Length; i++)
                if (!String.IsNullOrWhiteSpace(projects[i]))
                    foreach (string p in managed)
                        if (Overlaps(p, projects[i])) return 3;
            if (!immediate) {
                // CreateNew throws if the ready marker already exists, which ends in exit code 1.
                // The marker lives inside root, so the deletion below removes it.
                using (var waiting = Process.GetProcessById(pid)) {
                    Directory.CreateDirectory(root);
                    using (var ready = new StreamWriter(new FileStream(
                        Path.Combine(root, "cleanup-after-exit.ready"),
                        FileMode.CreateNew, FileAccess.Write, FileShare.Read))) {
                        ready.Write("ready");
                    }
                    if (!waiting.WaitForExit(60000)) return 2;
                }
            }
            foreach (string p in managed) {
                bool gone = false;
                // Up to ten attempts with 500 ms sleeps. Each attempt re-runs the checks, so a
                // link added meanwhile still ends the run with 3.
                for (int tries = 0; tries < 10; tries++) {
                    if (!SafeParents(p) || !SafeTree(p)) return 3;
                    try {
                        if (Directory.Exists(p)) Directory.Delete(p, true);
                        if (!Directory.Exists(p) && !File.Exists(p)) { gone = true; break; }
                    }
                    catch (IOException) {}
                    catch (UnauthorizedAccessException) {}
                    System.Threading.Thread.Sleep(500);
                }
                if (!gone) return 1;
            }
            return 0;
        }
        catch { return 1; }
    }
}
