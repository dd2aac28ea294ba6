namespace WelriRix;

internal static class CountryProfiles
{
    /// <summary>Callers check the result for exactly two ASCII letters themselves.</summary>
    internal static string Normalize(string code) => code.Trim().ToUpperInvariant();
}
