/*
 * Queries an IP-check service over IPv4 and over IPv6 at the same time, and turns each JSON reply
 * into an exit address with its IP, country code, country name and a connected flag. Read catches
 * every failure and returns an entry carrying an error message instead, so Check always yields one
 * entry per family. Describe renders a result as multi-line status text against the country the
 * user expects, and CountryName supplies display names for a few codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelriRix;

internal static class ExitLocation
{
    internal static async Task<ExitResult> Check(CancellationToken cancellation = default)
    {
        // Both lookups run concurrently, and the resulting array keeps argument order: the IPv4
        // entry first, then IPv6.
        var addresses = await Task.WhenAll(
            Read("IPv4", "https://ipv4-only.api.5july.net/1.0/ipcheck", cancellation),
            Read("IPv6", "https://ipv6-only.api.5july.net/1.0/ipcheck", cancellation));
        return new ExitResult(DateTimeOffset.UtcNow, addresses);
    }

    private static async Task<ExitAddress> Read(string family, string url, CancellationToken cancellation)
    {
        try
        {
            // A new client per call, with no proxy and no redirects, so the request leaves on the
            // machine's own route; hitting the 10-second timeout raises an
            // OperationCanceledException, which the first catch handles.
            using var client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(10) };
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            // Rejects bodies declared larger than 32 KiB before reading them; a missing
            // Content-Length is null, compares false, and is let through.
            if (response.Content.Headers.ContentLength > 32 * 1024) throw new InvalidDataException();
            using var stream = await response.Content.ReadAsStreamAsync(cancellation);
            using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellation);
            return Parse(family, json.RootElement);
        }
        catch (OperationCanceledException)
        {
            return new ExitAddress(family, null, null, null, null, "Kunde inte kontrolleras (tidsgräns eller saknad anslutning)");
        }
        catch
        {
            return new ExitAddress(family, null, null, null, null, "Kunde inte kontrolleras");
        }
    }

    /// <summary>
    /// Throws on a missing property, a wrong JSON kind or failed validation instead of returning
    /// partial data, and Read turns that into an error entry. For example, an IPv6 address in the
    /// IPv4 reply is rejected.
    /// </summary>
    internal static ExitAddress Parse(string family, JsonElement json)
    {
        var ip = json.GetProperty("ip").GetString();
        var country = CountryProfiles.Normalize(json.GetProperty("country_code").GetString() ?? "");
        var countryName = json.GetProperty("country").GetString();
        if (!IPAddress.TryParse(ip, out var address) ||
            address.AddressFamily != (family == "IPv4" ? System.Net.Sockets.AddressFamily.InterNetwork : System.Net.Sockets.AddressFamily.InterNetworkV6) ||
            country.Length != 2 || !country.All(char.IsAsciiLetter))
            throw new InvalidDataException("Invalid IP-check response");
        // The connected flag is read only after validation, so a missing flag also throws.
        return new ExitAddress(family, ip, country, countryName, json.GetProperty("connected").GetBoolean(), null);
    }

    internal static string Describe(ExitResult result, string expected, string expectedName)
    {
        var lines = new List<string> { $"Kontrollerat {result.CheckedAt.ToLocalTime():HH:mm:ss} · Önskat land: {expectedName}"};
        foreach (var address in result.Addresses)
            lines.Add(address.Error != null
                ? $"{address.Family}: {address.Error}"
                : $"{address.Family}: {CountryName(address.CountryCode, address.Country)} · {address.Ip} · {(address.Integrity == true ? "Integrity VPN" : "inte identifierad som Integrity VPN")}");
        // Gives one of three outcomes: a full match, a detected mismatch, or anything else, such
        // as a family that failed, which is reported as unverified rather than passed.
        lines.Add(result.Matches(expected) ? $"Båda IP-versionerna visar {expectedName}."
            : result.Mismatch(expected) ? "VARNING: Utgångsland eller VPN-status avviker från ditt val."
            : "Inte fullständigt verifierat. Saknade svar räknas inte som godkända.");
        lines.Add("Visar hur Integritys kontroll identifierar din publika IP. Andra tjänsters platsbedömning kan skilja sig.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// For codes outside the seven listed, falls back to the service's country name, then to the
    /// raw code.
    /// </summary>
    internal static string CountryName(string code, string? fallback = null) => code switch
    {
        "SE" => "Sverige", "NO" => "Norge", "DK" => "Danmark", "FI" => "Finland",
        "DE" => "Tyskland", "GB" => "Storbritannien", "US" => "USA", _ => fallback ?? code
    };
}
