/*
 * Keeps a rolling history of recent blocks, capped by a count of samples per channel, and drops
 * whole blocks from the front once the cap is exceeded. Snapshot copies the kept blocks into one
 * joined block under the lock. Slice then cuts from that copy by position within the history.
 */
using Pcie8586Probe.Models;

namespace Pcie8586Probe.Acquisition;

public sealed class RingHistoryBuffer
{
    private readonly object _gate = new();
    private readonly Queue<SampleBlock> _blocks = [];
    private readonly long _maxSamplesPerChannel;
    private long _samplesPerChannel;

    public RingHistoryBuffer(double sampleRateHz, double seconds, int maxBytes = 500 * 1024 * 1024)
    {
        if (sampleRateHz <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRateHz));
        if (seconds <= 0) throw new ArgumentOutOfRangeException(nameof(seconds));

        long preferred = (long)Math.Ceiling(sampleRateHz * seconds);
        // The memory cap assumes 8 channels of doubles, so each sample costs 64 bytes. The default
        // of 500 MiB gives 524288000 / 64 = 8192000 samples per channel.
        long byMemoryLimit = Math.Max(1, maxBytes / (sizeof(double) * 8L));
        _maxSamplesPerChannel = Math.Max(1, Math.Min(preferred, byMemoryLimit));
    }

    public long SamplesPerChannel
    {
        get
        {
            lock (_gate) return _samplesPerChannel;
        }
    }

    public void Add(SampleBlock block)
    {
        if (block.SamplesPerChannel == 0)
        {
            return;
        }

        lock (_gate)
        {
            _blocks.Enqueue(block);
            _samplesPerChannel += block.SamplesPerChannel;

            // Only whole blocks are dropped, so the total can end below the cap. A single block
            // larger than the cap empties the queue entirely.
            while (_samplesPerChannel > _maxSamplesPerChannel && _blocks.Count > 0)
            {
                SampleBlock removed = _blocks.Dequeue();
                _samplesPerChannel -= removed.SamplesPerChannel;
            }
        }
    }

    public SampleBlock? Snapshot()
    {
        lock (_gate)
        {
            if (_blocks.Count == 0)
            {
                return null;
            }

            return SampleBlockAssembler.Concat(_blocks);
        }
    }

    public SampleBlock? Slice(long startInclusive, long endExclusive)
    {
        if (startInclusive < 0 || endExclusive <= startInclusive)
        {
            return null;
        }

        SampleBlock? snapshot = Snapshot();
        if (snapshot == null || startInclusive >= snapshot.SamplesPerChannel)
        {
            return null;
        }

        // Positions count from the oldest kept block, not from StartSampleIndex. An end past the
        // history is cut to its length.
        long safeEnd = Math.Min(endExclusive, snapshot.SamplesPerChannel);
        return SampleBlockAssembler.Slice(snapshot, (int)startInclusive, (int)(safeEnd - startInclusive));
    }
}
