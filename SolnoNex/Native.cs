/*
 * Declares the C entry points of solnonex.dll as unsafe P/Invoke externs and, on first use,
 * checks that the loaded library reports a compatible interface. Every function returns an int
 * status where zero means success, as both the version check and Status.Message treat it, and
 * sdaq_status_message turns any other value into text. Buffers cross as raw pointers with explicit
 * counts or capacities, so callers must pin managed arrays with fixed for the length of each call
 * and size them to those counts. Enum settings from Enums.cs travel as plain uint values.
 */
using System;
using System.Runtime.InteropServices;

namespace SolnoNex;

/// <summary>
/// All externs use Cdecl and ExactSpelling, so each export name must match exactly and the runtime
/// tries no A or W suffixed variants.
/// </summary>
public static unsafe class Native {
    /// <summary>
    /// Firmware update is session based: open takes the package bytes and a serial and writes a
    /// session id, step reports progress and flags for that session, and close ends it, with the
    /// session id as the only link between the three calls.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_firmware_open(byte* package, uint bytes, byte* serial, uint* session);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_firmware_step(uint session, uint* progress, uint* flags);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_firmware_close(uint session);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_version(uint* abi, uint* version);
    /// <summary>
    /// Both message functions write text into a caller buffer of the given capacity; Status.Message
    /// passes 512 bytes and reads up to the first zero byte as UTF-8.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_error_message(byte* text, uint capacity);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_status_message(int status, byte* text, uint capacity);
    /// <summary>
    /// sdaq_device_count pairs with the index-based serial queries below to enumerate attached
    /// devices, each filling a byte buffer up to capacity.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_device_count(uint* count);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_device_serial(uint index, byte* serial, uint capacity);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_device_serial_full(uint index, byte* serial, uint capacity);
    /// <summary>
    /// Both open calls write a uint handle that every device call below takes as its first
    /// argument, and sdaq_close takes that same handle.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_open(byte* serial, uint* handle);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_open_simulated(uint* handle);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_close(uint handle);
    /// <summary>
    /// Generic request and response: payload bytes go in, up to response_capacity bytes come back
    /// with the length written to response_bytes, and timeout_ms bounds the wait.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_command(uint handle, uint command, byte* payload, uint payload_bytes, byte* response, uint response_capacity, uint* response_bytes, uint timeout_ms);
    /// <summary>
    /// Raw transfers count in bytes rather than samples; the read reports how many bytes it placed,
    /// up to capacity_bytes.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ai_raw_read(uint handle, byte* data, uint capacity_bytes, uint* read_bytes, uint timeout_ms);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ao_raw_write(uint handle, byte* data, uint bytes, uint timeout_ms);
    /// <summary>
    /// input_channels holds AIChannel values, one per entry, and the output needs room for
    /// channel_count results; input codes are signed int here, while analog output codes below are
    /// unsigned.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ai_single_read(uint handle, uint* input_channels, uint channel_count, double* volts);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ai_single_read_codes(uint handle, uint* input_channels, uint channel_count, int* codes);
    /// <summary>
    /// acquisition_mode takes AcquisitionMode (Continuous 0, Finite 1), the total sample count
    /// applies to finite mode, and the rate actually used comes back through the last pointer
    /// rather than being assumed equal to the request.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ai_configure(uint handle, uint* input_channels, uint channel_count, uint requested_samples_per_second_per_channel, uint acquisition_mode_finite_continuous, uint total_finite_acquisition_samples_per_channel, double* actual_nominal_samples_per_second_per_channel);
    /// <summary>
    /// Streamed input runs configure, then start, then repeated reads, then stop, all on one
    /// handle.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ai_start(uint handle);
    /// <summary>
    /// samples_to_read_per_channel is signed while the capacity is unsigned; the buffer covers
    /// capacity samples for each configured channel, e.g. 4 channels at capacity 1000 need 4000
    /// doubles, and the count actually read per channel is written back.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ai_read(uint handle, double* volts, int samples_to_read_per_channel, uint output_capacity_samples_per_channel, uint* samples_read_per_channel);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ai_read_codes(uint handle, int* codes, int samples_to_read_per_channel, uint output_capacity_samples_per_channel, uint* samples_read_per_channel);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ai_stop(uint handle);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ao_single_write(uint handle, uint* output_channels, uint channel_count, double* volts);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ao_single_write_codes(uint handle, uint* output_channels, uint channel_count, uint* codes);
    /// <summary>
    /// Reports current codes and estimated volts for the listed channels, along with output-enabled
    /// and waveform-running flags.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ao_status(uint handle, uint* output_channels, uint channel_count, uint* codes, double* estimated_volts, uint* output_enabled, uint* waveform_running);
    /// <summary>
    /// Host-fed generation is set up here in GenerationMode; the onboard variant below takes a
    /// fixed waveform length instead, and AOLimits.OnboardMaxSamples gives 2048 as its per-channel
    /// figure.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ao_configure(uint handle, uint* output_channels, uint channel_count, uint requested_samples_per_second_per_channel, uint generation_mode_finite_continuous, uint finite_samples_per_channel, double* actual_samples_per_second_per_channel);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ao_configure_onboard(uint handle, uint* output_channels, uint channel_count, uint requested_samples_per_second_per_channel, uint waveform_samples_per_channel, double* actual_samples_per_second_per_channel);
    /// <summary>
    /// Writes samples_per_channel samples for each configured channel, so the buffer holds that
    /// count times the channel count.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ao_write(uint handle, double* volts, uint samples_per_channel);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ao_write_codes(uint handle, uint* codes, uint samples_per_channel);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ao_start(uint handle);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_ao_stop(uint handle);
    /// <summary>
    /// dio_banks and directions are parallel arrays of bank_count entries, carrying DIOBank and
    /// DIODirection values.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_dio_configure_direction(uint handle, uint* dio_banks, uint* directions, uint bank_count);
    /// <summary>
    /// Each bank gets one output value and one mask at the same index in the three parallel arrays.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_dio_single_write(uint handle, uint* dio_banks, uint* output_bits, uint* write_masks, uint bank_count);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_dio_single_read(uint handle, uint* dio_banks, uint bank_count, uint* input_bits);
    /// <summary>
    /// width takes DIOWidth, 4 or 7 bits per bank sample, the mode uses the Continuous 0 or Finite
    /// 1 numbering, and the achieved rate is written back.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_dio_configure(uint handle, uint* dio_banks, uint* directions, uint bank_count, uint width, uint requested_samples_per_second, uint acquisition_mode_finite_continuous, uint finite_samples_per_bank, double* actual_samples_per_second);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_dio_start(uint handle);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_dio_stop(uint handle);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_dio_write(uint handle, uint* output_bits, uint samples_per_bank);
    /// <summary>
    /// Mirrors sdaq_ai_read: a signed request count, an unsigned per-bank capacity, and the count
    /// actually read written back.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_dio_read(uint handle, uint* input_bits, int samples_to_read_per_bank, uint output_capacity_samples_per_bank, uint* samples_read_per_bank);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_dio_status(uint handle, uint* dio_banks, uint bank_count, uint* output_bits, uint* directions, uint* stream_running);
    /// <summary>
    /// lines and edges are parallel arrays of DigitalLine and DigitalEdge values, line_count
    /// entries each.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_counter_configure(uint handle, uint* lines, uint* edges, uint line_count);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_counter_read(uint handle, uint* lines, uint line_count, uint* counts);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_counter_reset(uint handle, uint* lines, uint line_count);
    /// <summary>
    /// Each line has its own gate time in gate_ms, and both the raw counts and the derived
    /// frequency come back per line.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_counter_read_frequency(uint handle, uint* lines, uint* gate_ms, uint line_count, uint* counts, uint* frequency_hz);
    /// <summary>
    /// An encoder is set up from an A line, a B line and an EncoderMode at the same index; read and
    /// reset then name each encoder by its A line alone, and positions are signed.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_encoder_configure(uint handle, uint* lines_a, uint* lines_b, uint* modes, uint encoder_count);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_encoder_read(uint handle, uint* lines_a, uint encoder_count, int* positions);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_encoder_reset(uint handle, uint* lines_a, uint encoder_count);
    /// <summary>
    /// Each line takes a TimeMode and a DigitalEdge at its own index.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_time_configure(uint handle, uint* lines, uint* modes, uint* edges, uint line_count);
    /// <summary>
    /// Fills four per-line arrays, the same four that TimeResult exposes.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_time_read(uint handle, uint* lines, uint line_count, uint* ticks, uint* microseconds, uint* tick_hz, uint* prescalers);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_time_reset(uint handle, uint* lines, uint line_count);
    /// <summary>
    /// Configure sets a frequency and a duty per line, write changes only duties, and status
    /// reports the frequencies and duties actually produced.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_pwm_configure(uint handle, uint* lines, uint* frequency_hz, double* duties, uint line_count);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_pwm_write(uint handle, uint* lines, double* duties, uint line_count);
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_pwm_status(uint handle, uint* lines, uint line_count, uint* actual_frequency_hz, double* actual_duties);
    /// <summary>
    /// Runs one pulse train on a single line with an optional direction line and value, a direction
    /// setup time in microseconds, and a ramp from start_frequency_hz at acceleration_hz_per_s;
    /// pulses sent and the reached frequency are written back.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_pulse_train_run(uint handle, uint line, uint direction_line, uint direction_value, uint frequency_hz, double duty, uint pulses, uint direction_setup_us, uint start_frequency_hz, uint acceleration_hz_per_s, uint* pulses_sent, uint* actual_frequency_hz);
    /// <summary>
    /// volts_per_code and offset_volts hold one value per channel, while codes and volts hold
    /// channel_count times samples_per_channel entries.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_codes_to_volts(int* codes, double* volts_per_code, double* offset_volts, uint channel_count, uint samples_per_channel, double* volts);
    /// <summary>
    /// Converts one voltage using a scale and an offset, with volt and code bounds passed
    /// alongside, and writes the resulting code through the last pointer.
    /// </summary>
    [DllImport("solnonex.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)] public static extern int sdaq_voltage_to_code(double volts, double codes_per_volt, double offset_codes, double minimum_volts, double maximum_volts, uint minimum_code, uint maximum_code, uint* code);
    /// <summary>
    /// Runs once, before the first access to any extern; an exception thrown here reaches callers
    /// wrapped in TypeInitializationException, and every later use of Native fails the same way for
    /// the rest of the process.
    /// </summary>
    static Native() {
        // Called ahead of the first P/Invoke, which is the sdaq_version call below.
        NativeLoader.Load();
        uint abi = 0, version = 0;
        // Fails when the call reports an error, when abi is anything but exactly 1, or when
        // version is below 3328; the short-circuiting || means abi and version are compared only
        // after a successful call.
        if (sdaq_version(&abi, &version) != 0 || abi != 1u || version < 3328u) {
            // The same DllNotFoundException covers a failed call, a wrong abi and a low version.
            throw new DllNotFoundException("SolnoNex SDK DLL 0.13.0 or newer is required");
        }
    }
}
