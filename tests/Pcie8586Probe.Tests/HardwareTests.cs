/*
 * Tests the simulated digitizer end to end. It enumerates and opens the single simulated device,
 * checks that configuration is validated, and runs finite acquisitions whose blocks are checked
 * for size, rate and voltage range.
 */
using Pcie8586Probe.Hardware;
using Pcie8586Probe.Models;

namespace Pcie8586Probe.Tests;

public sealed class HardwareTests
{
    /// <summary>
    /// Finite mode makes each acquisition stop after 5000 samples per channel.
    /// </summary>
    private static readonly AcquisitionConfig Finite = AcquisitionConfig.Default with
    {
        ChannelCount = 2,
        InputRange = InputRange.PlusMinus1V,
        ClockDivider = 1000,
        Mode = AcquisitionMode.Finite,
        FiniteSamplesPerChannel = 5000
    };

    [Fact]
    public async Task OpensAndConfiguresTheSimulatedCard()
    {
        using var digitizer = new SimulatedDigitizer();
        IReadOnlyList<DeviceInfo> devices = await digitizer.EnumerateDevicesAsync(CancellationToken.None);

        DeviceInfo device = Assert.Single(devices);
        Assert.True(device.IsSimulated);
        await digitizer.OpenAsync(device, CancellationToken.None);
        Assert.True(digitizer.IsOpen);
        await digitizer.ConfigureAsync(Finite, CancellationToken.None);
        // Three channels is not an accepted channel count, so configuring fails even on an open
        // card.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(
            () => digitizer.ConfigureAsync(Finite with { ChannelCount = 3 }, CancellationToken.None).AsTask());
    }

    [Fact]
    public async Task FiniteRunEndsAfterTheConfiguredCountAndIndicesGoOnAcrossRuns()
    {
        using var digitizer = new SimulatedDigitizer();
        // Acquiring before the card is opened throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ReadAllAsync(digitizer));

        await digitizer.OpenAsync((await digitizer.EnumerateDevicesAsync(CancellationToken.None))[0], CancellationToken.None);
        await digitizer.ConfigureAsync(Finite, CancellationToken.None);
        List<SampleBlock> first = await ReadAllAsync(digitizer);
        List<SampleBlock> second = await ReadAllAsync(digitizer);

        Assert.Equal(5000, first.Sum(block => block.SamplesPerChannel));
        Assert.Equal(5000, second.Sum(block => block.SamplesPerChannel));
        // Sample indices carry on from the first run instead of restarting at zero.
        Assert.Equal(5000, second[0].StartSampleIndex);
        Assert.All(first, block =>
        {
            Assert.Equal(2, block.ChannelCount);
            // With two channels and clock divider 1000, the test expects 100 000 Hz per channel.
            Assert.Equal(100_000, block.SampleRateHz);
            // Every sample must stay within the configured ±1 V range.
            Assert.All(block.Channels.SelectMany(channel => channel), volts => Assert.InRange(volts, -1.0, 1.0));
        });
    }

    /// <summary>
    /// Drains the whole stream, which ends by itself only because the configuration is finite.
    /// </summary>
    private static async Task<List<SampleBlock>> ReadAllAsync(SimulatedDigitizer digitizer)
    {
        var blocks = new List<SampleBlock>();
        await foreach (SampleBlock block in digitizer.StartAcquisitionAsync(CancellationToken.None))
        {
            blocks.Add(block);
        }

        return blocks;
    }
}
