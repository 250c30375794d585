/*
 * Persisted application settings, holding recording options that may be absent.
 */
using System.Text.Json;
using SolnoNex.Core;

namespace SolnoNex.App;

public sealed record AppSettings(
    RecordingOptions? Recording = null);
