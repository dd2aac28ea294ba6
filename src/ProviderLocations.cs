/*
 * Maps server public keys to two-letter country codes. Load starts from a list embedded in the
 * assembly and lays a local cache over it, so cached entries replace embedded ones with the same
 * key and add new ones. Refresh downloads a list, validates it with Parse and only then replaces
 * the cache.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace WelriRix;

/// <summary>Provider country mapping is updated independently from the user-selected native application.</summary>
internal static class ProviderLocations
{
    private const string Source = "https://api.5july.net/1.0/locations";
    /// <summary>
    /// A 256 KiB cap, used both to skip an oversized cache file and to limit the download buffer.
    /// </summary>
    private const int MaxBytes = 262144;
    private static string CachePath
    {
        get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelriRix", "locations.json");
    }

    internal static IReadOnlyDictionary<string, string> Load()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // The embedded list is read outside any try block, so a missing or malformed resource
        // makes Load throw instead of returning an empty map.
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WelriRix.Assets.locations.json")!)
        using (var reader = new StreamReader(stream)) foreach (var pair in Parse(reader.ReadToEnd())) result[pair.Key] = pair.Value;
        // Parse builds its whole result before any merge, so a single bad cache entry discards the
        // entire cache and the embedded entries stay as they are.
        try
        {
            if (File.Exists(CachePath) && new FileInfo(CachePath).Length <= MaxBytes)
                foreach (var pair in Parse(File.ReadAllText(CachePath))) result[pair.Key] = pair.Value;
        }
        catch { }
        return result;
    }

    internal static Dictionary<string, string> Parse(string text)
    {
        using var json = JsonDocument.Parse(text);
        if (json.RootElement.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Serverlistan har fel format.");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (JsonElement location in json.RootElement.EnumerateArray())
        {
            string country = CountryProfiles.Normalize(location.GetProperty("country_code").GetString() ?? "");
            string key = (location.GetProperty("public_key").GetString() ?? "").Trim();
            if (country.Length != 2 || !country.All(char.IsAsciiLetter)) throw new InvalidDataException("Ogiltig landskod i serverlistan.");
            byte[] decoded;
            try { decoded = Convert.FromBase64String(key); }
            catch (FormatException) { throw new InvalidDataException("Ogiltig servernyckel i serverlistan."); }
            // A key must decode to exactly 32 bytes; a duplicate key later in the list overwrites
            // the earlier country.
            if (decoded.Length != 32) throw new InvalidDataException("Ogiltig servernyckel i serverlistan.");
            result[key] = country;
        }
        if (result.Count == 0) throw new InvalidDataException("Serverlistan är tom.");
        return result;
    }

    internal static async Task Refresh(CancellationToken cancellation = default)
    {
        try
        {
            using var client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = MaxBytes };
            string json = await client.GetStringAsync(Source, cancellation);
            // The result is discarded; this call only throws on an invalid list, so nothing gets
            // written.
            Parse(json);
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            string temporary = CachePath + ".tmp";
            // Writing a temporary file and moving it over the cache means an interrupted write
            // leaves the previous cache in place.
            await File.WriteAllTextAsync(temporary, json, new UTF8Encoding(false), cancellation);
            File.Move(temporary, CachePath, true);
        }
        catch { }
    }
}
