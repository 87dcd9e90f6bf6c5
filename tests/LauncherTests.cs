/*
 * Each test copies a prepared install folder into a fresh temp directory and alters it. It then
 * runs the launcher under mono, with the launcher's data redirected into that copy, and checks the
 * exit code and the client log. When an error box is expected, xdotool finds the box by its title
 * and presses Return so the launcher can exit. Dispose deletes the copy after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The tests find the error box by its title, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests : IDisposable
{
    /// <summary>
    /// The name is random per instance, and xunit builds a new instance for each test, so tests
    /// never share files.
    /// </summary>
    private readonly string install = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private string DataFolder => Path.Combine(install, "data", "SOLDATRA");
    private string ClientLog => File.ReadAllText(Path.Combine(DataFolder, "soldatra-client.log"));
    private string GameLog => Path.Combine(DataFolder, "soldatra-jar.log");

    public LauncherTests()
    {
        // install/ beside the tests holds the launcher, the stand-in game and the stand-in runtime;
        // CodeBase names the tests' own folder, where xunit runs a shadow copy.
        Sh("cp -a '" + new Uri(typeof(LauncherTests).Assembly.CodeBase + "/../install").LocalPath + "' '" + install + "'");
    }

    public void Dispose()
    {
        Directory.Delete(install, true);
    }

    private static void Sh(string command)
    {
        Process.Start("sh", "-c \"" + command + "\"").WaitForExit();
    }

    private void Script(string name, string body)
    {
        string path = Path.Combine(install, "runtime", "bin", name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        Sh("chmod +x '" + path + "'");
    }

    /// <summary>
    /// Returns the launcher's exit code. After 40 seconds it kills the launcher and throws
    /// TimeoutException. standInExit reaches the child as STANDIN_EXIT.
    /// </summary>
    private int RunLauncher(bool closeErrorBox, string standInExit = null)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo("mono", "SoldatraClientLauncher.exe");
        startInfo.WorkingDirectory = install;
        startInfo.UseShellExecute = false;
        // With LOCALAPPDATA removed and XDG_DATA_HOME set, the logs land under install/data, where
        // DataFolder reads them.
        startInfo.EnvironmentVariables.Remove("LOCALAPPDATA");
        startInfo.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(install, "data");
        startInfo.EnvironmentVariables["STANDIN_EXIT"] = standInExit;
        using (Process launcher = Process.Start(startInfo))
        {
            if (closeErrorBox)
            {
                // xdotool waits up to 30 seconds for a visible window titled SOLDATRA Client, then
                // focuses it and presses Return. Without this, the launcher would stay blocked on
                // the box until the 40-second wait kills it.
                Sh("timeout 30 xdotool search --sync --onlyvisible --name 'SOLDATRA Client' windowfocus --sync key Return");
            }

            if (!launcher.WaitForExit(40000))
            {
                launcher.Kill();
                throw new TimeoutException("The launcher did not exit.");
            }

            return launcher.ExitCode;
        }
    }

    [Fact]
    public void BrokenInstallIsReported()
    {
        File.Delete(Path.Combine(install, "soldatra.jar"));
        Assert.Equal(1, RunLauncher(true));
        // The exception must appear after the start marker, though other lines may come between
        // them.
        Assert.Matches(@"launcher start\n(.|\n)*FileNotFoundException: soldatra\.jar not found\.", ClientLog);

        // An empty jar file passes the existence check, so this second run fails later, at the
        // runtime check.
        File.WriteAllText(Path.Combine(install, "soldatra.jar"), "");
        File.Delete(Path.Combine(install, "runtime", "bin", "javaw.exe"));
        Assert.Equal(1, RunLauncher(true));
        Assert.Contains("Bundled Java runtime is incomplete.", ClientLog);
    }

    [Fact]
    public void LaunchLeavesTheGameRunning()
    {
        // javaw.exe is taken when both are present: this java.exe would fail the launch.
        Script("java.exe", "exit 4");
        Assert.Equal(0, RunLauncher(false));
        // The pid line must come directly after the start marker. The parsed process must still be
        // alive, and it is killed so it does not outlive the test.
        string pid = Regex.Match(ClientLog, @"launcher start\nspawned java launcher pid=(\d+)").Groups[1].Value;
        using (Process game = Process.GetProcessById(int.Parse(pid)))
        {
            Assert.False(game.HasExited);
            game.Kill();
        }

        // java.exe is taken when javaw.exe is absent.
        File.Delete(Path.Combine(install, "runtime", "bin", "javaw.exe"));
        Script("java.exe", "exit 0");
        Assert.Equal(0, RunLauncher(false));
    }

    [Fact]
    public void StartupCrashShowsTheGameLogTail()
    {
        Directory.CreateDirectory(DataFolder);
        // Seeding 30 lines makes the expected tail a strict suffix of the file rather than the
        // whole file.
        File.WriteAllLines(GameLog, Enumerable.Range(1, 30).Select(i => "seeded line " + i));
        Assert.Equal(1, RunLauncher(true, "3"));
        string[] lines = File.ReadAllLines(GameLog);
        string tail = string.Join("\n", lines.Skip(lines.Length - 12));
        Assert.Contains("SOLDATRA closed during startup. Log:\n\n" + tail + "\n", ClientLog);

        // A soldatra.jar that is not a jar: java refuses it before the game writes any log.
        File.Delete(GameLog);
        File.WriteAllText(Path.Combine(install, "soldatra.jar"), "not a jar");
        Assert.Equal(1, RunLauncher(true));
        Assert.Contains("No log file was created.", ClientLog);
    }
}
