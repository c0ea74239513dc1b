/*
 * Produces synthetic acquisition data by summing sine tones, encoding them as 16-bit codes, and
 * decoding them back through CodeConverter. OpenAsync resets the running sample index, and
 * ConfigureAsync stores a validated setting. The stream then yields blocks paced near real time
 * until cancelled, or until the finite sample count is reached.
 */
using System.Runtime.CompilerServices;
using Pcie8586Probe.Acquisition;
using Pcie8586Probe.Models;

namespace Pcie8586Probe.Hardware;

public sealed class SimulatedDigitizer : IDigitizer
{
    private AcquisitionConfig _config = AcquisitionConfig.Default;
    private bool _isOpen;
    /// <summary>
    /// This counts across every stream since OpenAsync, so a new stream continues the waveform
    /// where the last one ended. The finite count restarts at zero per stream.
    /// </summary>
    private long _nextSampleIndex;

    public bool IsOpen => _isOpen;

    public ValueTask<IReadOnlyList<DeviceInfo>> EnumerateDevicesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<DeviceInfo> devices = new[]
        {
            new DeviceInfo(0, 0, "模拟 PCIe8586M 采集卡", true)
        };

        return ValueTask.FromResult(devices);
    }

    public ValueTask OpenAsync(DeviceInfo device, CancellationToken cancellationToken)
    {
        _isOpen = true;
        _nextSampleIndex = 0;
        return ValueTask.CompletedTask;
    }

    public ValueTask ConfigureAsync(AcquisitionConfig config, CancellationToken cancellationToken)
    {
        config.Validate();
        _config = config;
        return ValueTask.CompletedTask;
    }

    public async IAsyncEnumerable<SampleBlock> StartAcquisitionAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // As this is an async iterator, the check runs on the first MoveNextAsync, not when
        // StartAcquisitionAsync is called.
        if (!_isOpen)
        {
            throw new InvalidOperationException("Device is not open.");
        }

        double sampleRate = _config.SampleRateHz;
        // This aims at about 30 blocks per second, held between 128 and 8192 samples. For example,
        // 100 kHz gives 3333, and 1 MHz is capped at 8192.
        int samplesPerYield = (int)Math.Clamp(sampleRate / 30, 128, 8192);
        long produced = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            long samplesRemaining = _config.Mode == AcquisitionMode.Finite
                ? _config.FiniteSamplesPerChannel - produced
                : long.MaxValue;

            if (samplesRemaining <= 0)
            {
                yield break;
            }

            int count = (int)Math.Min(samplesPerYield, samplesRemaining);
            ushort[] raw = GenerateRaw(count, _config.ChannelCount, sampleRate, _nextSampleIndex, _config.InputRange);
            double[][] channels = CodeConverter.Deinterleave(raw, _config.ChannelCount, _config.InputRange);
            var block = new SampleBlock(channels, sampleRate, _nextSampleIndex, DateTimeOffset.Now);
            _nextSampleIndex += count;
            produced += count;
            yield return block;

            // Waits for the block's real-time length, held between 1 and 50 ms; 3333 samples at
            // 100 kHz give 33.33 ms. Cancellation during this wait throws
            // OperationCanceledException out of the enumeration.
            double delayMilliseconds = Math.Clamp(count / sampleRate * 1000.0, 1, 50);
            await Task.Delay(TimeSpan.FromMilliseconds(delayMilliseconds), cancellationToken);
        }
    }

    public ValueTask StopAsync()
    {
        return ValueTask.CompletedTask;
    }

    public ValueTask CloseAsync()
    {
        _isOpen = false;
        return ValueTask.CompletedTask;
    }

    public void Dispose()
    {
        _isOpen = false;
    }

    private static ushort[] GenerateRaw(int samplesPerChannel, int channelCount, double sampleRate, long startSample, InputRange range)
    {
        var raw = new ushort[samplesPerChannel * channelCount];
        double amplitude = range == InputRange.PlusMinus5V ? 5.0 : 1.0;

        for (int sample = 0; sample < samplesPerChannel; sample++)
        {
            long absolute = startSample + sample;
            double time = absolute / sampleRate;
            for (int channel = 0; channel < channelCount; channel++)
            {
                // Channel n carries a tone at 250·(n+1) Hz at 65% of range, plus a 15% tone at
                // 0.31 of that frequency and a 1% tone at 97+13n Hz. The sum peaks at 0.81 of the
                // range.
                double frequency = 250.0 * (channel + 1);
                double main = Math.Sin(2 * Math.PI * frequency * time);
                double harmonic = 0.15 * Math.Sin(2 * Math.PI * frequency * 0.31 * time + channel);
                double noise = 0.01 * Math.Sin(2 * Math.PI * (97 + channel * 13) * time);
                double volts = Math.Clamp((main * 0.65 + harmonic + noise) * amplitude, -amplitude, amplitude);
                raw[sample * channelCount + channel] = VoltsToCode(volts, range);
            }
        }

        return raw;
    }

    private static ushort VoltsToCode(double volts, InputRange range)
    {
        double fullScale = range == InputRange.PlusMinus5V ? 10.0 : 2.0;
        double min = range == InputRange.PlusMinus5V ? -5.0 : -1.0;
        double normalized = (volts - min) / fullScale;
        // This inverts CodeToVolts: 0 V on ±5 V gives 0.5 × 65536 = 32768. The top of the range
        // would round to 65536, so it is clamped to 65535.
        return (ushort)Math.Clamp(Math.Round(normalized * 65536), 0, 65535);
    }
}
