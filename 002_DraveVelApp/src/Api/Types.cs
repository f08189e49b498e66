/*
 * Immutable records hold the data the app exchanges with its API: stop results, announcements,
 * version details, redeemed codes and error messages.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraveVel.App.Api;


public sealed record WebLink(string Url);

public sealed record StopEnded(int Minutes, decimal TotalPrice);

/// <summary>
/// Balance is nullable, so a stop result can come without a balance.
/// </summary>
public sealed record StopResponse(
    Session  Session,
    StopEnded Ended,
    decimal? Balance);

public sealed record Announcement(
    int Id,
    string Version,
    string Title,
    string Body,
    string? ImageUrl,
    string? LinkUrl,
    string? LinkLabel);

public sealed record AnnouncementsResponse(List<Announcement> Announcements);

/// <summary>
/// SocialLogins and Sha256 are optional and default to null.
/// </summary>
public sealed record VersionInfo(string Latest, string Minimum, string DownloadUrl, List<string>? SocialLogins = null, string? Sha256 = null);

/// <summary>Credit a redeemed code added, and the balance after it.</summary>
public sealed record CodeRedeemed(decimal Amount, decimal Balance);

/// <summary>
/// Internal, so it can be used only inside this assembly.
/// </summary>
internal sealed record ErrorBody(string Message);
