/*
 * Immutable records that ApiClient deserializes from the server's snake_case JSON responses.
 */
using System.Text.Json.Serialization;

namespace DraveVel.App.Api;

// ----- REST responses -----

public sealed record DeviceLoginStart(string DeviceCode, string UserCode, string VerificationUrl, int ExpiresIn, int Interval);

/// <summary>
/// When the token response body reads as null, PollTokenAsync substitutes Status "invalid" with
/// every other field null.
/// </summary>
public sealed record TokenResult(string Status, string? Token, string? Username, int? Interval);

/// <summary>
/// CouponCount falls back to 0 when the response omits coupon_count.
/// </summary>
public sealed record Me(
    string Username,
    string Email,
    decimal Balance,
    Session? Session,
    [property: JsonPropertyName("coupon_count")] int CouponCount = 0);
