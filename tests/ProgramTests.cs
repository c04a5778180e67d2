/*
 * Runs the built installer as a separate process against a temporary folder and checks exit codes,
 * printed status and the folder tree. Run starts the assembly that holds Engine, which is the
 * installer executable itself, and returns its exit code, with standard output read as UTF-8. Tree
 * lists every entry under a folder relative to it and sorted, so two snapshots compare as arrays.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class ProgramTests : IDisposable {
    readonly string game = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(game)) Directory.Delete(game, true); }

    // Runs the built Installer.exe as a user does: directly on Windows, under mono elsewhere.
    static int Run(string verb, string dir, out string output) {
        // The folder is quoted so a temporary path with spaces stays one argument.
        string exe = typeof(Engine).Assembly.Location, args = verb + " \"" + dir + "\"";
        var si = Path.DirectorySeparatorChar == '\\' ? new ProcessStartInfo(exe, args) : new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
        si.UseShellExecute = false; si.RedirectStandardOutput = true; si.StandardOutputEncoding = Encoding.UTF8;
        // Output is read to the end before WaitForExit, so a full pipe cannot stall the child
        // process.
        using (var p = Process.Start(si)) { output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return p.ExitCode; }
    }
    static string[] Tree(string dir) {
        return Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Select(x => x.Substring(dir.Length)).OrderBy(x => x).ToArray();
    }

    [Fact]
    public void InstallStatusRemoveRoundTrip() {
        Directory.CreateDirectory(Path.Combine(game, "Data")); File.WriteAllText(Path.Combine(game, "Data", "keep.txt"), "x");
        var before = Tree(game); string said;
        Assert.Equal(0, Run("status", game, out said)); Assert.Contains("غير مثبّت", said);
        Assert.Equal(0, Run("install", game, out said));
        // Data/intro.txt must match text/intro.txt from the example files.
        Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "example", "files", "text", "intro.txt")), File.ReadAllText(Path.Combine(game, "Data", "intro.txt")));
        Assert.True(File.Exists(Path.Combine(game, "Localization", "ar.txt")));
        Assert.Equal(0, Run("status", game, out said)); Assert.DoesNotContain("غير", said);
        Assert.Equal(0, Run("remove", game, out said));
        // Remove returns the tree to exactly its state before the install.
        Assert.Equal(before, Tree(game));
    }

    [Fact]
    public void FolderWithoutMarkersIsRefused() {
        // An empty folder fails the game check: exit code 1 and nothing written.
        Directory.CreateDirectory(game); string said;
        Assert.Equal(1, Run("install", game, out said));
        Assert.Empty(Directory.GetFileSystemEntries(game));
        // An unknown verb gets the usage exit code 2.
        Assert.Equal(2, Run("patch", game, out said));
    }
}
