/*
 * Runs the updater end to end. Each test gets a temp folder holding copies of Updater.exe and
 * DotNetZip.dll, an old a.txt, and an App.exe shell script that creates a "started" file when run.
 * The updater is then started under mono with a zip path and an app name, and the test checks the
 * files, the zip and the marker.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

// Runs the built Updater.exe under mono, as the application does, in a fresh folder of its own.
public class UpdaterTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    string Zip => Path.Combine(dir, "update.zip");
    string In(string name) => Path.Combine(dir, name);

    public UpdaterTests()
    {
        // Finds the updater build by rewriting the test output path into the matching src net48
        // folder, so both projects must keep that layout.
        var bin = AppContext.BaseDirectory.Replace("/tests/bin/", "/src/bin/").Replace("net10.0", "net48");
        foreach (var f in new[] { "Updater.exe", "DotNetZip.dll" }) File.Copy(Path.Combine(bin, f), In(f));
        File.WriteAllText(In("a.txt"), "old");
        File.WriteAllText(In("App.exe"), "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
        File.SetUnixFileMode(In("App.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose() => Directory.Delete(dir, true);

    Process Run(params string[] args) => Process.Start("mono", args.Prepend(In("Updater.exe")));

    void MakeZip()
    {
        using var zip = ZipFile.Open(Zip, ZipArchiveMode.Create);
        foreach (var name in new[] { "a.txt", "sub/b.txt" })
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write("new");
    }

    [Fact]
    public void UpdateReplacesFilesAndRestartsApp()
    {
        // A running process named App, copied from /bin/sleep, which the updater is expected to
        // end.
        File.Copy("/bin/sleep", In("App"));
        var app = Process.Start(In("App"), "100");
        MakeZip();
        Assert.True(Run(Zip, "App.exe").WaitForExit(30000));
        Assert.True(app.HasExited);
        Assert.Equal("new", File.ReadAllText(In("a.txt")));
        Assert.True(File.Exists(In("sub/b.txt")));
        Assert.False(File.Exists(Zip));
        // The restart may finish after the updater exits, so the marker is polled.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(In("started")), 10000));
    }

    [Fact]
    public void FewerThanTwoArgumentsDoNothing()
    {
        MakeZip();
        Assert.True(Run(Zip).WaitForExit(30000));
        Assert.True(File.Exists(Zip));
    }

    [Fact]
    public void FailureShowsMessageBoxAndKeepsFiles()
    {
        File.WriteAllText(Zip, "not a zip");
        var updater = Run(Zip, "App.exe");
        // A failed update blocks on its message box, so still running after eight seconds counts
        // as a pass.
        Assert.False(updater.WaitForExit(8000));
        updater.Kill();
        Assert.True(File.Exists(Zip));
        Assert.Equal("old", File.ReadAllText(In("a.txt")));
        Assert.False(File.Exists(In("started")));
    }
}
