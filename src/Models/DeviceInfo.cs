/*
 * Device identity for display: ToString gives "L0/P3 - text", or "L0 - text" when PhysicalId is
 * null.
 */
namespace Pcie8586Probe.Models;

public sealed record DeviceInfo(int LogicalId, int? PhysicalId, string Description, bool IsSimulated)
{
    public override string ToString()
    {
        var id = PhysicalId is null ? $"L{LogicalId}" : $"L{LogicalId}/P{PhysicalId.Value}";
        return $"{id} - {Description}";
    }
}
