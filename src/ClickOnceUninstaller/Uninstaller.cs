using System.Diagnostics;

namespace NorbeRex.ClickOnceUninstaller;

/// <summary>Runs a ClickOnce install's uninstall command.</summary>
public class Uninstaller
{
    public void Uninstall(UninstallInfo info)
    {
        var (file, arguments) = SplitCommand(info.UninstallString);
        Run(file, arguments);
    }

    /// <summary>Starts a program without a window, waits for it and returns its exit code.</summary>
    internal static int Run(string file, string arguments)
    {
        var startInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true };
        using var process = Process.Start(startInfo);
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Splits a command line into its program (quoted, or up to the first space) and the rest.</summary>
    internal static (string File, string Arguments) SplitCommand(string command)
    {
        command = command.Trim();
        var start = command.StartsWith("\"") ? 1 : 0;
        var end = start == 1 ? command.IndexOf('"', 1) : command.IndexOf(' ');
        if (end < 0) return (command, "");
        return (command.Substring(start, end - start), command.Substring(end + 1).Trim());
    }
}
