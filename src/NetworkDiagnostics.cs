using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelriRix;

/// <summary>
/// Performs non-privileged diagnostics from the user's own process and environment. Privileged route lookup and firewall state are intentionally avoided.
/// </summary>
internal static class NetworkDiagnostics
{
    internal static async Task<string> Check(string? profile, bool online)
    {
        var lines = new List<string>();
        NetworkInterface? vpn = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name.Equals("WelriRix", StringComparison.OrdinalIgnoreCase));
        if (vpn is null) return "VPN-adaptern saknas. Anslut innan du kontrollerar nätet.";
        lines.Add($"VPN-adapter: {(vpn.OperationalStatus == OperationalStatus.Up ? "igång" : "inte igång")}");
        string[] dns = vpn.GetIPProperties().DnsAddresses.Select(x => x.ToString()).ToArray();
        lines.Add($"DNS på VPN-adaptern: {(dns.Length == 0 ? "saknas" : string.Join(", ", dns))}");
        if (profile is not null && File.Exists(profile))
        {
            string[] expected = Regex.Matches(File.ReadAllText(profile), @"(?m)^\s*DNS\s*=\s*([^\r\n#]+)").SelectMany(m => m.Groups[1].Value.Split(',')).Select(x => x.Trim()).Where(x => IPAddress.TryParse(x, out _)).ToArray();
            if (expected.Length > 0) lines.Add($"DNS jämfört med profilen: {(expected.All(x => dns.Any(y => IPAddress.Parse(x).Equals(IPAddress.Parse(y)))) ? "angivna servrar finns på adaptern" : "avviker från profilens angivna servrar")}");
        }
        try
        {
            var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            foreach (string a in new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference='Stop'; [Console]::OutputEncoding=[Text.UTF8Encoding]::new(); $a=@(); foreach($ip in @('1.1.1.1','2606:4700:4700::1111')) { $r=Find-NetRoute -RemoteIPAddress $ip -ErrorAction SilentlyContinue | Where-Object { $_.PSObject.Properties.Name -contains 'DestinationPrefix' } | Select-Object -First 1; $a += [pscustomobject]@{Target=$ip; InterfaceIndex=if($r){[int]$r.InterfaceIndex}else{-1}} }; ConvertTo-Json -InputObject $a -Compress")) }) start.ArgumentList.Add(a);
            using var process = Process.Start(start)!;
            Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try { await process.WaitForExitAsync(timeout.Token); } catch { process.Kill(true); throw; }
            string text = await output; await error;
            if (process.ExitCode != 0) throw new IOException();
            var vpnIndexes = new HashSet<int>(); try { vpnIndexes.Add(vpn.GetIPProperties().GetIPv4Properties().Index); } catch { } try { vpnIndexes.Add(vpn.GetIPProperties().GetIPv6Properties().Index); } catch { }
            using var json = JsonDocument.Parse(text);
            foreach (JsonElement row in json.RootElement.EnumerateArray())
            {
                string target = row.GetProperty("Target").GetString()!; int index = row.GetProperty("InterfaceIndex").GetInt32();
                lines.Add($"Ruttprov {(target.Contains(':') ? "IPv6" : "IPv4")}: {(index == -1 ? "ingen väg hittades" : vpnIndexes.Contains(index) ? "Windows väljer VPN-adaptern" : "Windows väljer en annan adapter (brandvägg ej kontrollerad)")}");
            }
        }
        catch { lines.Add("Ruttprov: kunde inte läsas"); }
        if (online)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            try
            {
                await Dns.GetHostAddressesAsync("www.wireguard.com", timeout.Token);
                lines.Add("DNS-uppslagning av www.wireguard.com: fungerar");
                using var client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
                using var response = await client.GetAsync("https://www.wireguard.com/", HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                lines.Add($"HTTPS till www.wireguard.com: {(response.IsSuccessStatusCode ? "fungerar" : $"svarade med HTTP {(int)response.StatusCode}")}");
            }
            catch { lines.Add("Internetprovet misslyckades (DNS, HTTPS eller tidsgräns)."); }
        }
        lines.Add("Proven är stickprov. De bevisar inte att all trafik eller alla DNS-frågor går via VPN.");
        return string.Join(Environment.NewLine, lines);
    }
}
