/*
 * Immutable records for device snapshots, analog input requests with JSON property names, and
 * analog captures with optional configuration text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolnoNex.Hardware;

public sealed record DeviceSnapshot(double[] Analog, int Digital, double[] Ao);

public sealed record AnalogInputRequest([property: JsonPropertyName("channel")] int Channel, [property: JsonPropertyName("mode")] string Mode);
public sealed record AnalogCapture(double[] Samples, double ActualRatePerChannel, string Configuration = "");
