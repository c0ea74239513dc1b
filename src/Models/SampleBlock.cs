/*
 * Holds a block of samples, one array per channel.
 */
namespace Pcie8586Probe.Models;

public sealed record SampleBlock(
    double[][] Channels,
    double SampleRateHz,
    long StartSampleIndex,
    DateTimeOffset Timestamp
)
{
    public int ChannelCount => Channels.Length;
    /// <summary>
    /// Counts from the first channel's array, and returns 0 when there are no channels.
    /// </summary>
    public int SamplesPerChannel => Channels.Length == 0 ? 0 : Channels[0].Length;
}
