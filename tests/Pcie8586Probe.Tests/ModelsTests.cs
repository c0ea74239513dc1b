/*
 * Tests the model types: which settings make AcquisitionConfig.Validate throw, and how DeviceInfo
 * formats itself.
 */
using Pcie8586Probe.Models;

namespace Pcie8586Probe.Tests;

public sealed class ModelsTests
{
    [Theory]
    [InlineData(3, 100, AcquisitionMode.Continuous, 1, "ChannelCount")]
    [InlineData(8, 0, AcquisitionMode.Continuous, 1, "ClockDivider")]
    [InlineData(4, 1, AcquisitionMode.Finite, 0, "FiniteSamplesPerChannel")]
    [InlineData(4, 1, AcquisitionMode.Continuous, 0, null)]
    public void ValidateRejectsOnlyBadSettings(int channelCount, int divider, AcquisitionMode mode, long finiteCount, string? badParameter)
    {
        var config = new AcquisitionConfig(channelCount, InputRange.PlusMinus5V, divider, mode, finiteCount);

        Exception? error = Record.Exception(config.Validate);

        // A null expected parameter means Validate must not throw. Otherwise the error must be
        // exactly ArgumentOutOfRangeException naming that parameter.
        Assert.Equal(badParameter, error is null ? null : Assert.IsType<ArgumentOutOfRangeException>(error).ParamName);
    }

    [Theory]
    [InlineData(null, "L3 - card")]
    [InlineData(7, "L3/P7 - card")]
    public void DeviceInfoShowsThePhysicalIdWhenKnown(int? physicalId, string expected)
    {
        // The physical id is appended as "/P7" only when it is known.
        Assert.Equal(expected, new DeviceInfo(3, physicalId, "card", false).ToString());
    }
}
