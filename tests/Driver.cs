using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace WelvoVel.Tests;

/// <summary>Runs WelvoVel.exe under mono as a caller does: desktop files of its own, command lines on
/// stdin, then the raw reply text and the exit code once stdin is closed.</summary>
internal static class Driver
{
    private static readonly string Exe = typeof(Driver).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "WelvoVelExe").Value!;

    public static (string Output, int ExitCode) Run(
        string[] commands, string? desktopXml = null, string? msaaNodes = null, string? display = null)
    {
        var folder = Directory.CreateTempSubdirectory("welvovel").FullName;
        var start = new ProcessStartInfo("mono", $"\"{Exe}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        start.Environment.Remove("DISPLAY");
        if (display != null) start.Environment["DISPLAY"] = display;
        if (desktopXml != null) File.WriteAllText(start.Environment["UIA_DESKTOP"] = Path.Combine(folder, "desktop.xml"), desktopXml);
        if (msaaNodes != null) File.WriteAllText(start.Environment["MSAA_DESKTOP"] = Path.Combine(folder, "msaa.txt"), msaaNodes);

        using var process = Process.Start(start)!;
        var output = new MemoryStream();
        var reading = process.StandardOutput.BaseStream.CopyToAsync(output);
        process.StandardInput.Write(string.Join("\n", commands) + "\n");
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(60_000), "the driver did not end after stdin closed");
        reading.Wait();
        Directory.Delete(folder, true);
        return (Encoding.UTF8.GetString(output.ToArray()), process.ExitCode);
    }

    /// <summary>The reply lines of a run that ended with exit code 0.</summary>
    public static string[] Replies(string[] commands, string? desktopXml = null, string? msaaNodes = null, string? display = null)
    {
        var (output, exitCode) = Run(commands, desktopXml, msaaNodes, display);
        Assert.Equal(0, exitCode);
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }
}
