namespace WelriRix;

/// <summary>One family's answer from the IP check; Error is set, and the rest null, when it could not be read.</summary>
internal sealed record ExitAddress(string Family, string? Ip, string? CountryCode, string? Country, bool? Integrity, string? Error);

internal sealed record ExitResult(DateTimeOffset CheckedAt, IReadOnlyList<ExitAddress> Addresses)
{
    // A failed family is neither a match nor a mismatch, so a partial result stays unverified.
    internal bool Matches(string expected) => Addresses.All(x => x.Error == null && x.CountryCode == expected && x.Integrity == true);

    internal bool Mismatch(string expected) => Addresses.Any(x => x.Error == null && (x.CountryCode != expected || x.Integrity != true));
}
