/*
 * Saves one block as a pair of files named from a cleaned-up name. The first is a binary file of
 * little-endian float32 volts, interleaved sample by sample across channels. The second is an
 * indented JSON file describing layout, rate, range and duration. Both paths are returned with the
 * block and its duration.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Pcie8586Probe.Models;

namespace Pcie8586Probe.Acquisition;

public static class WaveformWriter
{
    public static async Task<RecordingResult> WriteAsync(
        SampleBlock block,
        string outputDirectory,
        string name,
        InputRange range,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(outputDirectory);

        // Invalid file-name characters split the name, and the pieces are rejoined with
        // underscores, so "a/b" becomes "a_b". A name made only of such characters falls back to
        // "capture".
        string safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "capture";
        }

        string basePath = Path.Combine(outputDirectory, safeName);
        string binaryPath = basePath + ".bin";
        string metadataPath = basePath + ".json";

        // File.Create overwrites any existing file at this path. Each value is written as its own
        // 4-byte write.
        await using (FileStream stream = File.Create(binaryPath))
        {
            byte[] bytes = new byte[sizeof(float)];
            for (int sample = 0; sample < block.SamplesPerChannel; sample++)
            {
                for (int channel = 0; channel < block.ChannelCount; channel++)
                {
                    BinaryPrimitives.WriteSingleLittleEndian(bytes, (float)block.Channels[channel][sample]);
                    await stream.WriteAsync(bytes, cancellationToken);
                }
            }
        }

        // Duration is samples divided by rate, so 1000 samples at 2000 Hz gives 0.5 s.
        TimeSpan duration = TimeSpan.FromSeconds(block.SamplesPerChannel / block.SampleRateHz);
        var metadata = new
        {
            channelCount = block.ChannelCount,
            sampleRateHz = block.SampleRateHz,
            inputRange = range == InputRange.PlusMinus5V ? "5V" : "1V",
            samplesPerChannel = block.SamplesPerChannel,
            dataType = "float32",
            layout = "interleaved",
            unit = "volt",
            createdAt = DateTimeOffset.Now.ToString("O"),
            durationMs = duration.TotalMilliseconds
        };

        string json = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(metadataPath, json, cancellationToken);

        return new RecordingResult(block, basePath, binaryPath, metadataPath, duration);
    }
}
