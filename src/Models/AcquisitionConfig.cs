/*
 * Describes one acquisition setup and derives its sample rate by dividing a fixed base clock by
 * ClockDivider; construction checks nothing, so only Validate rejects bad values.
 */
namespace Pcie8586Probe.Models;

public sealed record AcquisitionConfig(
    int ChannelCount,
    InputRange InputRange,
    int ClockDivider,
    AcquisitionMode Mode,
    long FiniteSamplesPerChannel
)
{
    public const double BaseSampleRateHz = 100_000_000.0;

    public static AcquisitionConfig Default { get; } = new(
        ChannelCount: 1,
        InputRange: InputRange.PlusMinus5V,
        ClockDivider: 100,
        Mode: AcquisitionMode.Continuous,
        FiniteSamplesPerChannel: 10_000);

    /// <summary>
    /// With the default divider of 100, this gives 100,000,000 / 100 = 1,000,000 Hz.
    /// </summary>
    public double SampleRateHz => BaseSampleRateHz / ClockDivider;

    public void Validate()
    {
        if (ChannelCount is not 1 and not 2 and not 4 and not 8)
        {
            throw new ArgumentOutOfRangeException(nameof(ChannelCount), "Channel count must be 1, 2, 4, or 8.");
        }

        if (ClockDivider < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(ClockDivider), "Clock divider must be positive.");
        }

        // The sample count is checked only in Finite mode, so continuous configs may carry any
        // value.
        if (Mode == AcquisitionMode.Finite && FiniteSamplesPerChannel < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(FiniteSamplesPerChannel), "Finite sample count must be positive.");
        }
    }
}
