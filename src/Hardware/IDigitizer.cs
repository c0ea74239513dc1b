/*
 * Defines the device contract: enumerate and open a device, apply a configuration, stream sample
 * blocks, then stop and close it.
 */
using Pcie8586Probe.Models;

namespace Pcie8586Probe.Hardware;

public interface IDigitizer : IDisposable
{
    bool IsOpen { get; }

    ValueTask<IReadOnlyList<DeviceInfo>> EnumerateDevicesAsync(CancellationToken cancellationToken);

    ValueTask OpenAsync(DeviceInfo device, CancellationToken cancellationToken);

    ValueTask ConfigureAsync(AcquisitionConfig config, CancellationToken cancellationToken);

    IAsyncEnumerable<SampleBlock> StartAcquisitionAsync(CancellationToken cancellationToken);

    ValueTask StopAsync();

    ValueTask CloseAsync();
}
