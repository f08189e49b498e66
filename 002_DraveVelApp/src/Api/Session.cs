/*
 * Immutable records carry a session's status, timing, pricing and optional extras, a wrapper
 * holding one session, and a named tunnel config.
 */
namespace DraveVel.App.Api;

/// <summary>
/// Trailing parameters have defaults, so omitting them means unpaused, zero idle minutes and no mic
/// or coupon.
/// </summary>
public sealed record Session(
    int Id, string Status, string StatusLabel,
    SessionPc Pc,
    string VpnIp,
    int? ConnectSecondsLeft,
    int ElapsedSeconds, decimal TotalPrice, decimal RatePerHour, int SecondsRemaining,
    bool LowBalance,
    bool Paused = false,
    string? PauseReason = null,
    int IdleEndMinutes = 0,
    SessionMic? Mic = null,
    int? LeaveScreenSecondsAgo = null,
    SessionCoupon? Coupon = null)
{
    /// <summary>
    /// Exact, case-sensitive match, so any other Status, including null or different casing, yields
    /// false.
    /// </summary>
    public bool IsStarting => Status == "starting";
    public bool IsActive => Status == "active";
}

public sealed record SessionMic(bool Available, int Port, string Key);

public sealed record SessionCoupon(
    string? Name, bool FreeNow, int FreeSecondsLeft,
    string? FreeUntil, string? ExpiresAt, bool IncludesPeak, string? Note);

public sealed record SessionEnvelope(Session Session);

public sealed record WireGuardConfig(string TunnelName, string Config);
