/*
 * Streams status snapshots over a write-only named pipe. Run accepts one connection at a time,
 * each holding one of eight semaphore slots. It hands each connected pipe to Publish, which then
 * owns both the pipe and the slot and releases them when its client leaves or the token is
 * cancelled. Publish writes one JSON snapshot per line every two seconds.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace WelriRix;

/// <summary>SYSTEM-owned, read-only status stream for the elevated-launching user only.</summary>
internal static class ServiceStatusFeed
{
    internal const string PipeName = "WelriRix.ServiceStatus.v1";

    internal static async Task Run(string name, string ownerSid, Func<TunnelSnapshot> read, CancellationToken token)
    {
        var security = new PipeSecurity();
        // Protecting the ACL drops inherited entries, so only the rules below apply: SYSTEM and
        // Administrators get full control and the owner SID may only read.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(ownerSid), PipeAccessRights.Read, AccessControlType.Allow));
        bool first = true;
        using var clients = new SemaphoreSlim(8);
        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            bool acquired = false;
            try
            {
                await clients.WaitAsync(token);
                acquired = true;
                // FirstPipeInstance is requested until a client first connects, so creation fails
                // if another process already holds the name; the error path then retries after one
                // second.
                pipe = NamedPipeServerStreamAcl.Create(name, PipeDirection.Out, 8, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : 0), 4096, 4096, security);
                await pipe.WaitForConnectionAsync(token);
                first = false;
                _ = Publish(pipe, read, token, clients);
                // Clearing these hands ownership to Publish, so the finally block neither disposes
                // the pipe nor releases the slot.
                pipe = null;
                acquired = false;
            }
            catch (OperationCanceledException) { return; }
            catch
            {
                try { await Task.Delay(1000, token); } catch (OperationCanceledException) { return; }
            }
            finally
            {
                pipe?.Dispose(); if (acquired) clients.Release();
            }
        }
    }

    private static async Task Publish(NamedPipeServerStream pipe, Func<TunnelSnapshot> read, CancellationToken token, SemaphoreSlim clients)
    {
        using (pipe)
        try
        {
            using StreamWriter writer = new(pipe) { AutoFlush = true };
            while (!token.IsCancellationRequested)
            {
                TunnelSnapshot snapshot;
                try { snapshot = read(); }
                catch { snapshot = new TunnelSnapshot(DateTimeOffset.UtcNow, 0, 0, null, 0, 0, 13); }
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each write gets five seconds; a client that stops reading triggers cancellation,
                // which ends that client's loop.
                deadline.CancelAfter(TimeSpan.FromSeconds(5));
                await writer.WriteLineAsync(JsonSerializer.Serialize(snapshot).AsMemory(), deadline.Token);
                await Task.Delay(2000, token);
            }
        }
        catch { }
        finally { try { clients.Release(); } catch (ObjectDisposedException) { } }
    }
}
