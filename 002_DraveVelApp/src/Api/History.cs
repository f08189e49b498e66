/*
 * Records for a rental history reply, which holds a list of rental entries.
 */
namespace DraveVel.App.Api;

public sealed record HistoryRental(
    string Date, string Start, string End,
    bool Open, string Status, string Pc, string Zone,
    int Minutes, decimal Total);

public sealed record HistoryResponse(List<HistoryRental> Rentals);
