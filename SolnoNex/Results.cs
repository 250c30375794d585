/*
 * Carries per-line timing and PWM results as parallel arrays that follow the order of the lines
 * requested, and converts native status codes into readable text. The internal constructors mean
 * these result objects are built only inside this library.
 */
using System;

namespace SolnoNex;

public sealed class TimeResult {
    public uint[] Ticks { get; }
    public uint[] Microseconds { get; }
    public uint[] TickHz { get; }
    public uint[] Prescalers { get; }
    internal TimeResult(uint[] ticks, uint[] us, uint[] hz, uint[] prescalers) {
        Ticks = ticks; Microseconds = us; TickHz = hz; Prescalers = prescalers;
    }
}

public sealed class PWMStatus {
    public uint[] ActualFrequencyHz { get; }
    public double[] ActualDuties { get; }
    internal PWMStatus(uint[] hz, double[] duties) { ActualFrequencyHz = hz; ActualDuties = duties; }
}

public static class Status {
    public static unsafe string Message(int status) {
        // A fixed 512-byte buffer is handed to the native call, which writes the explanation into
        // it.
        byte[] text = new byte[512];
        fixed (byte* pText = text) {
            int result = Native.sdaq_status_message(status, pText, (uint)text.Length);
            // A nonzero result from the lookup itself throws SolnoNexException carrying that
            // result, not the status being explained.
            if (result != 0) throw new SolnoNexException(result, "Could not retrieve status explanation");
        }
        // The text ends at the first zero byte, or spans all 512 bytes if none is found, and is
        // decoded as UTF-8.
        int zero = Array.IndexOf(text, (byte)0);
        return System.Text.Encoding.UTF8.GetString(text, 0, zero < 0 ? text.Length : zero);
    }
}
