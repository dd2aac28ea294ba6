/*
 * Lets the user recorded as owner stop the tunnel service. Configure reads the service's current
 * descriptor, adds the owner's rights through AddStopRight and writes the result back. Stop
 * requests a stop and waits for the service to leave the running state.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace WelriRix;

/// <summary>Grants the launching user only stop/query rights on the tunnel service.</summary>
internal static class ServiceStopAccess
{
    internal static string AddStopRight(string sddl, string owner)
    {
        SecurityIdentifier sid = new(owner);
        if (!sid.IsAccountSid()) throw new ArgumentException("Invalid owner");
        var descriptor = new RawSecurityDescriptor(sddl);
        RawAcl acl = descriptor.DiscretionaryAcl ?? throw new InvalidOperationException("Missing service ACL");
        // An existing allow entry for the same SID that already contains every bit of the mask
        // counts as present, so repeated calls add no duplicates.
        bool present = acl.OfType<CommonAce>().Any(a => a.AceQualifier == AceQualifier.AccessAllowed && a.SecurityIdentifier == sid && (a.AccessMask & 0x00020024) == 0x00020024);
        if (!present) acl.InsertAce(acl.Count, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, 0x00020024, sid, false, null));
        return descriptor.GetSddlForm(AccessControlSections.All);
    }

    internal static async Task<int> Configure()
    {
        string owner = StartupSettings.Read().OwnerSid;
        if (string.IsNullOrEmpty(owner)) return 5;
        (int exit, string output) = await EmbeddedEngine.Execute(new[] { "sdshow", "WireGuardTunnel$WelriRix" });
        if (exit != 0) return exit;
        // Only the first line starting with "D:" is used; if there is none, First throws.
        string line = output.Split('\n').Select(x => x.Trim()).First(x => x.StartsWith("D:"));
        return await EmbeddedEngine.Sc(new[] { "sdset", "WireGuardTunnel$WelriRix", AddStopRight(line, owner) });
    }

    internal static async Task<bool> Stop()
    {
        int oldState = await EmbeddedEngine.Query("WireGuardTunnel$IntegrityVpnStandalone");
        // An older tunnel in any state other than 0 or 1 blocks the stop with an upgrade message.
        if (oldState is not (0 or 1)) throw new InvalidOperationException("Äldre tunnel kräver uppgradering.");

        int state = await EmbeddedEngine.Query("WireGuardTunnel$WelriRix");
        if (state is 0 or 1) return true; // Not installed or not running.
        int exit = await EmbeddedEngine.Sc(new[] { "stop", "WireGuardTunnel$WelriRix" });
        if (exit == 5) throw new UnauthorizedAccessException();
        if (exit is not (0 or 1062)) throw new System.ComponentModel.Win32Exception(exit);
        // Polls up to 40 times at 250 ms intervals, about ten seconds, and returns false if the
        // service still has not reached state 0 or 1.
        for (int i = 0; i < 40; i++)
        {
            state = await EmbeddedEngine.Query("WireGuardTunnel$WelriRix");
            if (state is 0 or 1) return true;
            await Task.Delay(250);
        }
        return false;
    }
}
