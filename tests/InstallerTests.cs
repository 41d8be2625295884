/*
 * Drives the installer the way a user would: it runs under mono with HOME and XDG_DATA_HOME
 * pointed into a fresh temporary folder, waits for the window with the expected title, presses
 * keys, and compares what was written to stdout. Most tests use the installer built beside the
 * test assembly. Compile instead builds one from src/Installer.cs with its own embedded config.txt
 * and client.zip. Started is the line the bundled game prints when its working folder is
 * data/Hantera. Each test's folder is created in the constructor and deleted in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

// Runs the installer as a user does, under the Xvfb display, and answers its dialogs with xdotool.
// Dialogs are found by their title, so all tests stay in this one class and run one at a time.
public class InstallerTests : IDisposable
{
    static readonly string Built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own random home.
    /// </summary>
    readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    string Data { get { return Path.Combine(home, "data"); } }
    string Started { get { return "Hantera started in " + Path.Combine(Data, "Hantera"); } }

    public InstallerTests() { Directory.CreateDirectory(home); }

    public void Dispose() { Directory.Delete(home, true); }

    static string Shell(string command)
    {
        // Paths inside commands are single-quoted, so wrapping the whole command in double quotes
        // hands it to bash -c as one argument.
        var psi = new ProcessStartInfo("bash", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Passing the command as the message shows which command failed.
            Assert.True(p.ExitCode == 0, command);
            return output;
        }
    }

    static string Source(string path, [CallerFilePath] string self = "")
    {
        // CallerFilePath is this source file's path at compile time. For example,
        // ".../tests/InstallerTests.cs" with "src/Installer.cs" gives
        // "'.../tests/../src/Installer.cs'".
        return "'" + Path.Combine(Path.GetDirectoryName(self), "..", path) + "'";
    }

    // Starts the installer, answers the dialog named title with keys, and returns what the installer
    // and the game it started wrote to stdout.
    string Run(string exe, string title, string keys)
    {
        var psi = new ProcessStartInfo("mono", "'" + exe + "'") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Data;
        using (var p = Process.Start(psi))
        {
            // Stdout is read while the dialog is still open, so the child never blocks on a full
            // pipe.
            var output = p.StandardOutput.ReadToEndAsync();
            // ^ and $ make the title match exactly. --sync waits for the window, timeout caps that
            // wait at 60 seconds, and only the first matching id is used.
            string id = Shell("timeout 60 xdotool search --sync --name '^" + title + "$'").Split('\n')[0];
            Shell("xdotool windowfocus --sync " + id + " key " + keys);
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            // Trim drops the newline that WriteLine adds, so a run that started nothing gives "".
            return output.Result.Trim();
        }
    }

    // Compiles src/Installer.cs around its own config.txt and a client.zip holding the stand-in game
    // as exe, beside empty entries of the given names.
    string Compile(string config, string exe, params string[] entries)
    {
        string dir = Path.Combine(home, "build");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "config.txt"), config);
        Shell("cd " + dir + " && mcs -out:" + exe + " " + Source("stubs/Hantera/Program.cs"));
        using (var zip = ZipFile.Open(Path.Combine(dir, "client.zip"), ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(Path.Combine(dir, exe), exe);
            // A name ending in "/" is a directory entry. Names starting with "../" point outside
            // the target folder.
            foreach (var entry in entries) zip.CreateEntry(entry);
        }
        Shell("cd " + dir + " && mcs -out:Installer.exe -r:System.Windows.Forms -r:System.IO.Compression" +
            " -r:System.IO.Compression.FileSystem -resource:config.txt -resource:client.zip " + Source("src/Installer.cs"));
        return Path.Combine(dir, "Installer.exe");
    }

    [Fact]
    public void InstallUnpacksTheClientAndNoStartsNothing()
    {
        Assert.Equal("", Run(Built, "Hantera", "Tab Return"));
        Assert.True(File.Exists(Path.Combine(Data, "Hantera", "Hantera.exe")));
    }

    [Fact]
    public void YesStartsTheGameInItsFolder()
    {
        Assert.Equal(Started, Run(Built, "Hantera", "Return"));
    }

    [Fact]
    public void ConfigWithCrlfSetsTitleAndExeAndBlankLineKeepsFolder()
    {
        // The config lines are title, blank, exe. The blank line leaves the folder as
        // data/Hantera, which is what Started expects.
        string exe = Compile("Outro Jogo\r\n\r\nJogo.exe\r\n", "Jogo.exe");
        Assert.Equal(Started, Run(exe, "Outro Jogo", "Return"));
    }

    [Fact]
    public void FailedInstallReportsTheErrorAndStartsNothing()
    {
        // A file where the data folder should be makes the install fail, yet Run still expects
        // exit code 0.
        File.WriteAllText(Data, "");
        Assert.Equal("", Run(Built, "Hantera", "Return"));
    }

    [Fact]
    public void UnpackWritesOnlyInsideTheTargetFolderAndReinstallOverwrites()
    {
        string exe = Compile("", "Hantera.exe", "../outside.txt", "../Hantera2/evil.txt", "sub/dir/a.txt", "empty/");
        Assert.Equal("", Run(exe, "Hantera", "Tab Return"));
        // The second run installs over the first one and must still start the game.
        Assert.Equal(Started, Run(exe, "Hantera", "Return"));
        Assert.Equal(new[] { "Hantera" }, Directory.GetFileSystemEntries(Data).Select(Path.GetFileName));
        string target = Path.Combine(Data, "Hantera") + "/";
        // The listed paths are relative to target and sorted ordinally, so "sub" comes before
        // "sub/dir".
        Assert.Equal(new[] { "Hantera.exe", "empty", "sub", "sub/dir", "sub/dir/a.txt" },
            Directory.GetFileSystemEntries(target, "*", SearchOption.AllDirectories).Select(p => p.Substring(target.Length)).OrderBy(p => p, StringComparer.Ordinal));
    }
}
