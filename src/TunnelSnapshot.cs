namespace WelriRix;

/// <summary>What the status feed sends, one JSON line each: Error is 0 when read, else a Windows error code.</summary>
internal sealed record TunnelSnapshot(DateTimeOffset ReadAt, long BytesReceived, long BytesSent, string? Address, long PacketsReceived, long PacketsSent, int Error);
