/*
 * Dispatches on the first argument to one command, prints its result and returns the exit code: 0
 * on success, 1 when a command throws or the tunnel does not stop in time, 2 for an unknown
 * command or wrong argument count, and for allow-stop whatever Configure returns. For status-feed,
 * Ctrl+C becomes cancellation, and ReadTunnel supplies each snapshot.
 */
using System.Net.NetworkInformation;

namespace WelriRix;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            switch (args.FirstOrDefault())
            {
                // Matches only with exactly one country argument; none or extra ones fall through
                // to the usage message and exit code 2.
                case "exit-check" when args.Length == 2:
                    // Only trims and upper-cases, so " se " becomes "SE".
                    string code = CountryProfiles.Normalize(args[1]);
                    Console.WriteLine(ExitLocation.Describe(await ExitLocation.Check(), code, ExitLocation.CountryName(code)));
                    return 0;
                case "diagnostics":
                    // The profile is the first later argument that is not --online, so
                    // "diagnostics --online home" gives profile home with online checks; with none
                    // it is null.
                    Console.WriteLine(await NetworkDiagnostics.Check(args.Skip(1).FirstOrDefault(x => x != "--online"), args.Contains("--online")));
                    return 0;
                case "locations":
                    await ProviderLocations.Refresh();
                    foreach (var pair in ProviderLocations.Load()) Console.WriteLine($"{pair.Key} {pair.Value}");
                    return 0;
                case "status-feed":
                    using (var stop = new CancellationTokenSource())
                    {
                        // Setting Cancel keeps the process alive so the feed ends through the
                        // token.
                        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
                        await ServiceStatusFeed.Run(ServiceStatusFeed.PipeName, StartupSettings.Read().OwnerSid, ReadTunnel, stop.Token);
                    }
                    return 0;
                case "allow-stop":
                    return await ServiceStopAccess.Configure();
                case "stop":
                    bool stopped = await ServiceStopAccess.Stop();
                    Console.WriteLine(stopped ? "Tunneln är stoppad." : "Tunneln stannade inte i tid.");
                    return stopped ? 0 : 1;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        Console.Error.WriteLine("Användning: WelriRix exit-check LAND | diagnostics [PROFIL] [--online] | locations | status-feed | allow-stop | stop");
        return 2;
    }

    /// <summary>Throws when the WelriRix adapter is missing, so the feed sends its own error snapshot.</summary>
    private static TunnelSnapshot ReadTunnel()
    {
        // First throws when no adapter has this name, compared case-insensitively.
        NetworkInterface vpn = NetworkInterface.GetAllNetworkInterfaces().First(x => x.Name.Equals("WelriRix", StringComparison.OrdinalIgnoreCase));
        IPInterfaceStatistics statistics = vpn.GetIPStatistics();
        return new TunnelSnapshot(DateTimeOffset.UtcNow, statistics.BytesReceived, statistics.BytesSent, vpn.GetIPProperties().UnicastAddresses.FirstOrDefault()?.Address.ToString(),
            statistics.UnicastPacketsReceived, statistics.UnicastPacketsSent, 0);
    }
}
