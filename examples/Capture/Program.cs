/*
 * Runs one recording from the simulated card. Positional arguments override the default
 * acquisition settings. The first enumerated device is then opened and configured. Streamed blocks
 * feed both a history buffer and a recorder until the recorder hands back a finished recording,
 * which is written to disk. Argument and format errors print their message and return exit code 1.
 */
using System.Globalization;
using Pcie8586Probe.Acquisition;
using Pcie8586Probe.Hardware;
using Pcie8586Probe.Models;

// Usage: [outputDir=captures] [name=capture] [seconds=1] [channelCount] [clockDivider] [inputRange]
string Arg(int index, string fallback) => args.Length > index ? args[index] : fallback;

AcquisitionConfig defaults = AcquisitionConfig.Default;
string outputDir = Arg(0, "captures");
string name = Arg(1, "capture");
CancellationToken cancellationToken = CancellationToken.None;

try
{
    // Invariant culture makes "0.5" parse the same on every locale. The defaults below are
    // formatted the same way, so a missing argument parses back to its default.
    double seconds = double.Parse(Arg(2, "1"), CultureInfo.InvariantCulture);
    // The with expression copies the defaults and replaces only these three settings.
    AcquisitionConfig config = defaults with
    {
        ChannelCount = int.Parse(Arg(3, defaults.ChannelCount.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture),
        ClockDivider = int.Parse(Arg(4, defaults.ClockDivider.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture),
        InputRange = Enum.Parse<InputRange>(Arg(5, defaults.InputRange.ToString()))
    };

    using var digitizer = new SimulatedDigitizer();
    IReadOnlyList<DeviceInfo> devices = await digitizer.EnumerateDevicesAsync(cancellationToken);
    foreach (DeviceInfo device in devices)
    {
        Console.WriteLine(device);
    }

    await digitizer.OpenAsync(devices[0], cancellationToken);
    await digitizer.ConfigureAsync(config, cancellationToken);

    // The history covers the same number of seconds as the recording.
    var history = new RingHistoryBuffer(config.SampleRateHz, seconds);
    var recorder = new Recorder();
    // The recorder is started before the stream begins so the first block already counts toward
    // its target duration.
    recorder.Start(TimeSpan.FromSeconds(seconds), config.SampleRateHz);

    SampleBlock? recorded = null;
    int blockCount = 0;
    await foreach (SampleBlock block in digitizer.StartAcquisitionAsync(cancellationToken))
    {
        history.Add(block);
        recorded = recorder.Add(block);
        // Progress is printed once every fifth block.
        if (++blockCount % 5 == 0)
        {
            Console.WriteLine($"Progress: {recorder.Progress:P0}");
        }

        // Add returns a block only once the target is reached, so breaking here ends the
        // acquisition stream.
        if (recorded is not null)
        {
            break;
        }
    }

    await digitizer.StopAsync();
    await digitizer.CloseAsync();

    RecordingResult result = await WaveformWriter.WriteAsync(recorded!, outputDir, name, config.InputRange, cancellationToken);
    Console.WriteLine($"Binary: {result.BinaryPath}");
    Console.WriteLine($"Metadata: {result.MetadataPath}");
    Console.WriteLine($"Channels: {result.Block.ChannelCount}, samples per channel: {result.Block.SamplesPerChannel}, duration: {result.Duration.TotalSeconds} s");
    Console.WriteLine($"History: {history.SamplesPerChannel} samples per channel");
    return 0;
}
catch (Exception ex) when (ex is ArgumentException or FormatException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
