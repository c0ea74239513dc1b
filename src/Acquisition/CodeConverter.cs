/*
 * Turns raw 16-bit converter codes into volts for the two supported input ranges. It also splits
 * an interleaved buffer of codes into one volts array per channel, converting each element with
 * the same per-sample formula.
 */
using Pcie8586Probe.Models;

namespace Pcie8586Probe.Acquisition;

public static class CodeConverter
{
    public static double CodeToVolts(ushort code, InputRange range)
    {
        // Code 0 maps to the negative end, and each step adds span / 65536. For ±5 V, code 32768
        // gives (0.152587890625 × 32768 − 5000) / 1000 = 0 V, and code 65535 gives about 4.99985
        // V, so the positive end is never reached.
        return range switch
        {
            InputRange.PlusMinus5V => ((10000.0 / 65536.0) * code - 5000.0) / 1000.0,
            InputRange.PlusMinus1V => ((2000.0 / 65536.0) * code - 1000.0) / 1000.0,
            _ => throw new ArgumentOutOfRangeException(nameof(range), range, null)
        };
    }

    public static double[][] Deinterleave(ReadOnlySpan<ushort> raw, int channelCount, InputRange range)
    {
        if (channelCount is not (1 or 2 or 4 or 8))
        {
            throw new ArgumentOutOfRangeException(nameof(channelCount), "Channel count must be 1, 2, 4, or 8.");
        }

        if (raw.Length % channelCount != 0)
        {
            throw new ArgumentException("Raw sample length must be divisible by channel count.", nameof(raw));
        }

        int samplesPerChannel = raw.Length / channelCount;
        var channels = new double[channelCount][];
        for (int channel = 0; channel < channelCount; channel++)
        {
            channels[channel] = new double[samplesPerChannel];
        }

        // Input is sample-major. For 2 channels, raw [a0, b0, a1, b1] puts a0 and a1 in channel 0
        // and b0 and b1 in channel 1.
        for (int sample = 0; sample < samplesPerChannel; sample++)
        {
            int sourceBase = sample * channelCount;
            for (int channel = 0; channel < channelCount; channel++)
            {
                channels[channel][sample] = CodeToVolts(raw[sourceBase + channel], range);
            }
        }

        return channels;
    }
}
