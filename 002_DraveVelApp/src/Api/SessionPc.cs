namespace DraveVel.App.Api;

/// <summary>The session's PC: its name, zone and network address (host and port).</summary>
public sealed record SessionPc(string Name, string Zone, string Host, int Port);
