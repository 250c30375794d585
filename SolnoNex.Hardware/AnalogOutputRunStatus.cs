/*
 * Immutable value snapshot of an output run's sample counters and optional writer error text.
 */
namespace SolnoNex.Hardware;

public sealed record AnalogOutputRunStatus(
    long OutputSamples,
    long QueuedSamples,
    long Underflows,
    long Overflows,
    string? WriterError);
