/*
 * Starts a bundled Java runtime on soldatra.jar next to the executable, watches its first 15
 * seconds and reports failure in a dialog. Main builds every path from the executable's directory
 * and a SOLDATRA folder under local application data, checks that the jar and runtime exist, then
 * hands off to StartJavaProcess, which spawns a windowless process and logs its pid. Any exception
 * along the way is appended to the launcher log, shown to the user, and ends the launcher with
 * exit code 1. A non-zero early exit pulls the last lines of the runtime log through ReadLogTail
 * into the error message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

public static class SoldatraClientLauncher
{
    [STAThread]
    public static void Main()
    {
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string jarPath = Path.Combine(baseDirectory, "soldatra.jar");
        string javaExePath = Path.Combine(baseDirectory, "runtime", "bin", "java.exe");
        string javaWExePath = Path.Combine(baseDirectory, "runtime", "bin", "javaw.exe");
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string soldatraDirectory = Path.Combine(localAppData, "SOLDATRA");
        string launcherLogPath = Path.Combine(soldatraDirectory, "soldatra-client.log");
        string runtimeLogPath = Path.Combine(soldatraDirectory, "soldatra-jar.log");

        try
        {
            // The log folder must exist before the first append; CreateDirectory does nothing when
            // it already exists.
            Directory.CreateDirectory(soldatraDirectory);
            File.AppendAllText(
                launcherLogPath,
                "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] launcher start" + Environment.NewLine,
                Encoding.UTF8);

            if (!File.Exists(jarPath))
            {
                throw new FileNotFoundException("soldatra.jar not found.", jarPath);
            }

            // javaw.exe is preferred and java.exe is the fallback, so startup fails here only when
            // neither exists.
            string javaPath = File.Exists(javaWExePath) ? javaWExePath : javaExePath;
            if (!File.Exists(javaPath))
            {
                throw new FileNotFoundException("Bundled Java runtime is incomplete.");
            }

            Process startupProcess = StartJavaProcess(javaPath, jarPath, baseDirectory, launcherLogPath);
            if (startupProcess == null)
            {
                throw new InvalidOperationException("Failed to start bundled Java.");
            }

            using (startupProcess)
            {
                // WaitForExit returns false if Java is still running after 15 seconds, which
                // counts as a successful start, and disposing the handle leaves that process
                // running; an exit with code 0 inside the window also passes.
                if (startupProcess.WaitForExit(15000) && startupProcess.ExitCode != 0)
                {
                    string logTail = ReadLogTail(runtimeLogPath);
                    throw new InvalidOperationException("SOLDATRA closed during startup. Log:\n\n" + logTail);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure to write the log is swallowed so the dialog is still shown.
            try
            {
                File.AppendAllText(launcherLogPath, ex.ToString() + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }

            MessageBox.Show(ex.Message, "SOLDATRA Client", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.Exit(1);
        }
    }

    private static Process StartJavaProcess(string javaPath, string jarPath, string workingDirectory, string logPath)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = javaPath;
        startInfo.Arguments = "-jar \"" + jarPath + "\"";
        startInfo.WorkingDirectory = workingDirectory;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;

        Process process = new Process();
        process.StartInfo = startInfo;

        if (!process.Start())
        {
            return null;
        }

        AppendLogLine(logPath, "spawned java launcher pid=" + process.Id);
        return process;
    }

    private static void AppendLogLine(string logPath, string line)
    {
        // Null or whitespace-only lines are dropped rather than written as empty entries.
        if (String.IsNullOrWhiteSpace(line))
        {
            return;
        }

        try
        {
            File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8);
        }
        catch
        {
        }
    }

    private static string ReadLogTail(string logPath)
    {
        try
        {
            if (!File.Exists(logPath))
            {
                return "No log file was created.";
            }

            string[] lines = File.ReadAllLines(logPath);
            // Keeps at most the last 12 lines: a 30-line log starts at index 18, and a 5-line log
            // starts at 0.
            int start = Math.Max(0, lines.Length - 12);
            StringBuilder tail = new StringBuilder();

            for (int i = start; i < lines.Length; i++)
            {
                tail.AppendLine(lines[i]);
            }

            // Trim removes the trailing newline added by the last AppendLine.
            return tail.ToString().Trim();
        }
        catch
        {
            return "Unable to read startup log.";
        }
    }
}
