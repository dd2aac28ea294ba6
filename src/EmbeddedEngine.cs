using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace WelriRix;

/// <summary>Runs Windows' service control tool, sc.exe, from the system folder.</summary>
internal static class EmbeddedEngine
{
    internal static async Task<(int Exit, string Output)> Execute(IEnumerable<string> arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        foreach (string a in arguments) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        string output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        // sc prints the full error code as "FAILED 1060:"; that wins over the exit code, which some
        // hosts cut to eight bits.
        Match failed = Regex.Match(output, @"FAILED (\d+):");
        return (failed.Success ? int.Parse(failed.Groups[1].Value) : process.ExitCode, output);
    }

    internal static async Task<int> Sc(IEnumerable<string> arguments) => (await Execute(arguments)).Exit;

    /// <summary>The service's STATE number (1 stopped, 4 running), or 0 when it does not exist.</summary>
    internal static async Task<int> Query(string service)
    {
        (int exit, string output) = await Execute(new[] { "query", service });
        if (exit == 1060) return 0;
        if (exit != 0) throw new System.ComponentModel.Win32Exception(exit);
        Match state = Regex.Match(output, @"STATE\s*:\s*(\d+)");
        return state.Success ? int.Parse(state.Groups[1].Value) : throw new InvalidDataException("Tjänstens läge kunde inte läsas.");
    }
}
