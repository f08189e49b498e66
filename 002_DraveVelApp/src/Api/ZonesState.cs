/*
 * Records for zone hardware details and the zones reply.
 */
namespace DraveVel.App.Api;

public sealed record ZoneHardware(
    string? Gpu, string? Cpu, string? Ram, string? Stream,
    int? PowerLevel, string? PowerWord, string? PowerNote)
{
    /// <summary>
    /// PowerWord and PowerNote are not checked, so a record with only those set still counts as
    /// empty.
    /// </summary>
    public bool IsEmpty => Gpu is null && Cpu is null && Ram is null && Stream is null && PowerLevel is null;
}

public sealed record ZonesResponse(List<Zone> Zones, bool IsPeak);
