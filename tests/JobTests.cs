/*
 * Tests the exit check's parsing and its match, warning and unverified outcomes, the
 * all-or-nothing location list, and the service commands. The service tests point WELRIRIX_SC_DIR
 * at a fresh temporary folder with one file per service, whose first line is the state number Stop
 * then changes.
 */
using System.IO;
using System.Text.Json;
using Xunit;

namespace WelriRix.Tests;

public class ExitCheckTests
{
    /// <summary>
    /// The country code is sent with a leading space and may be lower case, so Parse must trim and
    /// upper-case it, as the next assertion checks.
    /// </summary>
    private static ExitAddress Answer(string family, string ip, string country, bool connected = true) =>
        ExitLocation.Parse(family, JsonDocument.Parse($$"""{"ip":"{{ip}}","country_code":" {{country}}","country":"Landet","connected":{{(connected ? "true" : "false")}}}""").RootElement);

    /// <summary>
    /// Every case here expects code SE, named Sverige.
    /// </summary>
    private static string Describe(params ExitAddress[] addresses) => ExitLocation.Describe(new ExitResult(DateTimeOffset.UtcNow, addresses), "SE", "Sverige");

    [Fact]
    public void BothFamiliesMustShowTheCountryAndTheVpnToMatch()
    {
        ExitAddress v4 = Answer("IPv4", "192.0.2.1", "se");
        Assert.Equal(("SE", true), (v4.CountryCode, v4.Integrity));
        Assert.Contains("Båda IP-versionerna visar Sverige.", Describe(v4, Answer("IPv6", "2001:db8::1", "SE")));
        // A disconnected answer warns even when its country is right.
        Assert.Contains("VARNING", Describe(v4, Answer("IPv6", "2001:db8::1", "SE", connected: false)));
        Assert.Contains("VARNING", Describe(v4, Answer("IPv6", "2001:db8::1", "NO")));
        // One family failing leaves the result unverified, neither a match nor a warning.
        string partial = Describe(v4, new ExitAddress("IPv6", null, null, null, null, "Kunde inte kontrolleras"));
        Assert.Contains("IPv6: Kunde inte kontrolleras", partial);
        Assert.Contains("Inte fullständigt verifierat.", partial);
    }

    /// <summary>
    /// The first row gives an IPv4 address labelled IPv6, the second a code with a digit; each must
    /// throw.
    /// </summary>
    [Theory]
    [InlineData("IPv6", "192.0.2.1", "SE")]
    [InlineData("IPv4", "192.0.2.1", "S1")]
    public void AnswersOfTheWrongFamilyOrCountryAreRejected(string family, string ip, string country) =>
        Assert.Throws<InvalidDataException>(() => Answer(family, ip, country));
}

public class LocationTests
{
    [Fact]
    public void TheEmbeddedListLoads() => Assert.Equal("NO", ProviderLocations.Load()["cGxhY2Vob2xkZXItc2VydmVyLW5vLTAwMDAwMDAwMDA="]);

    /// <summary>
    /// Two bad keys, a three-letter code and an empty list each throw instead of yielding a partial
    /// or empty list.
    /// </summary>
    [Theory]
    [InlineData("""[{"country_code":"SE","public_key":"not a key"}]""")]
    [InlineData("""[{"country_code":"SE","public_key":"AAAA"}]""")]
    [InlineData("""[{"country_code":"SWE","public_key":"cGxhY2Vob2xkZXItc2VydmVyLXNlLTAwMDAwMDAwMDA="}]""")]
    [InlineData("[]")]
    public void ABadEntryOrAnEmptyListIsRejectedWhole(string list) => Assert.Throws<InvalidDataException>(() => ProviderLocations.Parse(list));
}

public class ServiceTests
{
    [Fact]
    public async Task DiagnosticsNeedTheVpnAdapter() =>
        Assert.StartsWith("VPN-adaptern saknas.", await NetworkDiagnostics.Check(null, false));

    [Fact]
    public async Task AllowStopRefusesWithoutARecordedOwner() => Assert.Equal(5, await ServiceStopAccess.Configure());

    // These run through stubs/sc.exe, which .ci/run puts first on PATH.
    private static string Services(params (string Name, int State)[] services)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var (name, state) in services) File.WriteAllText(Path.Combine(folder, name), $"{state}\nD:(A;;CCLCSWRPWPDTLOCRRC;;;SY)\n");
        // The variable is process-wide, so each service test sets its own folder before calling
        // Stop.
        Environment.SetEnvironmentVariable("WELRIRIX_SC_DIR", folder);
        return folder;
    }

    [Fact]
    public async Task StopEndsARunningTunnel()
    {
        string folder = Services(("WireGuardTunnel$WelriRix", 4));
        Assert.True(await ServiceStopAccess.Stop());
        // State 1 means stopped, so the tunnel written as 4 was ended.
        Assert.StartsWith("1\n", File.ReadAllText(Path.Combine(folder, "WireGuardTunnel$WelriRix")));
    }

    [Fact]
    public async Task StopRefusesWhileTheOlderTunnelRuns()
    {
        // With the older tunnel also running, Stop throws instead of stopping WelriRix.
        Services(("WireGuardTunnel$IntegrityVpnStandalone", 4), ("WireGuardTunnel$WelriRix", 4));
        await Assert.ThrowsAsync<InvalidOperationException>(ServiceStopAccess.Stop);
    }
}
