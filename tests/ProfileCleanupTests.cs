/*
 * Runs the built ProfileCleanup program as a child process against a throwaway folder tree and
 * checks its exit code and what it removed. Each test gets a fresh tree: an app folder with a
 * nested settings file, an updater folder under temp, and a project list naming a separate project
 * folder. A valid run deletes the app and updater folders and keeps the project. A pid run must
 * write a ready marker while that process still lives. Each unsafe variant must exit with 3 and
 * delete nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class ProfileCleanupTests : IDisposable {
    // The program as the build made it, in src/bin beside this project's own bin.
    private static readonly string Program = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name,
        "net10.0/ProfileCleanup"));
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp tree, and Dispose
    /// removes it.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly string local, temp, root, updater, list, project;

    public ProfileCleanupTests() {
        local = Path.Combine(dir, "local");
        temp = Path.Combine(dir, "temp");
        root = Path.Combine(local, "Priroro");
        updater = Path.Combine(temp, "priroro-updater");
        list = Path.Combine(root, "cleanup-projects.txt");
        project = Path.Combine(dir, "project");
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        Directory.CreateDirectory(updater);
        Directory.CreateDirectory(project);
        File.WriteAllText(Path.Combine(root, "sub", "settings.ini"), "x");
        File.WriteAllText(Path.Combine(updater, "setup.bin"), "x");
        // Valid list: header line, blank line, then one project path; refusal cases append to it
        // or overwrite it.
        File.WriteAllText(list, "Priroro cleanup v1\n\n" + project + "\n");
    }

    public void Dispose() {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// ArgumentList passes each string as one argument, so paths with spaces need no quoting.
    /// </summary>
    private static Process Start(string file, params string[] args) {
        var start = new ProcessStartInfo(file);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start);
    }

    private static int Run(string file, params string[] args) {
        using (var process = Start(file, args)) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Argument order is first, root, local, temp, list; refusal cases rely on these indexes.
    /// </summary>
    private string[] Args(string first) {
        return new[] { first, root, local, temp, list };
    }

    /// <summary>
    /// The project folder must survive in every case, whether or not the other two are deleted.
    /// </summary>
    private void AssertDeleted(bool deleted) {
        Assert.Equal(!deleted, Directory.Exists(root));
        Assert.Equal(!deleted, Directory.Exists(updater));
        Assert.True(Directory.Exists(project));
    }

    [Fact]
    public void NowDeletesBothFoldersAndLeavesProjects() {
        Assert.Equal(0, Run(Program, Args("--now")));
        AssertDeleted(true);
    }

    [Fact]
    public void PidWaitsForTheProcessThenDeletes() {
        // A process that lives about two seconds supplies a real pid for the program to wait on.
        using (var app = Start("sleep", "2")) {
            var cleanup = Start(Program, Args(app.Id.ToString()));
            string marker = Path.Combine(root, "cleanup-after-exit.ready"), text = null;
            // Polls every 50 ms; IOException covers the marker or its folder not existing yet.
            while (text != "ready" && !app.HasExited) {
                try { text = File.ReadAllText(marker); } catch (IOException) {}
                Thread.Sleep(50);
            }
            Assert.Equal("ready", text);
            // Proves the marker was written before the waited-on process ended.
            Assert.False(app.HasExited);
            cleanup.WaitForExit();
            Assert.Equal(0, cleanup.ExitCode);
        }
        AssertDeleted(true);
    }

    [Fact]
    public void PidOfNoProcessFails() {
        // Int32.MaxValue is used as a pid with no running process; the expected result is exit
        // code 1, no deletion and no marker.
        Assert.Equal(1, Run(Program, Args(Int32.MaxValue.ToString())));
        AssertDeleted(false);
        Assert.False(File.Exists(Path.Combine(root, "cleanup-after-exit.ready")));
    }

    [Theory]
    [InlineData("four arguments")]
    [InlineData("pid not a number")]
    [InlineData("root not the app's folder")]
    [InlineData("list not cleanup-projects.txt")]
    [InlineData("list with a second hard link")]
    [InlineData("wrong header")]
    [InlineData("symbolic link in root")]
    [InlineData(".git in root")]
    [InlineData("project equal to root")]
    [InlineData("project inside root")]
    [InlineData("project holding the updater")]
    public void RefusesUnsafeCleanup(string refusal) {
        string[] args = Args("--now");
        switch (refusal) {
            // Drops the list argument, leaving four.
            case "four arguments": args = args[..4]; break;
            case "pid not a number": args[0] = "12a"; break;
            case "root not the app's folder": args[1] = Path.Combine(root, "sub"); break;
            case "list not cleanup-projects.txt":
                // The copy is also passed as the list argument, so only its file name differs.
                File.Copy(list, args[4] = Path.Combine(root, "projects.txt")); break;
            // Links the list elsewhere so it has two hard links.
            case "list with a second hard link": Run("ln", list, Path.Combine(dir, "link")); break;
            case "wrong header": File.WriteAllText(list, "Priroro cleanup v2\n"); break;
            case "symbolic link in root":
                // A link inside root pointing at the project folder.
                File.CreateSymbolicLink(Path.Combine(root, "sub", "link"), project); break;
            case ".git in root": Directory.CreateDirectory(Path.Combine(root, "sub", ".git")); break;
            case "project equal to root": File.AppendAllText(list, root + "\n"); break;
            case "project inside root": File.AppendAllText(list, root + "/sub\n"); break;
            // Temp contains the updater folder, so this project would enclose it.
            case "project holding the updater": File.AppendAllText(list, temp + "\n"); break;
        }
        Assert.Equal(3, Run(Program, args));
        AssertDeleted(false);
    }
}
