/*
 * Wraps one data-acquisition device handle for async callers. Every SDK or command call that
 * touches shared state runs on the thread pool through Call, which serializes access with a
 * single-slot semaphore. ConnectAsync sets the connection state: the device, the key of the
 * running input scan and the measured rate. DisconnectAsync or EnterBootloaderAsync clears it, and
 * most methods throw InvalidOperationException through Connected when nothing is open. Analog
 * input keeps a scan running between captures with identical settings, and single-point reads stop
 * it first. Analog output always stops any previous generation, then either repeats a buffer
 * onboard, streams a finite block, or hands continuous streaming to a background writer that
 * StopAnalogOutputAsync cancels and awaits.
 */
using System.Buffers.Binary; using System.Diagnostics; using SolnoNex.Core;
namespace SolnoNex.Hardware;
public sealed class SinglePointDeviceClient(Func<string,Device> open,Func<string[]> serials):IAsyncDisposable
{
 /// <summary>
 /// activeScan holds the settings key of the input scan currently running, or null when none is;
 /// actualRate is the rate returned by the last ConfigureAI and is reported with every capture
 /// taken from that scan.
 /// </summary>
 private readonly Func<string,Device> openDevice=open;private readonly Func<string[]> enumerate=serials;private Device? sdk;private string?activeScan;private double actualRate;
 /// <summary>
 /// State of the continuous streaming writer; writerError keeps the message of the last background
 /// write failure until the next successful output start clears it, so StopAnalogOutputAsync can
 /// report it.
 /// </summary>
 private CancellationTokenSource? writerStop;private Task?writer;private string?writerError;
 public string? SerialNumber{get;private set;}
 public string DacCalibrationStatus{get;private set;}="Not connected";
 public SinglePointDeviceClient():this(s=>new(s),Device.SerialNumbers){}
 /// <summary>
 /// Static and independent of any open connection; a result that is not accepted becomes an
 /// IOException.
 /// </summary>
 public static async Task UploadFirmwareAsync(string packagePath,IProgress<int>? progress=null,CancellationToken ct=default,Action<string>? log=null,string?serial=null){
  var result=await FirmwareUpload.UploadAsync(packagePath,serial,progress,ct,log);
  if(!result.Accepted)throw new IOException("Installation was not acknowledged by the bootloader.");
 }
 private readonly SemaphoreSlim gate=new(1,1);
 private Device Connected=>sdk??throw new InvalidOperationException("Device is not connected.");
 /// <summary>
 /// Forgets the open device and what ConnectAsync recorded; callers dispose the device themselves.
 /// </summary>
 private void ClearConnection(){sdk=null;activeScan=null;SerialNumber=null;DacCalibrationStatus="Not connected";}
 /// <summary>
 /// Cancellation is checked while waiting for the gate and just before the action starts; once the
 /// action runs it always completes and the gate is released, because Task.Run gets
 /// CancellationToken.None.
 /// </summary>
 private async Task<T>Call<T>(Func<T>action,CancellationToken ct=default){
  await gate.WaitAsync(ct);
  try{return await Task.Run(()=>{ct.ThrowIfCancellationRequested();return action();},CancellationToken.None);}finally{gate.Release();}
 }
 /// <summary>
 /// Checked cast, so a negative channel, bank, rate or value throws OverflowException before
 /// reaching the SDK.
 /// </summary>
 private static uint Unsigned(int value)=>checked((uint)value);
 private static uint Number(byte[]b,int offset)=>BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(offset));
 private static string Text(byte[]b,int start,int count)=>System.Text.Encoding.ASCII.GetString(b,start,count).Split('\0')[0];
 /// <summary>
 /// Unpacks a version from one word, for example 0x00020305 gives "2.3.5".
 /// </summary>
 private static string Version(uint value)=>$"{value>>16}.{(value>>8)&255}.{value&255}";
 private static uint Mode(AnalogInputRequest input)=>input.Mode.ToLowerInvariant()switch{"se"=>0u,"diff"=>1u,_=>throw new ArgumentException("Input mode must be SE or DIFF.")};
 /// <summary>
 /// Differential allows channels 0..7 mapped as is; single-ended allows 0..15 offset by 8, so SE
 /// channel 3 becomes AIChannel value 11.
 /// </summary>
 private static AIChannel InputChannel(AnalogInputRequest input){bool diff=Mode(input)==1;if(input.Channel<0||input.Channel>=(diff?8:16))throw new ArgumentException("Invalid AI channel for the selected input configuration.");return (AIChannel)(input.Channel+(diff?0:8));}
 /// <summary>
 /// Both helpers run from cancellation callbacks, where an exception would surface from the code
 /// calling Cancel, so failures are dropped.
 /// </summary>
 private static void CancelAI(Device device){try{DesktopSdkOperations.StopAI(device);}catch(Exception){}}
 private static void CancelAO(Device device){try{DesktopSdkOperations.StopAO(device);}catch(Exception){}}
 public Task<string[]>ListSerialNumbersAsync(CancellationToken ct=default)=>Call(enumerate,ct);
 public Task<string>ConnectAsync(CancellationToken ct=default,string?serial=null)=>Call(()=>{
  if(sdk is not null)throw new InvalidOperationException("Already connected.");
  // With no serial given, exactly one enumerated device must be present; zero or several both
  // throw.
  if(serial is null){var found=enumerate();if(found.Length!=1)throw new IOException("Select exactly one connected SolnoNex device.");serial=found[0];}var device=openDevice(serial);
  try{
   var info=Text(device.Command(1),0,59);var statuses=new List<string>();
   // Each output's coefficient reply must be at least 18 bytes, with byte 0 equal to 2 and byte 1
   // a 0/1 calibrated flag.
   for(byte output=0;output<2;output++){var response=device.Command(122,[output]);if(response.Length<18||response[0]!=2||response[1]>1)throw new IOException("Unsupported AO coefficient response.");statuses.Add($"AO{output}: {(response[1]==1?"Calibrated":"Uncalibrated (voltage operations unavailable)")}");}
   // State is committed only after both outputs pass, and any failure disposes the freshly opened
   // device, so a failed connect leaves the client disconnected.
   DacCalibrationStatus=string.Join(" | ",statuses);SerialNumber=serial;sdk=device;return info;
  }catch{device.Dispose();throw;}
 },ct);
 /// <summary>
 /// The key is cleared in finally even if the stop throws, so the next capture always reconfigures.
 /// </summary>
 private void StopScan(){if(activeScan is null)return;try{DesktopSdkOperations.StopAI(Connected);}finally{activeScan=null;}}
 public async Task<DeviceSnapshot>ReadSnapshotAsync(IReadOnlyList<AnalogInputRequest> inputs,CancellationToken ct=default){
  var values=new double[inputs.Count];
  // Each channel is read in its own gated call with a yield between, letting other queued callers
  // interleave; any running scan is stopped first.
  for(int i=0;i<inputs.Count;i++){var input=inputs[i];values[i]=await Call(()=>{StopScan();return DesktopSdkOperations.ReadSingle(Connected,[InputChannel(input)])[0];},ct);await Task.Yield();}
  // An empty input list still reads the digital bank and both outputs' estimated voltages.
  return await Call(()=>new DeviceSnapshot(values,(int)DesktopSdkOperations.ReadDIO(Connected),DesktopSdkOperations.GetAOStatus(Connected,AllOutputs).EstimatedVolts),ct);
 }
 public async Task<AnalogCapture>ReadAnalogAsync(AnalogInputRequest input,int ratePerChannel,int samplesPerChannel,string acquisitionMode,double minimumVoltage,double maximumVoltage,CancellationToken ct=default){
  // The voltage window must lie within ±10 V single-ended or ±20 V differential.
  uint mode=Mode(input);int range=mode==1?20:10;
  if(samplesPerChannel<=0||samplesPerChannel>16000000||ratePerChannel<=0||!double.IsFinite(minimumVoltage)||!double.IsFinite(maximumVoltage)||minimumVoltage>=maximumVoltage||minimumVoltage<-range||maximumVoltage>range)throw new ArgumentException("Invalid capture rate, sample count, or voltage range.");
  bool finite=acquisitionMode.Equals("finite",StringComparison.OrdinalIgnoreCase);
  if(!finite&&!acquisitionMode.Equals("continuous",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Unknown acquisition mode.");
  // An identical key reuses the running scan, so repeated continuous captures keep reading the
  // same stream without a restart.
  string key=$"{input.Channel}/{mode}/{ratePerChannel}/{samplesPerChannel}/{finite}/{minimumVoltage}/{maximumVoltage}";
  await Call(()=>{if(activeScan!=key){StopScan();actualRate=DesktopSdkOperations.ConfigureAI(Connected,[InputChannel(input)],Unsigned(ratePerChannel),finite?AcquisitionMode.Finite:AcquisitionMode.Continuous,finite?Unsigned(samplesPerChannel):0u);DesktopSdkOperations.StartAI(Connected);activeScan=key;}return 0;},ct);
  // Reading happens outside the gate on a captured device; the registration stops acquisition so a
  // ReadAI blocked on data returns when ct fires.
  var captureDevice=Connected;using var cancelRead=ct.Register(()=>CancelAI(captureDevice));try{
   var samples=new double[samplesPerChannel];int offset=0;
   // Reads at most 4096 samples per pass, so 10000 samples take blocks of 4096, 4096 and 1808; an
   // empty block means the stream ended and throws.
   while(offset<samples.Length){ct.ThrowIfCancellationRequested();var block=await Task.Run(()=>DesktopSdkOperations.ReadAI(captureDevice,Math.Min(4096,samples.Length-offset)),ct);ct.ThrowIfCancellationRequested();if(block.SamplesReadPerChannel==0)throw new IOException("ADC stream ended before the requested capture completed.");Array.Copy(block.Volts,0,samples,offset,block.Volts.Length);offset+=block.Volts.Length;}
   // Finite scans are stopped after the read; continuous scans stay running for the next capture
   // with the same key.
   var result=new AnalogCapture(samples,actualRate,"Native SDK · hardware calibration + host complement gain");if(finite)await Call(()=>{StopScan();return 0;});return result;
  }catch{await Call(()=>{StopScan();return 0;});ct.ThrowIfCancellationRequested();throw;}
 }
 /// <summary>
 /// Stops acquisition on an open board outside the gate, then clears the scan key under it.
 /// </summary>
 public async Task<int>ResetAnalogInputAsync(CancellationToken ct=default){await Task.Run(()=>{if(sdk is {} device)DesktopSdkOperations.StopAI(device);},ct);return await Call(()=>{activeScan=null;return 0;},ct);}
 /// <summary>
 /// Fixed reply layout: words at 0, 4, 8 and 20, a dotted version from bytes 12 to 14, a byte at
 /// 15, four characters at 16 and a byte at 24.
 /// </summary>
 public Task<FirmwareInfo>GetFirmwareInfoAsync(CancellationToken ct=default)=>Call(()=>{var b=Connected.Command(112);return new FirmwareInfo(Number(b,0),$"{b[12]}.{b[13]}.{b[14]}",Number(b,4),Number(b,8),b[15],Text(b,16,4),Number(b,20),b[24]);},ct);
 public Task<string>GetCalibrationInfoAsync(CancellationToken ct=default)=>Call(()=>{
  // Byte 0 selects the active source (0 to 2), and bytes 2 and 3 flag the factory and field banks
  // as valid.
  var b=Connected.Command(120);byte active=b[0];if(active>2)throw new IOException("Invalid calibration source.");
  string[]name={"Uncalibrated","Factory calibration active","Field calibration active"};var lines=new System.Text.StringBuilder(name[active]);lines.AppendLine();
  for(byte bank=1;bank<=2;bank++){bool valid=b[1+bank]!=0;lines.AppendLine();lines.AppendLine($"{(bank==1?"Factory":"Field")} — {(valid?"Valid":"Unavailable / invalid")}{(active==bank?" (active)":string.Empty)}");if(!valid)continue;
  // A valid bank's 144-byte record is fetched as three 48-byte pieces, each requested by offset
  // and bank.
  var details=new byte[144];foreach(byte offset in new byte[]{0,48,96})Array.Copy(Connected.Command(118,[offset,bank]),0,details,offset,48);
  lines.AppendLine($"Date (UTC): {DateTimeOffset.FromUnixTimeSeconds(Number(details,0)):O}");lines.AppendLine($"Procedure: {Version(Number(details,8))}");lines.AppendLine($"Firmware at calibration: {Version(Number(details,4))}");
  // The temperature label depends on the firmware-at-calibration word read at offset 4, compared
  // against a fixed packed value.
  string prefix=Number(details,4)>=0x0001012Au?"ADC":"MCU";
  // Temperatures are signed thousandths, so 23456 prints 23.456; int.MinValue marks a missing
  // reading.
  foreach(var (offset,label)in new[]{(12,prefix+" start °C"),(16,prefix+" end °C")}){int value=(int)Number(details,offset);lines.AppendLine($"{label}: {(value==int.MinValue?"Unavailable":(value/1000.0).ToString("F3"))}");}
  lines.AppendLine($"Equipment: {Text(details,20,32)}");}
  lines.AppendLine();lines.AppendLine("Defaults — "+( active==0?"Uncalibrated — default values active":"Standby"));return lines.ToString();
 },ct);
 /// <summary>
 /// Output and input are stopped before command 113, and the handle is then disposed, because the
 /// device leaves normal operation.
 /// </summary>
 public async Task EnterBootloaderAsync(CancellationToken ct=default){await StopAnalogOutputAsync(ct);await ResetAnalogInputAsync(ct);await Call(()=>{Connected.Command(113);sdk!.Dispose();ClearConnection();return 0;},ct);}
 public async Task SetAnalogOutputAsync(int channel,double volts,CancellationToken ct=default)=>await Call(()=>{DesktopSdkOperations.WriteSingleAO(Connected,[(AOChannel)Unsigned(channel)],[volts]);return 0;},ct);
 /// <summary>
 /// Both digital methods return the bank state read back after the change.
 /// </summary>
 public Task<int>ConfigureDigitalBankAsync(int bank,bool output,CancellationToken ct=default)=>Call(()=>{DesktopSdkOperations.ConfigureDIO(Connected,Unsigned(bank),output);return (int)DesktopSdkOperations.ReadDIO(Connected);},ct);
 public Task<int>WriteDigitalBankAsync(int bank,int value,CancellationToken ct=default)=>Call(()=>{DesktopSdkOperations.WriteDIO(Connected,Unsigned(bank),Unsigned(value));return (int)DesktopSdkOperations.ReadDIO(Connected);},ct);
 /// <summary>
 /// Each teardown step runs even if an earlier one failed; the handle is always released and the
 /// failures are rethrown together.
 /// </summary>
 public async Task DisconnectAsync(){var failures=new List<Exception>();try{await StopAnalogOutputAsync();}catch(Exception e){failures.Add(e);}try{await ResetAnalogInputAsync();}catch(Exception e){failures.Add(e);}
  try{await Call(()=>{var dev=sdk;ClearConnection();dev?.Dispose();return 0;});}catch(Exception e){failures.Add(e);}
  if(failures.Count>0)throw new AggregateException(failures);}
 /// <summary>
 /// Blocks the caller on DisconnectAsync, run on the thread pool so it does not resume on the
 /// caller's context.
 /// </summary>
 public void AbortConnection()=>Task.Run(DisconnectAsync).GetAwaiter().GetResult();
 public async ValueTask DisposeAsync()=>await DisconnectAsync();
 private static AOChannel[] OutputChannels(string channel)=>channel.ToLowerInvariant()switch{"ao0"=>[AOChannel.AO0],"ao1"=>[AOChannel.AO1],"both"or"all"=>[AOChannel.AO0,AOChannel.AO1],_=>throw new ArgumentException("Select AO0, AO1, or both.")};
 /// <summary>
 /// Defaults to a 0.5 duty cycle, 3840 prefill and 256-sample write blocks.
 /// </summary>
 public Task StartAnalogOutputAsync(string channel,string waveform,string generationMode,string bufferMode,int rateHz,int samples,double frequencyHz,double lowVolts,double highVolts,CancellationToken ct=default)=>StartAnalogOutputAsync(channel,waveform,generationMode,bufferMode,rateHz,samples,frequencyHz,lowVolts,highVolts,0.5,ct);
 public Task<double>StartAnalogOutputAsync(string channel,string waveform,string generationMode,string bufferMode,int rateHz,int samples,double frequencyHz,double lowVolts,double highVolts,double dutyCycle,CancellationToken ct)=>StartWaveform(channel,waveform,generationMode,bufferMode,rateHz,samples,frequencyHz,lowVolts,highVolts,dutyCycle,3840,256,ct);
 /// <summary>
 /// bufferSamples becomes the sample count; the optional delay runs after output has started.
 /// </summary>
 public async Task StartTriangleOutputAsync(string channel,int rateHz,double frequencyHz,double lowVolts,double highVolts,int bufferSamples,int prefillSamples,int queueTarget,int queueLow,int chunkSamples,int packetBatch,double settleMilliseconds,CancellationToken ct=default){await StartWaveform(channel,"triangle","continuous","stream",rateHz,bufferSamples,frequencyHz,lowVolts,highVolts,0.5,prefillSamples,chunkSamples,ct);if(settleMilliseconds>0)await Task.Delay(TimeSpan.FromMilliseconds(settleMilliseconds),ct);}
 private async Task<double>StartWaveform(string channel,string waveform,string generationMode,string bufferMode,int rate,int samples,double frequency,double low,double high,double dutyCycle,int prefill,int chunk,CancellationToken ct){
  var outputs=OutputChannels(channel);waveform=waveform.ToLowerInvariant();bool finite=generationMode.Equals("finite",StringComparison.OrdinalIgnoreCase);
  // Onboard repeat applies only to continuous generation; finite output always streams.
  bool repeat=!finite&&bufferMode.Equals("onboard_repeat",StringComparison.OrdinalIgnoreCase);
  if(!finite&&!generationMode.Equals("continuous",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Unknown generation mode.");
  if(!bufferMode.Equals("onboard_repeat",StringComparison.OrdinalIgnoreCase)&&!bufferMode.Equals("stream",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Unknown buffer mode.");
  // Output voltages must stay within 0 to 5 V, and the duty cycle is strictly between 0 and 1.
  if(!AnalogOutputWaveform.IsSupported(waveform)||rate<=0||samples<=0||!double.IsFinite(frequency)||frequency<0||!double.IsFinite(low)||!double.IsFinite(high)||low<0||high>5||low>high||!double.IsFinite(dutyCycle)||dutyCycle<=0||dutyCycle>=1)throw new ArgumentException("Invalid waveform settings.");
  if(repeat&&samples>AOLimits.OnboardMaxSamples) throw new ArgumentException("Onboard repeat supports at most 2,048 samples per channel.");
  if(!finite&&!repeat&&(prefill<AOLimits.StreamPrefillSamples||prefill>4096||chunk<=0||chunk>4096)) throw new ArgumentException("Stream prefill must be 512..4096 samples; write blocks must be 1..4096.");
  await StopAnalogOutputAsync(ct);
  // Phase advances by frequency over the configured rate, so 100 Hz at 1000 S/s gives steps of
  // 0.1; each value is copied to every selected output, interleaved, and sent moves on so chunks
  // stay continuous.
  long sent=0;double configuredRate=rate;var device=Connected;double[]GenerateChunk(int count){var values=new double[count*outputs.Length];for(int i=0;i<count;i++){double phase=(sent+i)*frequency/configuredRate%1;double value=AnalogOutputWaveform.Sample(waveform,phase,low,high,dutyCycle);for(int ch=0;ch<outputs.Length;ch++)values[i*outputs.Length+ch]=value;}sent+=count;return values;}
  using var cancellation=ct.Register(()=>CancelAO(device));try{
   // The rate is replaced by the configure result before generation, so the phase uses it; the
   // first write is the whole buffer for repeat, the prefill for a stream, otherwise up to 512
   // samples.
   await Call(()=>{configuredRate=repeat?DesktopSdkOperations.ConfigureAOOnboard(device,outputs,Unsigned(rate),Unsigned(samples)):DesktopSdkOperations.ConfigureAO(device,outputs,Unsigned(rate),finite?GenerationMode.Finite:GenerationMode.Continuous,finite?Unsigned(samples):0u);DesktopSdkOperations.WriteAO(device,GenerateChunk(repeat?samples:(finite?Math.Min(samples,(int)AOLimits.StreamPrefillSamples):prefill)));ct.ThrowIfCancellationRequested();DesktopSdkOperations.StartAO(device);writerError=null;return 0;},ct);
   // Finite output writes the rest in blocks, then polls every 10 ms; it allows the expected
   // duration plus 5 s, so 1000 samples at 1000 S/s may run for 6 s.
   if(finite){while(sent<samples){ct.ThrowIfCancellationRequested();var values=GenerateChunk((int)Math.Min(chunk,samples-sent));await Task.Run(()=>DesktopSdkOperations.WriteAO(device,values),ct);}var elapsed=Stopwatch.StartNew();while(await Call(()=>DesktopSdkOperations.GetAOStatus(device,outputs).WaveformRunning.Any(r=>r),ct)){if(elapsed.Elapsed.TotalSeconds>samples/(double)configuredRate+5)throw new IOException("Finite analog output did not finish.");await Task.Delay(10,ct);}await Call(()=>{DesktopSdkOperations.StopAO(device);return 0;});
   }else if(!repeat){var token=(writerStop=new()).Token;writer=Task.Run(async()=>{try{while(true){token.ThrowIfCancellationRequested();var values=GenerateChunk(chunk);await Task.Run(()=>DesktopSdkOperations.WriteAO(device,values),token);}}catch(Exception) when(token.IsCancellationRequested){}catch(Exception e){writerError=e.Message;CancelAO(device);}});}
   // A streamed writer stops only when its token is cancelled; any other error records writerError
   // and stops output. Repeat mode needs no more writes, and the rate returned is the configured
   // one.
   return configuredRate;
  }catch{await Task.Run(()=>DesktopSdkOperations.StopAO(device));ct.ThrowIfCancellationRequested();throw;}
 }
 public async Task StartCustomAnalogOutputAsync(string channel,int rateHz,IReadOnlyList<ushort>codes,CancellationToken ct=default)
 {
  // Raw codes are copied to each selected output, interleaved per sample.
  var outputs=OutputChannels(channel);if(codes.Count<1||codes.Count>AOLimits.OnboardMaxSamples||rateHz<=0)throw new ArgumentException("Custom repeat requires 1..2048 codes and a positive rate.");
  var values=new uint[codes.Count*outputs.Length];for(int i=0;i<codes.Count;i++)for(int ch=0;ch<outputs.Length;ch++)values[i*outputs.Length+ch]=codes[i];
  await StartOnboardRepeatAsync(outputs,rateHz,codes.Count,device=>DesktopSdkOperations.WriteAOCodes(device,values),ct);
 }
 /// <summary>
 /// Values are already interleaved, so for both outputs 10 values give 5 samples per channel; the
 /// length must divide evenly.
 /// </summary>
 public Task<double>StartAnalogOutputCsvAsync(string channel,int rateHz,double[]volts,CancellationToken ct=default){var outputs=OutputChannels(channel);int samples=volts.Length/outputs.Length;if(volts.Length%outputs.Length!=0||samples<1||samples>AOLimits.OnboardMaxSamples||rateHz<=0||volts.Any(value=>!double.IsFinite(value)||value<0||value>5))throw new ArgumentException("Onboard playback requires 1 to 2,048 samples per channel, from 0 to 5 V, and a positive rate.");return StartOnboardRepeatAsync(outputs,rateHz,samples,device=>DesktopSdkOperations.WriteAO(device,volts),ct);}
 private async Task<double>StartOnboardRepeatAsync(AOChannel[]outputs,int rateHz,int samples,Action<Device>write,CancellationToken ct)
 {
  await StopAnalogOutputAsync(ct);
  var device=Connected;using var cancellation=ct.Register(()=>CancelAO(device));
  // Configure, write and start run under one gate hold; any failure stops output before
  // rethrowing.
  return await Call(()=>{try{double actual=DesktopSdkOperations.ConfigureAOOnboard(device,outputs,Unsigned(rateHz),Unsigned(samples));write(device);ct.ThrowIfCancellationRequested();DesktopSdkOperations.StartAO(device);writerError=null;return actual;}catch{DesktopSdkOperations.StopAO(device);throw;}},ct);
 }
 public async Task<AnalogOutputRunStatus>StopAnalogOutputAsync(CancellationToken ct=default)
 {
  // The writer is cancelled and output stopped outside the gate, so a blocked write returns before
  // the writer is awaited and cleared.
  ct.ThrowIfCancellationRequested();writerStop?.Cancel();var device=sdk;if(device!=null)await Task.Run(()=>DesktopSdkOperations.StopAO(device),ct);if(writer!=null) await writer;writerStop?.Dispose();writerStop=null;writer=null;
  return await Call(()=>{
   // After disconnect only the last writer error is reported, with zero counters.
   if(sdk==null)return new AnalogOutputRunStatus(0,0,0,0,writerError);
   // The status reply must be at least 56 bytes; words at 12, 24, 28 and 32 are reported.
   var status=Connected.Command(36);if(status.Length<56)throw new IOException("Incomplete firmware AO status response.");
   return new AnalogOutputRunStatus(Number(status,12),Number(status,24),Number(status,28),Number(status,32),writerError);
  },ct);
 }
 public Task<AnalogOutputRunStatus>StopTriangleOutputAsync(CancellationToken ct=default)=>StopAnalogOutputAsync(ct);
 /// <summary>
 /// Used by snapshot reads to query both outputs' status at once.
 /// </summary>
 private static readonly AOChannel[] AllOutputs=[AOChannel.AO0,AOChannel.AO1];
}
