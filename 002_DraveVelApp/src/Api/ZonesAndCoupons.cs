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
/// <summary>The player's own PC in this zone, when one is assigned to them.</summary>
public sealed record MyPc(string Name);
/// <summary>
/// The coupon this account already holds for the zone; Text is the shop's line on what is left of it.
/// </summary>
public sealed record ZoneCouponMine(string Name, string Text);
/// <summary>A tag on an offer; Kind picks its colour (play, lock, stock, sale, zone).</summary>
public sealed record CouponTag(string Text, string Kind);
/// <summary>
/// A coupon type on sale in a zone. Blocked is the shop's reason it cannot be bought now; ShortBy is
/// how much credit is missing when it is not Affordable; Renewing means buying extends the coupon held.
/// </summary>
public sealed record CouponOffer(
    int CouponTypeId, string Name, decimal Price, string PriceText,
    List<CouponTag> Tags, string Summary, List<string> Rules,
    string? Blocked, bool Affordable, decimal? ShortBy, bool Renewing);
/// <summary>Reply to a purchase: the balance and the number of coupons held after it.</summary>
public sealed record CouponBought(decimal Balance, int CouponCount);
