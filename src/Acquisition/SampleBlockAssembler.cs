/*
 * Joins blocks end to end and cuts ranges out of a block. Both operations copy into newly
 * allocated per-channel arrays, so the result holds no array of its inputs. Recorder and
 * RingHistoryBuffer build their outputs with these two operations.
 */
using Pcie8586Probe.Models;

namespace Pcie8586Probe.Acquisition;

public static class SampleBlockAssembler
{
    public static SampleBlock Concat(IEnumerable<SampleBlock> blocks)
    {
        var list = blocks.ToList();
        if (list.Count == 0)
        {
            throw new ArgumentException("At least one block is required.", nameof(blocks));
        }

        SampleBlock first = list[0];
        int channelCount = first.ChannelCount;
        int totalSamples = list.Sum(block => block.SamplesPerChannel);
        var channels = new double[channelCount][];

        for (int channel = 0; channel < channelCount; channel++)
        {
            channels[channel] = new double[totalSamples];
            int offset = 0;
            foreach (SampleBlock block in list)
            {
                // The check runs inside the copy loop, so a mismatched block is found only when it
                // is reached, after earlier blocks were copied.
                if (block.ChannelCount != channelCount)
                {
                    throw new InvalidOperationException("All sample blocks must have the same channel count.");
                }

                Array.Copy(block.Channels[channel], 0, channels[channel], offset, block.SamplesPerChannel);
                offset += block.SamplesPerChannel;
            }
        }

        // Rate, start index and timestamp come from the first block only. Gaps between the inputs'
        // start indices are not checked.
        return new SampleBlock(channels, first.SampleRateHz, first.StartSampleIndex, first.Timestamp);
    }

    public static SampleBlock Slice(SampleBlock block, int start, int count)
    {
        if (start < 0 || count < 0 || start + count > block.SamplesPerChannel)
        {
            throw new ArgumentOutOfRangeException(nameof(start));
        }

        var channels = new double[block.ChannelCount][];
        for (int channel = 0; channel < block.ChannelCount; channel++)
        {
            channels[channel] = new double[count];
            Array.Copy(block.Channels[channel], start, channels[channel], 0, count);
        }

        // The start index moves forward by start, so a slice at 10 of a block starting at 1000
        // reports 1010.
        return new SampleBlock(channels, block.SampleRateHz, block.StartSampleIndex + start, block.Timestamp);
    }
}
