/*
 * Collects acquired blocks into one recording of fixed length. Start sets a target count of
 * samples per channel. Add appends blocks until that total is reached, then returns the joined
 * data cut to exactly that length and stops accepting blocks. All state sits behind one lock, so
 * Progress and IsRecording can be read from another thread while blocks arrive.
 */
using Pcie8586Probe.Models;

namespace Pcie8586Probe.Acquisition;

public sealed class Recorder
{
    private readonly object _gate = new();
    private readonly List<SampleBlock> _blocks = [];
    private long _targetSamplesPerChannel;
    private bool _armed;
    private bool _completed;
    private double _sampleRateHz;

    public bool IsRecording
    {
        get
        {
            lock (_gate) return _armed && !_completed;
        }
    }

    public double Progress
    {
        get
        {
            lock (_gate)
            {
                if (_targetSamplesPerChannel <= 0)
                {
                    return 0;
                }

                long collected = _blocks.Sum(block => (long)block.SamplesPerChannel);
                return Math.Clamp(collected / (double)_targetSamplesPerChannel, 0.0, 1.0);
            }
        }
    }

    public void Start(TimeSpan duration, double sampleRateHz)
    {
        if (duration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(duration));
        if (sampleRateHz <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRateHz));

        lock (_gate)
        {
            _blocks.Clear();
            _sampleRateHz = sampleRateHz;
            // For example, 1 s at 1000 Hz gives a target of 1000 samples per channel. A duration
            // that rounds to zero samples is raised to 1.
            _targetSamplesPerChannel = Math.Max(1, (long)Math.Round(sampleRateHz * duration.TotalSeconds));
            _armed = true;
            _completed = false;
        }
    }

    public SampleBlock? Add(SampleBlock block)
    {
        lock (_gate)
        {
            if (!_armed || _completed)
            {
                return null;
            }

            _blocks.Add(block);
            long collected = _blocks.Sum(item => (long)item.SamplesPerChannel);
            if (collected < _targetSamplesPerChannel)
            {
                return null;
            }

            _completed = true;
            _armed = false;
            SampleBlock accumulated = SampleBlockAssembler.Concat(_blocks);
            // The last block can overshoot the target, so the joined data is trimmed. The rate
            // passed to Start replaces the one copied from the first block.
            return SampleBlockAssembler.Slice(accumulated, 0, (int)_targetSamplesPerChannel) with { SampleRateHz = _sampleRateHz };
        }
    }
}
