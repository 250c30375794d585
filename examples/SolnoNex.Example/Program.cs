// Connects to the first attached board, prints its identity and one dashboard snapshot, captures
// a short block from AI0 while AO0 repeats a sine, then counts DIO0 for a tenth of a second.
using SolnoNex;
using SolnoNex.Hardware;

await using var client = new SinglePointDeviceClient();
string serial = (await client.ListSerialNumbersAsync()).FirstOrDefault() ?? throw new IOException("No SolnoNex board is attached.");
Console.WriteLine(await client.ConnectAsync(default, serial));
Console.WriteLine(client.DacCalibrationStatus);

await client.SetAnalogOutputAsync(1, 2.5);
var snapshot = await client.ReadSnapshotAsync([new(0, "se"), new(1, "se"), new(2, "diff")]);
Console.WriteLine($"Snapshot: AI0 {snapshot.Analog[0]:0.000} V, AI1 {snapshot.Analog[1]:0.000} V, AI2-AI10 {snapshot.Analog[2]:0.000} V, digital {snapshot.Digital}, AO {string.Join(" / ", snapshot.Ao.Select(v => v.ToString("0.000")))} V");

await client.StartAnalogOutputAsync("AO0", "sine", "continuous", "onboard_repeat", 100_000, 1000, 100, 1, 4, 0.5, default);
var capture = await client.ReadAnalogAsync(new(0, "se"), 10_000, 1000, "finite", -10, 10);
await client.StopAnalogOutputAsync();
Console.WriteLine($"Capture: {capture.Samples.Length} samples at {capture.ActualRatePerChannel:N0} S/s, {capture.Samples.Min():0.000} to {capture.Samples.Max():0.000} V");

using var device = new Device(serial);
Check(Digital.ConfigureCounter(device.Handle, [DigitalLine.A0], [DigitalEdge.Rising]));
await Task.Delay(100);
Check(Digital.ReadCounter(device.Handle, [DigitalLine.A0], out var counts));
Console.WriteLine($"Counter DIO0: {counts[0]} rising edges");

static void Check(int status)
{
    if (status != 0) throw new SolnoNexException(status, Status.Message(status));
}
