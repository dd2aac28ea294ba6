using System.IO;
using System.Text.Json;

namespace WelriRix;

/// <summary>startup.json beside the program; OwnerSid is the account SID of the user the tunnel is run for.</summary>
internal sealed record StartupSettings(string OwnerSid = "")
{
    internal static StartupSettings Read()
    {
        // A missing file counts as no recorded owner, so the owner-only steps refuse.
        try { return JsonSerializer.Deserialize<StartupSettings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "startup.json"))) ?? new(); }
        catch (IOException) { return new(); }
    }
}
