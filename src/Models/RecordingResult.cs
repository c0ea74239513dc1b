/*
 * Bundles a recorded sample block with its saved file paths and elapsed duration.
 */
namespace Pcie8586Probe.Models;

public sealed record RecordingResult(
    SampleBlock Block,
    string BasePath,
    string BinaryPath,
    string MetadataPath,
    TimeSpan Duration
);
