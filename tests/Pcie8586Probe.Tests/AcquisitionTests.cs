/*
 * Unit tests for the acquisition layer. They cover turning raw 16-bit codes into volts, splitting
 * interleaved samples into channels, joining and slicing sample blocks, and the rolling history
 * buffer. They also cover the recorder fed from the simulated card and the writer that saves
 * float32 samples plus JSON metadata. The writer test removes its temporary folder in a finally
 * block.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Pcie8586Probe.Acquisition;
using Pcie8586Probe.Hardware;
using Pcie8586Probe.Models;

namespace Pcie8586Probe.Tests;

public sealed class AcquisitionTests
{
    private static readonly DateTimeOffset Time = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    /// <summary>
    /// Every helper block runs at 1000 Hz, and its timestamp is offset by as many seconds as its
    /// start sample index, so timestamps differ between blocks.
    /// </summary>
    private static SampleBlock Block(long start, params double[][] channels) => new(channels, 1000, start, Time.AddSeconds(start));

    [Theory]
    [InlineData(0, InputRange.PlusMinus5V, -5.0)]
    [InlineData(32768, InputRange.PlusMinus5V, 0.0)]
    [InlineData(65535, InputRange.PlusMinus5V, 4.99985)]
    [InlineData(0, InputRange.PlusMinus1V, -1.0)]
    [InlineData(32768, InputRange.PlusMinus1V, 0.0)]
    [InlineData(65535, InputRange.PlusMinus1V, 0.99997)]
    public void CodeToVoltsSpansTheRange(int code, InputRange range, double volts)
    {
        // The code spans the full range: 0 maps to minus the range and 32768 to zero. 65535 sits
        // one step below plus the range: for ±5 V a step is 10/65536 ≈ 0.000153, giving 4.99985 at
        // five decimals.
        Assert.Equal(volts, CodeConverter.CodeToVolts((ushort)code, range), 5);
    }

    [Fact]
    public void DeinterleaveSplitsSamplesIntoChannels()
    {
        // Codes alternate channel 0 and channel 1, so channel 0 gets 0 and 32768 (−5 V, 0 V) and
        // channel 1 gets 65535 and 0.
        double[][] channels = CodeConverter.Deinterleave(new ushort[] { 0, 65535, 32768, 0 }, 2, InputRange.PlusMinus5V);

        Assert.Equal(new[] { -5.0, 0.0 }, channels[0]);
        Assert.Equal(new[] { CodeConverter.CodeToVolts(65535, InputRange.PlusMinus5V), -5.0 }, channels[1]);
    }

    [Fact]
    public void CodeConverterRejectsBadInput()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => CodeConverter.CodeToVolts(0, (InputRange)9));
        // Three codes divide evenly over three channels, so this rejection comes from the channel
        // count itself.
        Assert.Throws<ArgumentOutOfRangeException>(() => CodeConverter.Deinterleave(new ushort[3], 3, InputRange.PlusMinus5V));
        // Three codes cannot be split evenly over two channels.
        Assert.Throws<ArgumentException>(() => CodeConverter.Deinterleave(new ushort[3], 2, InputRange.PlusMinus5V));
    }

    [Fact]
    public void AssemblerJoinsInOrderAndSlicesFromStart()
    {
        SampleBlock first = Block(1000, [1, 2], [10, 20]);
        // The second block's rate is changed to 5. The joined block still reports the first
        // block's rate, start index and timestamp.
        SampleBlock joined = SampleBlockAssembler.Concat([first, Block(1002, [3], [30]) with { SampleRateHz = 5 }]);

        Assert.Equal(new double[] { 1, 2, 3 }, joined.Channels[0]);
        Assert.Equal(new double[] { 10, 20, 30 }, joined.Channels[1]);
        Assert.Equal((first.SampleRateHz, first.StartSampleIndex, first.Timestamp), (joined.SampleRateHz, joined.StartSampleIndex, joined.Timestamp));

        // Offset 1 and count 2 give start index 1000 + 1 = 1001 and samples 20, 30.
        SampleBlock slice = SampleBlockAssembler.Slice(joined, 1, 2);
        Assert.Equal(1001, slice.StartSampleIndex);
        Assert.Equal(new double[] { 20, 30 }, slice.Channels[1]);
    }

    [Fact]
    public void AssemblerRejectsBadInput()
    {
        SampleBlock block = Block(0, [1, 2]);

        Assert.Throws<ArgumentException>(() => SampleBlockAssembler.Concat([]));
        // Joining a one-channel block with a two-channel block is an invalid operation.
        Assert.Throws<InvalidOperationException>(() => SampleBlockAssembler.Concat([block, Block(2, [3], [4])]));
        Assert.Throws<ArgumentOutOfRangeException>(() => SampleBlockAssembler.Slice(block, -1, 1));
        // Offset 1 plus count 2 runs past the block's two samples.
        Assert.Throws<ArgumentOutOfRangeException>(() => SampleBlockAssembler.Slice(block, 1, 2));
    }

    [Fact]
    public void HistoryDropsWholeOldestBlocksAndSlicesFromItsStart()
    {
        // Capacity is 10 Hz × 1 s = 10 samples. Blocks of 4, 4, 0 and 4 samples total 12, so the
        // whole first block is dropped, leaving 8 rather than trimming to 10.
        var history = new RingHistoryBuffer(sampleRateHz: 10, seconds: 1);
        history.Add(Block(0, [0, 1, 2, 3]));
        history.Add(Block(4, [4, 5, 6, 7]));
        history.Add(Block(8, []));
        history.Add(Block(8, [8, 9, 10, 11]));

        Assert.Equal(8, history.SamplesPerChannel);
        // The offset counts from the history's first kept sample (index 4), so offset 2 starts at
        // index 6. The oversized count of 100 is cut to the 6 samples left.
        SampleBlock slice = history.Slice(2, 100)!;
        Assert.Equal(new double[] { 6, 7, 8, 9, 10, 11 }, slice.Channels[0]);
        Assert.Equal(6, slice.StartSampleIndex);
        // Offset 8 lies past the end of the kept 8 samples, so Slice returns null.
        Assert.Null(history.Slice(8, 9));
    }

    [Fact]
    public async Task RecorderReturnsExactlyTheTargetFromTheSimulatedCard()
    {
        using var digitizer = new SimulatedDigitizer();
        await digitizer.OpenAsync((await digitizer.EnumerateDevicesAsync(CancellationToken.None))[0], CancellationToken.None);
        await digitizer.ConfigureAsync(AcquisitionConfig.Default with { ClockDivider = 1000 }, CancellationToken.None);
        var recorder = new Recorder();
        SampleBlock? recorded = null;

        await foreach (SampleBlock block in digitizer.StartAcquisitionAsync(CancellationToken.None))
        {
            if (block.StartSampleIndex == 0)
            {
                // Before Start, Add ignores blocks and returns null, so this first block is not
                // recorded.
                Assert.Null(recorder.Add(block));
                recorder.Start(TimeSpan.FromSeconds(0.1), 50_000);
                Assert.True(recorder.IsRecording);
                Assert.Equal(0, recorder.Progress);
                continue;
            }

            // Recording starts with the block after the first, so the expected start index 3333 is
            // the first block's length per channel.
            recorded = recorder.Add(block);
            if (recorded is not null)
            {
                // Once a recording is returned, the recorder stops and further blocks give null.
                Assert.Null(recorder.Add(block));
                break;
            }
        }

        // The target of 0.1 s × 50 000 Hz gives exactly 5000 samples, even when block boundaries
        // do not line up with it.
        Assert.Equal(5000, recorded!.SamplesPerChannel);
        Assert.Equal(50_000, recorded.SampleRateHz);
        Assert.Equal(3333, recorded.StartSampleIndex);
        Assert.False(recorder.IsRecording);
        Assert.Equal(1, recorder.Progress);
    }

    [Theory]
    [InlineData(0, 100)]
    [InlineData(1, 0)]
    public void RecorderStartRejectsNonPositiveDurationOrRate(double seconds, double rate)
    {
        // A zero duration or a zero sample rate is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => new Recorder().Start(TimeSpan.FromSeconds(seconds), rate));
    }

    [Theory]
    [InlineData("a/b", "a_b")]
    [InlineData("/", "capture")]
    public async Task WriterSavesInterleavedFloatsAndMetadata(string name, string savedName)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            SampleBlock block = Block(0, [0.5, -1.25, 0.1], [2, 3, -4]);
            RecordingResult result = await WaveformWriter.WriteAsync(block, folder, name, InputRange.PlusMinus1V, CancellationToken.None);

            Assert.Equal(Path.Combine(folder, savedName + ".bin"), result.BinaryPath);
            byte[] bytes = await File.ReadAllBytesAsync(result.BinaryPath);
            // 3 samples × 2 channels × 4 bytes per float32 value.
            Assert.Equal(3 * 2 * 4, bytes.Length);
            float[] values = Enumerable.Range(0, 6).Select(i => BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 4))).ToArray();
            // Values are stored sample by sample, channel 0 then channel 1, as little-endian
            // floats.
            Assert.Equal(new[] { 0.5f, 2f, -1.25f, 3f, 0.1f, -4f }, values);

            using JsonDocument json = JsonDocument.Parse(await File.ReadAllTextAsync(result.MetadataPath));
            JsonElement root = json.RootElement;
            Assert.Equal(2, root.GetProperty("channelCount").GetInt32());
            Assert.Equal(1000, root.GetProperty("sampleRateHz").GetDouble());
            Assert.Equal("1V", root.GetProperty("inputRange").GetString());
            Assert.Equal(3, root.GetProperty("samplesPerChannel").GetInt32());
            Assert.Equal(("float32", "interleaved", "volt"), (root.GetProperty("dataType").GetString(), root.GetProperty("layout").GetString(), root.GetProperty("unit").GetString()));
            // 3 samples at 1000 Hz last 3 ms.
            Assert.Equal(3, root.GetProperty("durationMs").GetDouble());
            Assert.True(root.TryGetProperty("createdAt", out _));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
