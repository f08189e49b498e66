using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;

namespace DraveVel.App.Api;

/// <summary>
/// Nullable members and defaulted trailing parameters let JSON payloads omit them; a missing
/// DiscountPercent or CouponsOnSale reads as 0, not as unknown.
/// </summary>
public sealed record Zone(int Id, string Name, List<string> Specs, decimal PricePerHour, decimal? PeakPricePerHour, decimal CurrentPricePerHour, int Available, int Total, decimal? ListedPricePerHour = null, int DiscountPercent = 0, string? Promotion = null, ZoneHardware? Hardware = null, List<string>? Highlights = null, MyPc? MyPc = null, int CouponsOnSale = 0);
/// <summary>
/// SecondsLeft is a count of seconds, while StartsAt and EndsAt stay raw strings and may be null.
/// </summary>
public sealed record MyCoupon(string Name, string Zone, bool IncludesPeak, bool Waiting, string? StartsAt, string? EndsAt, int SecondsLeft);
public sealed record MyCouponsResponse(List<MyCoupon> Coupons, string? Peak);
public sealed record ZoneRef(int Id, string Name);
/// <summary>
/// Mine is null when the account holds no coupon for this zone.
/// </summary>
public sealed record ZoneCoupons(ZoneRef Zone, decimal Balance, ZoneCouponMine? Mine, List<CouponOffer> Offers);
