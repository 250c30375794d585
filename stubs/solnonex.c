/*
 * Stand-in for solnonex.dll, the SolnoNex 2412 board's native driver, for machines that have neither
 * the board nor Windows. It is not the driver: it simulates one attached board (and a board of its
 * own for each simulated open) behind the C entry points that SolnoNex/Native.cs declares,
 * with the same names and arguments. Every result is computed from the calls made and the time
 * elapsed. Statuses are 0 or the ErrorCode numbers. stubs/Stubs.targets builds it with gcc.
 */
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint32_t u32;
typedef uint64_t u64;

enum { OK = 0, INVALID = -1, NO_DEVICES = -2, OPEN_FAILED = -3, NOT_READY = -4, TIMEOUT = -5, BUSY = -6, BUFFER = -7, SIGNAL = -8, SDK = -9 };
enum { AO_NONE, AO_CONTINUOUS, AO_FINITE, AO_ONBOARD };
enum { LINE_NONE, LINE_COUNTER, LINE_ENCODER, LINE_TIME, LINE_PWM };

#define SERIAL "SNX2412A0001"
#define SERIAL_FULL "SNX2412A0001-5E1A0C7731F2"
#define RING (1u << 18)        /* streamed output frames held at once */
#define ONBOARD 2048u          /* onboard repeat samples per channel */
#define AO_CODES 65535.0       /* AO: unsigned 16-bit over 0 to 5 V */
#define AI_CODES 32767.0       /* AI: signed 16-bit over plus or minus 10 V */
#define TICK_HZ 80000000.0     /* time measurement clock */
#define BLOCK 1024u            /* firmware bytes sent per step */

typedef struct {
    int fn;
    u32 edge, mode, partner;
    u32 frequency;
    double duty, t0;
} line_state;

typedef struct {
    int simulated, bootloader;
    u32 firmware;
    /* analog output */
    double level[2];
    int ao_mode, ao_running;
    u32 ao_n, ao_ch[2];
    double ao_rate, ao_start;
    u64 ao_total, ao_written, ao_out, ao_underflows;
    double onboard[ONBOARD * 2];
    double *ring;
    /* analog input */
    int ai_configured, ai_running;
    u32 ai_n, ai_ch[24], ai_total, ai_gen;
    double ai_rate, ai_start;
    u64 ai_delivered;
    /* digital banks and their stream */
    u32 dir[2], out[2];
    int dio_configured, dio_running;
    u32 dio_n, dio_bank[2], dio_dir[2], dio_width, dio_total, dio_gen;
    double dio_rate, dio_start;
    u64 dio_delivered;
    line_state line[14];
} board;

typedef struct { u32 id; board *b; } slot;

static pthread_mutex_t lk = PTHREAD_MUTEX_INITIALIZER;
static board attached = { .firmware = 0x010200 };
static slot slots[256];
static u32 next_handle = 1, next_session = 1;
static struct { u32 id, version, image, sent; int complete; } session;
static _Thread_local char last_error[256] = "No error";

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void nap(double seconds)
{
    if (seconds <= 0) return;
    struct timespec ts = { (time_t)seconds, (long)((seconds - (time_t)seconds) * 1e9) };
    nanosleep(&ts, NULL);
}

static int fail(int status, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(last_error, sizeof last_error, format, args);
    va_end(args);
    return status;
}

static int leave(int status) { pthread_mutex_unlock(&lk); return status; }

static int text_out(const char *text, unsigned char *buffer, u32 capacity)
{
    if (!buffer || strlen(text) + 1 > capacity) return fail(BUFFER, "The buffer is too small");
    memcpy(buffer, text, strlen(text) + 1);
    return OK;
}

static board *find(u32 handle)
{
    for (unsigned i = 0; i < sizeof slots / sizeof *slots; i++)
        if (handle && slots[i].id == handle) return slots[i].b;
    return NULL;
}

/* Locks and finds the handle's board; a handle that is unknown, or whose board is in its
   bootloader, fails. */
#define ENTER(handle)                                                                        \
    pthread_mutex_lock(&lk);                                                                 \
    board *b = find(handle);                                                                 \
    if (!b) return leave(fail(INVALID, "Unknown device handle %u", (unsigned)(handle)));     \
    if (b->bootloader) return leave(fail(SDK, "The board is in its bootloader"));

/* Releases the lock for a short wait and finds the board again; NULL once the handle is gone. */
static board *pause_for(u32 handle, double seconds)
{
    pthread_mutex_unlock(&lk);
    nap(seconds < 0.005 ? seconds : 0.005);
    pthread_mutex_lock(&lk);
    return find(handle);
}

/* ---- analog output ---- */

/* An output code's volts; a code above 16 bits gives -1, which the range checks refuse. */
static double code_volts(u32 code) { return code > 65535 ? -1 : code * 5.0 / AO_CODES; }

static int ao_index(board *b, u32 channel)
{
    for (u32 i = 0; i < b->ao_n; i++) if (b->ao_ch[i] == channel) return (int)i;
    return -1;
}

/* Brings a running output up to time t: a continuous stream that ran dry stalls and counts the
   frames it missed, and a finite run that has played its samples ends on its last one. */
static void ao_update(board *b, double t)
{
    if (!b->ao_running || b->ao_mode == AO_ONBOARD) {
        if (b->ao_running) b->ao_out = (u64)((t - b->ao_start) * b->ao_rate);
        return;
    }
    u64 played = t > b->ao_start ? (u64)((t - b->ao_start) * b->ao_rate) : 0;
    if (b->ao_mode == AO_CONTINUOUS && played > b->ao_written) {
        b->ao_underflows += played - b->ao_written;
        b->ao_start += (played - b->ao_written) / b->ao_rate;
        played = b->ao_written;
    }
    if (b->ao_mode == AO_FINITE && played >= b->ao_total) {
        for (u32 i = 0; i < b->ao_n; i++) b->level[b->ao_ch[i]] = b->ring[((b->ao_total - 1) % RING) * 2 + i];
        b->ao_running = 0;
        played = b->ao_total;
    }
    b->ao_out = played < b->ao_written ? played : b->ao_written;
}

/* The level of output channel at time t: the sample playing then, or the level it holds. */
static double ao_level_at(board *b, u32 channel, double t)
{
    int k = ao_index(b, channel);
    if (!b->ao_running || k < 0 || t < b->ao_start || (b->ao_mode != AO_ONBOARD && !b->ao_written)) return b->level[channel];
    u64 index = (u64)((t - b->ao_start) * b->ao_rate);
    if (b->ao_mode == AO_ONBOARD) return b->onboard[(index % b->ao_total) * b->ao_n + k];
    if (index >= b->ao_written) index = b->ao_written - 1;
    return b->ring[(index % RING) * 2 + k];
}

static double ao_level(board *b, u32 channel)
{
    ao_update(b, now());
    return ao_level_at(b, channel, now());
}

static void ao_halt(board *b)
{
    ao_update(b, now());
    if (b->ao_running)
        for (u32 i = 0; i < b->ao_n; i++) b->level[b->ao_ch[i]] = ao_level_at(b, b->ao_ch[i], now());
    b->ao_running = 0;
}

static int channels_ok(const u32 *channels, u32 count, u32 limit)
{
    u32 seen = 0;
    if (!channels || count < 1 || count > limit) return 0;
    for (u32 i = 0; i < count; i++) {
        if (channels[i] >= limit || (seen & (1u << channels[i]))) return 0;
        seen |= 1u << channels[i];
    }
    return 1;
}

static int ao_setup(u32 handle, const u32 *channels, u32 count, u32 rate, int mode, u32 samples, double *actual)
{
    if (!channels_ok(channels, count, 2) || !rate || rate > 500000 || !actual)
        return fail(INVALID, "Select one or two outputs and a rate from 1 to 500,000 S/s");
    if ((mode == AO_FINITE && !samples) || (mode == AO_ONBOARD && (!samples || samples > ONBOARD)))
        return fail(INVALID, "Invalid sample count for this output mode");
    ENTER(handle);
    ao_halt(b);
    if (mode != AO_ONBOARD && !b->ring && !(b->ring = malloc(sizeof(double) * RING * 2))) return leave(fail(SDK, "Out of memory"));
    b->ao_mode = mode; b->ao_n = count; b->ao_rate = rate;
    memcpy(b->ao_ch, channels, count * sizeof *channels);
    b->ao_total = samples; b->ao_written = b->ao_out = b->ao_underflows = 0;
    *actual = rate;
    return leave(OK);
}

int sdaq_ao_configure(u32 handle, u32 *channels, u32 count, u32 rate, u32 mode, u32 samples, double *actual)
{
    if (mode > 1) return fail(INVALID, "Invalid generation mode");
    return ao_setup(handle, channels, count, rate, mode ? AO_FINITE : AO_CONTINUOUS, samples, actual);
}

int sdaq_ao_configure_onboard(u32 handle, u32 *channels, u32 count, u32 rate, u32 samples, double *actual)
{
    return ao_setup(handle, channels, count, rate, AO_ONBOARD, samples, actual);
}

/* Queues frames of volts; on a running continuous stream the call lasts as long as its frames
   play at the rate, so a writer keeps pace and the queue keeps the level it had. */
static int ao_push(u32 handle, const double *volts, u32 scans)
{
    ENTER(handle);
    if (b->ao_mode == AO_NONE) return leave(fail(SDK, "Analog output is not configured"));
    if (!volts || !scans) return leave(fail(INVALID, "No samples to write"));
    for (u64 i = 0; i < (u64)scans * b->ao_n; i++)
        if (!isfinite(volts[i]) || volts[i] < 0 || volts[i] > 5) return leave(fail(INVALID, "Output samples must be from 0 to 5 V"));
    if (b->ao_mode != AO_CONTINUOUS && b->ao_written + scans > b->ao_total)
        return leave(fail(BUFFER, "More samples than the output was configured for"));
    if (b->ao_mode == AO_ONBOARD) {
        if (b->ao_running) return leave(fail(BUSY, "Stop the onboard waveform before writing it"));
        memcpy(b->onboard + b->ao_written * b->ao_n, volts, sizeof(double) * scans * b->ao_n);
        b->ao_written += scans;
        return leave(OK);
    }
    ao_update(b, now());
    u64 target = b->ao_out + scans;
    for (u32 s = 0; s < scans; s++) {
        while (b->ao_running && b->ao_written - b->ao_out >= RING) {
            if (!(b = pause_for(handle, 0.005))) return leave(fail(INVALID, "The device was closed"));
            ao_update(b, now());
        }
        for (u32 i = 0; i < b->ao_n; i++) b->ring[(b->ao_written % RING) * 2 + i] = volts[(u64)s * b->ao_n + i];
        b->ao_written++;
    }
    while (b->ao_running && b->ao_mode == AO_CONTINUOUS) {
        ao_update(b, now());
        double due = b->ao_start + target / b->ao_rate - now();
        if (due <= 0) break;
        if (!(b = pause_for(handle, due))) return leave(fail(INVALID, "The device was closed"));
    }
    return leave(OK);
}

int sdaq_ao_write(u32 handle, double *volts, u32 scans) { return ao_push(handle, volts, scans); }

static int ao_push_codes(u32 handle, const u32 *codes, u32 count, u32 outputs)
{
    double *volts = malloc(sizeof(double) * (count ? count : 1));
    if (!volts) return fail(SDK, "Out of memory");
    for (u32 i = 0; i < count; i++) volts[i] = code_volts(codes[i]);
    int status = ao_push(handle, volts, outputs ? count / outputs : 0);
    free(volts);
    return status;
}

static u32 ao_outputs(u32 handle)
{
    pthread_mutex_lock(&lk);
    board *b = find(handle);
    u32 n = b ? b->ao_n : 0;
    pthread_mutex_unlock(&lk);
    return n;
}

int sdaq_ao_write_codes(u32 handle, u32 *codes, u32 scans)
{
    if (!codes) return ao_push(handle, NULL, 0);
    return ao_push_codes(handle, codes, scans * ao_outputs(handle), ao_outputs(handle));
}

/* The raw write takes its bytes as little-endian 16-bit output codes, frame by frame. */
int sdaq_ao_raw_write(u32 handle, unsigned char *data, u32 bytes, u32 timeout)
{
    u32 outputs = ao_outputs(handle);
    if (!timeout) return fail(INVALID, "The timeout must be nonzero");
    if (!bytes) return OK;
    if (!data || !outputs || bytes % (2 * outputs)) return fail(INVALID, "Write whole frames of 16-bit codes");
    u32 *codes = malloc(sizeof(u32) * (bytes / 2));
    if (!codes) return fail(SDK, "Out of memory");
    for (u32 i = 0; i < bytes / 2; i++) codes[i] = data[2 * i] | (u32)data[2 * i + 1] << 8;
    int status = ao_push_codes(handle, codes, bytes / 2, outputs);
    free(codes);
    return status;
}

int sdaq_ao_start(u32 handle)
{
    ENTER(handle);
    if (b->ao_mode == AO_NONE) return leave(fail(SDK, "Analog output is not configured"));
    if (!b->ao_written || (b->ao_mode == AO_ONBOARD && b->ao_written != b->ao_total))
        return leave(fail(BUFFER, "Write the waveform before starting the output"));
    if (b->ao_mode == AO_ONBOARD) b->ao_total = b->ao_written;
    b->ao_running = 1;
    b->ao_start = now();
    return leave(OK);
}

int sdaq_ao_stop(u32 handle)
{
    ENTER(handle);
    ao_halt(b);
    return leave(OK);
}

static int ao_set(u32 handle, const u32 *channels, u32 count, const double *volts)
{
    if (!channels_ok(channels, count, 2) || !volts) return fail(INVALID, "Select one or two outputs");
    for (u32 i = 0; i < count; i++)
        if (!isfinite(volts[i]) || volts[i] < 0 || volts[i] > 5) return fail(INVALID, "Outputs range from 0 to 5 V");
    ENTER(handle);
    ao_update(b, now());
    for (u32 i = 0; i < count; i++)
        if (b->ao_running && ao_index(b, channels[i]) >= 0) return leave(fail(BUSY, "A waveform is running on AO%u", (unsigned)channels[i]));
    for (u32 i = 0; i < count; i++) b->level[channels[i]] = volts[i];
    return leave(OK);
}

int sdaq_ao_single_write(u32 handle, u32 *channels, u32 count, double *volts) { return ao_set(handle, channels, count, volts); }

int sdaq_ao_single_write_codes(u32 handle, u32 *channels, u32 count, u32 *codes)
{
    double volts[2];
    if (!codes || count > 2) return fail(INVALID, "Select one or two outputs");
    for (u32 i = 0; i < count; i++) volts[i] = code_volts(codes[i]);
    return ao_set(handle, channels, count, volts);
}

int sdaq_ao_status(u32 handle, u32 *channels, u32 count, u32 *codes, double *volts, u32 *enabled, u32 *running)
{
    if (!channels_ok(channels, count, 2) || !codes || !volts || !enabled || !running) return fail(INVALID, "Select one or two outputs");
    ENTER(handle);
    for (u32 i = 0; i < count; i++) {
        volts[i] = ao_level(b, channels[i]);
        codes[i] = (u32)lround(volts[i] / 5.0 * AO_CODES);
        volts[i] = code_volts(codes[i]);
        enabled[i] = 1;
        running[i] = b->ao_running && ao_index(b, channels[i]) >= 0;
    }
    return leave(OK);
}

/* ---- analog input ---- */

/* Single-ended input k: AI0 and AI1 are wired back from AO0 and AO1; every other input sees a 1 V
   sine of its own frequency. Channel ids 0 to 7 are the differential pairs, 8 to 23 AI0 to AI15. */
static double ai_single_ended(board *b, u32 k, double t)
{
    return k < 2 ? ao_level_at(b, k, t) : sin(2 * M_PI * 10.0 * (k + 1) * t);
}

static double ai_value(board *b, u32 id, double t)
{
    return id < 8 ? ai_single_ended(b, id, t) - ai_single_ended(b, id + 8, t) : ai_single_ended(b, id - 8, t);
}

static int ai_code(double volts)
{
    double code = round(volts / 10.0 * AI_CODES);
    return code > 32767 ? 32767 : code < -32768 ? -32768 : (int)code;
}

static int ai_single(u32 handle, const u32 *channels, u32 count, double *volts, int *codes)
{
    if (!channels_ok(channels, count, 24) || (!volts && !codes)) return fail(INVALID, "Invalid input channel list");
    ENTER(handle);
    if (b->ai_running) return leave(fail(BUSY, "Analog input acquisition is running"));
    ao_update(b, now());
    for (u32 i = 0; i < count; i++) {
        double v = ai_value(b, channels[i], now());
        if (volts) volts[i] = v; else codes[i] = ai_code(v);
    }
    return leave(OK);
}

int sdaq_ai_single_read(u32 handle, u32 *channels, u32 count, double *volts) { return ai_single(handle, channels, count, volts, NULL); }
int sdaq_ai_single_read_codes(u32 handle, u32 *channels, u32 count, int *codes) { return ai_single(handle, channels, count, NULL, codes); }

int sdaq_ai_configure(u32 handle, u32 *channels, u32 count, u32 rate, u32 mode, u32 samples, double *actual)
{
    if (!channels_ok(channels, count, 24) || !actual) return fail(INVALID, "Invalid input channel list");
    if (!rate || (u64)rate * count > 500000) return fail(INVALID, "The rate must be from 1 to 500,000 S/s in all");
    if (mode > 1 || (mode == 1 && !samples)) return fail(INVALID, "Invalid acquisition mode or sample count");
    ENTER(handle);
    if (b->ai_running) return leave(fail(BUSY, "Stop the acquisition before configuring it"));
    b->ai_configured = 1; b->ai_n = count; b->ai_rate = rate; b->ai_total = mode ? samples : 0;
    memcpy(b->ai_ch, channels, count * sizeof *channels);
    b->ai_gen++;
    *actual = rate;
    return leave(OK);
}

int sdaq_ai_start(u32 handle)
{
    ENTER(handle);
    if (!b->ai_configured) return leave(fail(SDK, "Analog input is not configured"));
    b->ai_running = 1; b->ai_start = now(); b->ai_delivered = 0; b->ai_gen++;
    return leave(OK);
}

int sdaq_ai_stop(u32 handle)
{
    ENTER(handle);
    b->ai_running = 0; b->ai_gen++;
    return leave(OK);
}

/* Waits until want more scans of the running acquisition exist; fails once it is stopped. */
static int ai_wait(u32 handle, board **found, u64 want)
{
    board *b = *found;
    u32 gen = b->ai_gen;
    for (;;) {
        double due = b->ai_start + (b->ai_delivered + want) / b->ai_rate - now();
        if (due <= 0) { *found = b; return OK; }
        if (!(b = pause_for(handle, due))) return fail(INVALID, "The device was closed");
        if (b->ai_gen != gen) return fail(SDK, "The acquisition was stopped");
    }
}

static int ai_stream(u32 handle, double *volts, int *codes, int scans, u32 cap, u32 *read)
{
    if (!read || scans == 0 || scans < -1) return fail(INVALID, "Invalid read request");
    *read = 0;
    ENTER(handle);
    if (!b->ai_configured || !b->ai_running) return leave(fail(SDK, "Analog input is not running"));
    u64 want = scans == -1 || (u32)scans > cap ? cap : (u32)scans;
    if (b->ai_total && want > b->ai_total - b->ai_delivered) want = b->ai_total - b->ai_delivered;
    if (want && !volts && !codes) return leave(fail(INVALID, "No buffer"));
    int status = ai_wait(handle, &b, want);
    if (status) return leave(status);
    ao_update(b, now());
    for (u64 s = 0; s < want; s++)
        for (u32 c = 0; c < b->ai_n; c++) {
            double v = ai_value(b, b->ai_ch[c], b->ai_start + (b->ai_delivered + s) / b->ai_rate);
            if (volts) volts[s * b->ai_n + c] = v; else codes[s * b->ai_n + c] = ai_code(v);
        }
    b->ai_delivered += want;
    *read = (u32)want;
    return leave(OK);
}

int sdaq_ai_read(u32 handle, double *volts, int scans, u32 cap, u32 *read) { return ai_stream(handle, volts, NULL, scans, cap, read); }
int sdaq_ai_read_codes(u32 handle, int *codes, int scans, u32 cap, u32 *read) { return ai_stream(handle, NULL, codes, scans, cap, read); }

/* Returns whole scans of little-endian 16-bit codes, as many as fit and arrive within the timeout. */
int sdaq_ai_raw_read(u32 handle, unsigned char *data, u32 capacity, u32 *read, u32 timeout)
{
    if (!data || !read || !timeout) return fail(INVALID, "Invalid raw read request");
    *read = 0;
    pthread_mutex_lock(&lk);
    board *b = find(handle);
    if (!b || !b->ai_running) return leave(fail(SDK, "Analog input is not running"));
    u32 n = b->ai_n;
    u64 scans = capacity / (2 * n), available = (u64)((now() + timeout / 1000.0 - b->ai_start) * b->ai_rate);
    if (b->ai_delivered + scans > available) scans = available > b->ai_delivered ? available - b->ai_delivered : 0;
    if (b->ai_total && scans > b->ai_total - b->ai_delivered) scans = b->ai_total - b->ai_delivered;
    pthread_mutex_unlock(&lk);
    int *codes = malloc(sizeof(int) * (scans * n + 1));
    if (!codes) return fail(SDK, "Out of memory");
    u32 got = 0;
    int status = scans ? ai_stream(handle, NULL, codes, (int)scans, (u32)scans, &got) : OK;
    for (u64 i = 0; i < (u64)got * n; i++) { data[2 * i] = (unsigned char)codes[i]; data[2 * i + 1] = (unsigned char)(codes[i] >> 8); }
    free(codes);
    *read = got * n * 2;
    if (!status && !got) return fail(TIMEOUT, "No samples arrived within the timeout");
    return status;
}

/* ---- digital banks ---- */

/* A bank set to input reads the other bank's outputs, as if wired across; an output bank reads its
   own bits. */
static u32 bank_in(board *b, u32 bank)
{
    if (b->dir[bank]) return b->out[bank];
    return b->dir[1 - bank] ? b->out[1 - bank] : 0;
}

static int banks_ok(const u32 *banks, u32 count) { return channels_ok(banks, count, 2); }

int sdaq_dio_configure_direction(u32 handle, u32 *banks, u32 *directions, u32 count)
{
    if (!banks_ok(banks, count) || !directions) return fail(INVALID, "Select bank A, bank B or both");
    for (u32 i = 0; i < count; i++) if (directions[i] > 1) return fail(INVALID, "Invalid direction");
    ENTER(handle);
    for (u32 i = 0; i < count; i++) b->dir[banks[i]] = directions[i];
    return leave(OK);
}

int sdaq_dio_single_write(u32 handle, u32 *banks, u32 *bits, u32 *masks, u32 count)
{
    if (!banks_ok(banks, count) || !bits) return fail(INVALID, "Select bank A, bank B or both");
    for (u32 i = 0; i < count; i++) if (bits[i] > 0x7f) return fail(INVALID, "A bank has seven lines");
    ENTER(handle);
    for (u32 i = 0; i < count; i++) {
        u32 mask = masks ? masks[i] & 0x7f : 0x7f;
        b->out[banks[i]] = (b->out[banks[i]] & ~mask) | (bits[i] & mask);
    }
    return leave(OK);
}

int sdaq_dio_single_read(u32 handle, u32 *banks, u32 count, u32 *bits)
{
    if (!banks_ok(banks, count) || !bits) return fail(INVALID, "Select bank A, bank B or both");
    ENTER(handle);
    for (u32 i = 0; i < count; i++) bits[i] = bank_in(b, banks[i]);
    return leave(OK);
}

int sdaq_dio_status(u32 handle, u32 *banks, u32 count, u32 *bits, u32 *directions, u32 *running)
{
    if (!banks_ok(banks, count) || !bits || !directions || !running) return fail(INVALID, "Select bank A, bank B or both");
    ENTER(handle);
    for (u32 i = 0; i < count; i++) {
        bits[i] = b->out[banks[i]];
        directions[i] = b->dir[banks[i]];
        running[i] = b->dio_running && (b->dio_bank[0] == banks[i] || (b->dio_n == 2 && b->dio_bank[1] == banks[i]));
    }
    return leave(OK);
}

/* Stream samples pack the configured banks of one direction in their configured order, width bits
   each. */
int sdaq_dio_configure(u32 handle, u32 *banks, u32 *directions, u32 count, u32 width, u32 rate, u32 mode, u32 samples, double *actual)
{
    if (!banks_ok(banks, count) || !directions || !actual) return fail(INVALID, "Select bank A, bank B or both");
    if ((width != 4 && width != 7) || !rate || rate > 1000000 || mode > 1 || (mode && !samples)) return fail(INVALID, "Invalid stream settings");
    for (u32 i = 0; i < count; i++) if (directions[i] > 1) return fail(INVALID, "Invalid direction");
    ENTER(handle);
    if (b->dio_running) return leave(fail(BUSY, "Stop the digital stream before configuring it"));
    b->dio_configured = 1; b->dio_n = count; b->dio_width = width; b->dio_rate = rate; b->dio_total = mode ? samples : 0;
    for (u32 i = 0; i < count; i++) { b->dio_bank[i] = banks[i]; b->dio_dir[i] = b->dir[banks[i]] = directions[i]; }
    b->dio_gen++;
    *actual = rate;
    return leave(OK);
}

int sdaq_dio_start(u32 handle)
{
    ENTER(handle);
    if (!b->dio_configured) return leave(fail(SDK, "The digital stream is not configured"));
    b->dio_running = 1; b->dio_start = now(); b->dio_delivered = 0; b->dio_gen++;
    return leave(OK);
}

int sdaq_dio_stop(u32 handle)
{
    ENTER(handle);
    b->dio_running = 0; b->dio_gen++;
    return leave(OK);
}

/* Drives the output banks with each sample in turn at the stream rate. */
int sdaq_dio_write(u32 handle, u32 *bits, u32 samples)
{
    if (!bits || !samples) return fail(INVALID, "No samples to write");
    ENTER(handle);
    u32 mask = (1u << b->dio_width) - 1, outputs = 0;
    if (!b->dio_configured) return leave(fail(SDK, "The digital stream is not configured"));
    for (u32 i = 0; i < b->dio_n; i++) outputs += b->dio_dir[i];
    if (!outputs) return leave(fail(INVALID, "No output bank in the stream"));
    for (u32 s = 0; s < samples; s++) {
        u32 shift = 0;
        for (u32 i = 0; i < b->dio_n; i++)
            if (b->dio_dir[i]) { b->out[b->dio_bank[i]] = (bits[s] >> shift) & mask; shift += b->dio_width; }
        if (b->dio_running && !(b = pause_for(handle, 1.0 / b->dio_rate))) return leave(fail(INVALID, "The device was closed"));
    }
    return leave(OK);
}

int sdaq_dio_read(u32 handle, u32 *bits, int scans, u32 cap, u32 *read)
{
    if (!read || scans == 0 || scans < -1) return fail(INVALID, "Invalid read request");
    *read = 0;
    ENTER(handle);
    if (!b->dio_running) return leave(fail(SDK, "The digital stream is not running"));
    u32 inputs = 0, gen = b->dio_gen, mask = (1u << b->dio_width) - 1;
    for (u32 i = 0; i < b->dio_n; i++) inputs += !b->dio_dir[i];
    if (!inputs) return leave(fail(INVALID, "No input bank in the stream"));
    u64 want = scans == -1 || (u32)scans > cap ? cap : (u32)scans;
    if (b->dio_total && want > b->dio_total - b->dio_delivered) want = b->dio_total - b->dio_delivered;
    if (want && !bits) return leave(fail(INVALID, "No buffer"));
    for (u64 s = 0; s < want; s++) {
        double due = b->dio_start + (b->dio_delivered + 1) / b->dio_rate - now();
        while (due > 0) {
            if (!(b = pause_for(handle, due))) return leave(fail(INVALID, "The device was closed"));
            if (b->dio_gen != gen) return leave(fail(SDK, "The digital stream was stopped"));
            due = b->dio_start + (b->dio_delivered + 1) / b->dio_rate - now();
        }
        u32 sample = 0, shift = 0;
        for (u32 i = 0; i < b->dio_n; i++)
            if (!b->dio_dir[i]) { sample |= (bank_in(b, b->dio_bank[i]) & mask) << shift; shift += b->dio_width; }
        bits[s] = sample;
        b->dio_delivered++;
    }
    *read = (u32)want;
    return leave(OK);
}

/* ---- counters, encoders, time measurement, PWM and the pulse train ---- */

/* Line l (DIO0 to DIO13) sees a square wave of 1 kHz times (l + 1) at 50 % duty. */
static double line_hz(u32 line) { return 1000.0 * (line + 1); }

static int lines_ok(const u32 *lines, u32 count) { return channels_ok(lines, count, 14) && count <= 5; }

static int uses(board *b, const u32 *lines, u32 count, int fn)
{
    for (u32 i = 0; i < count; i++)
        if (b->line[lines[i]].fn != fn || (fn == LINE_ENCODER && b->line[lines[i]].partner == lines[i]))
            return fail(INVALID, "DIO%u is not configured for this function", (unsigned)lines[i]);
    return OK;
}

static u32 edges_per_cycle(u32 edge) { return edge == 2 ? 2 : 1; }

int sdaq_counter_configure(u32 handle, u32 *lines, u32 *edges, u32 count)
{
    if (!lines_ok(lines, count) || !edges) return fail(INVALID, "Select one to five lines");
    for (u32 i = 0; i < count; i++) if (edges[i] > 2) return fail(INVALID, "Invalid edge");
    ENTER(handle);
    for (u32 i = 0; i < count; i++) b->line[lines[i]] = (line_state){ .fn = LINE_COUNTER, .edge = edges[i], .t0 = now() };
    return leave(OK);
}

int sdaq_counter_read(u32 handle, u32 *lines, u32 count, u32 *counts)
{
    if (!lines_ok(lines, count) || !counts) return fail(INVALID, "Select one to five lines");
    ENTER(handle);
    if (uses(b, lines, count, LINE_COUNTER)) return leave(INVALID);
    for (u32 i = 0; i < count; i++) {
        line_state *l = &b->line[lines[i]];
        counts[i] = (u32)(u64)(line_hz(lines[i]) * (now() - l->t0) * edges_per_cycle(l->edge));
    }
    return leave(OK);
}

static int line_reset(u32 handle, const u32 *lines, u32 count, int fn)
{
    if (!lines_ok(lines, count)) return fail(INVALID, "Select one to five lines");
    ENTER(handle);
    if (uses(b, lines, count, fn)) return leave(INVALID);
    for (u32 i = 0; i < count; i++) b->line[lines[i]].t0 = now();
    return leave(OK);
}

int sdaq_counter_reset(u32 handle, u32 *lines, u32 count) { return line_reset(handle, lines, count, LINE_COUNTER); }

/* Counts over each line's gate time, which the call waits out. */
int sdaq_counter_read_frequency(u32 handle, u32 *lines, u32 *gate_ms, u32 count, u32 *counts, u32 *frequency)
{
    u32 longest = 0;
    if (!lines_ok(lines, count) || !gate_ms || !counts || !frequency) return fail(INVALID, "Select one to five lines");
    for (u32 i = 0; i < count; i++) {
        if (!gate_ms[i] || gate_ms[i] > 10000) return fail(INVALID, "Gate times range from 1 to 10,000 ms");
        if (gate_ms[i] > longest) longest = gate_ms[i];
    }
    ENTER(handle);
    if (uses(b, lines, count, LINE_COUNTER)) return leave(INVALID);
    double until = now() + longest / 1000.0;
    while (now() < until)
        if (!(b = pause_for(handle, until - now()))) return leave(fail(INVALID, "The device was closed"));
    if (uses(b, lines, count, LINE_COUNTER)) return leave(INVALID);
    for (u32 i = 0; i < count; i++) {
        u32 per = edges_per_cycle(b->line[lines[i]].edge);
        counts[i] = (u32)floor(line_hz(lines[i]) * gate_ms[i] / 1000.0) * per;
        frequency[i] = (u32)lround(counts[i] * 1000.0 / gate_ms[i] / per);
    }
    return leave(OK);
}

/* A turns ahead of B when A is the lower line, so the position counts up; X2 counts both edges of
   A, X4 both edges of A and B. */
int sdaq_encoder_configure(u32 handle, u32 *lines_a, u32 *lines_b, u32 *modes, u32 count)
{
    u32 all[10];
    if (!lines_ok(lines_a, count) || !lines_ok(lines_b, count) || !modes) return fail(INVALID, "Select one to five encoders");
    for (u32 i = 0; i < count; i++) {
        if (modes[i] != 2 && modes[i] != 4) return fail(INVALID, "Encoders count X2 or X4");
        all[i] = lines_a[i]; all[count + i] = lines_b[i];
    }
    if (!channels_ok(all, 2 * count, 14)) return fail(INVALID, "Each encoder needs two lines of its own");
    ENTER(handle);
    for (u32 i = 0; i < count; i++) {
        b->line[lines_a[i]] = (line_state){ .fn = LINE_ENCODER, .mode = modes[i], .partner = lines_b[i], .t0 = now() };
        b->line[lines_b[i]] = (line_state){ .fn = LINE_ENCODER, .partner = lines_b[i] };
    }
    return leave(OK);
}

int sdaq_encoder_read(u32 handle, u32 *lines_a, u32 count, int *positions)
{
    if (!lines_ok(lines_a, count) || !positions) return fail(INVALID, "Select one to five encoders");
    ENTER(handle);
    if (uses(b, lines_a, count, LINE_ENCODER)) return leave(INVALID);
    for (u32 i = 0; i < count; i++) {
        line_state *l = &b->line[lines_a[i]];
        int64_t steps = (int64_t)(line_hz(lines_a[i]) * (now() - l->t0) * l->mode);
        positions[i] = (int)(u32)(lines_a[i] < l->partner ? steps : -steps);
    }
    return leave(OK);
}

int sdaq_encoder_reset(u32 handle, u32 *lines_a, u32 count) { return line_reset(handle, lines_a, count, LINE_ENCODER); }

int sdaq_time_configure(u32 handle, u32 *lines, u32 *modes, u32 *edges, u32 count)
{
    if (!lines_ok(lines, count) || !modes || !edges) return fail(INVALID, "Select one to five lines");
    for (u32 i = 0; i < count; i++) if ((modes[i] != 1 && modes[i] != 2) || edges[i] > 2) return fail(INVALID, "Invalid time mode or edge");
    ENTER(handle);
    for (u32 i = 0; i < count; i++) b->line[lines[i]] = (line_state){ .fn = LINE_TIME, .mode = modes[i], .edge = edges[i], .t0 = now() };
    return leave(OK);
}

/* A period, or a pulse width of half a period, once two whole periods have passed since configure
   or reset; zeros before that. */
int sdaq_time_read(u32 handle, u32 *lines, u32 count, u32 *ticks, u32 *microseconds, u32 *tick_hz, u32 *prescalers)
{
    if (!lines_ok(lines, count) || !ticks || !microseconds || !tick_hz || !prescalers) return fail(INVALID, "Select one to five lines");
    ENTER(handle);
    if (uses(b, lines, count, LINE_TIME)) return leave(INVALID);
    for (u32 i = 0; i < count; i++) {
        line_state *l = &b->line[lines[i]];
        double period = 1.0 / line_hz(lines[i]), measured = l->mode == 1 ? period : period / 2;
        int ready = now() - l->t0 >= 2 * period;
        u32 prescaler = 1;
        while (measured * TICK_HZ / prescaler > 4294967295.0) prescaler *= 2;
        ticks[i] = ready ? (u32)lround(measured * TICK_HZ / prescaler) : 0;
        microseconds[i] = ready ? (u32)lround(measured * 1e6) : 0;
        tick_hz[i] = (u32)(TICK_HZ / prescaler);
        prescalers[i] = prescaler;
    }
    return leave(OK);
}

int sdaq_time_reset(u32 handle, u32 *lines, u32 count) { return line_reset(handle, lines, count, LINE_TIME); }

static int duties_ok(const double *duties, u32 count)
{
    for (u32 i = 0; i < count; i++) if (!isfinite(duties[i]) || duties[i] < 0 || duties[i] > 1) return 0;
    return 1;
}

int sdaq_pwm_configure(u32 handle, u32 *lines, u32 *frequency, double *duties, u32 count)
{
    if (!lines_ok(lines, count) || !frequency || !duties || !duties_ok(duties, count)) return fail(INVALID, "Invalid PWM lines or duties");
    for (u32 i = 0; i < count; i++) if (!frequency[i] || frequency[i] > 1000000) return fail(INVALID, "PWM runs from 1 Hz to 1 MHz");
    ENTER(handle);
    for (u32 i = 0; i < count; i++) b->line[lines[i]] = (line_state){ .fn = LINE_PWM, .frequency = frequency[i], .duty = duties[i], .t0 = now() };
    return leave(OK);
}

int sdaq_pwm_write(u32 handle, u32 *lines, double *duties, u32 count)
{
    if (!lines_ok(lines, count) || !duties || !duties_ok(duties, count)) return fail(INVALID, "Invalid PWM lines or duties");
    ENTER(handle);
    if (uses(b, lines, count, LINE_PWM)) return leave(INVALID);
    for (u32 i = 0; i < count; i++) b->line[lines[i]].duty = duties[i];
    return leave(OK);
}

int sdaq_pwm_status(u32 handle, u32 *lines, u32 count, u32 *frequency, double *duties)
{
    if (!lines_ok(lines, count) || !frequency || !duties) return fail(INVALID, "Select one to five lines");
    ENTER(handle);
    if (uses(b, lines, count, LINE_PWM)) return leave(INVALID);
    for (u32 i = 0; i < count; i++) { frequency[i] = b->line[lines[i]].frequency; duties[i] = b->line[lines[i]].duty; }
    return leave(OK);
}

/* Sends the pulses, waiting for the direction setup and the pulses at the frequency. */
int sdaq_pulse_train_run(u32 handle, u32 line, u32 direction_line, u32 direction_value, u32 frequency, double duty, u32 pulses,
                         u32 setup_us, u32 start_frequency, u32 acceleration, u32 *sent, u32 *actual_frequency)
{
    (void)start_frequency; (void)acceleration;
    if (line >= 14 || (direction_line != 255 && (direction_line >= 14 || direction_line == line)) || direction_value > 1 ||
        !frequency || frequency > 1000000 || !(duty > 0 && duty < 1) || !pulses || !sent || !actual_frequency)
        return fail(INVALID, "Invalid pulse train settings");
    ENTER(handle);
    double until = now() + setup_us / 1e6 + (double)pulses / frequency;
    while (now() < until)
        if (!(b = pause_for(handle, until - now()))) return leave(fail(INVALID, "The device was closed"));
    *sent = pulses;
    *actual_frequency = frequency;
    return leave(OK);
}

/* ---- conversions ---- */

/* codes and volts hold samples_per_channel frames of channel_count values. */
int sdaq_codes_to_volts(int *codes, double *volts_per_code, double *offset_volts, u32 channel_count, u32 samples_per_channel, double *volts)
{
    if (!codes || !volts_per_code || !offset_volts || !channel_count || !volts) return fail(INVALID, "Invalid conversion arguments");
    for (u64 i = 0; i < (u64)channel_count * samples_per_channel; i++)
        volts[i] = codes[i] * volts_per_code[i % channel_count] + offset_volts[i % channel_count];
    return OK;
}

int sdaq_voltage_to_code(double volts, double codes_per_volt, double offset_codes, double minimum_volts, double maximum_volts,
                         u32 minimum_code, u32 maximum_code, u32 *code)
{
    if (!code || !isfinite(volts) || !isfinite(codes_per_volt) || !isfinite(offset_codes) || minimum_volts > maximum_volts || minimum_code > maximum_code)
        return fail(INVALID, "Invalid conversion arguments");
    double v = volts < minimum_volts ? minimum_volts : volts > maximum_volts ? maximum_volts : volts;
    double c = round(v * codes_per_volt + offset_codes);
    *code = c < minimum_code ? minimum_code : c > maximum_code ? maximum_code : (u32)c;
    return OK;
}

/* ---- library, devices and commands ---- */

int sdaq_version(u32 *abi, u32 *version)
{
    if (!abi || !version) return fail(INVALID, "Invalid arguments");
    *abi = 1;
    *version = 0x000D00;
    return OK;
}

int sdaq_error_message(unsigned char *text, u32 capacity) { return text_out(last_error, text, capacity); }

int sdaq_status_message(int status, unsigned char *text, u32 capacity)
{
    static const char *names[] = { "Success", "Invalid argument", "No devices", "The device could not be opened", "The device is not ready",
                                   "Timed out", "The device is busy", "Buffer error", "Signal error", "SDK error" };
    char unknown[48];
    snprintf(unknown, sizeof unknown, "Unknown status %d", status);
    return text_out(status <= 0 && status >= -9 ? names[-status] : unknown, text, capacity);
}

int sdaq_device_count(u32 *count)
{
    if (!count) return fail(INVALID, "Invalid arguments");
    pthread_mutex_lock(&lk);
    *count = attached.bootloader ? 0 : 1;
    return leave(OK);
}

static int serial_at(u32 index, unsigned char *buffer, u32 capacity, const char *serial)
{
    u32 count = 0;
    sdaq_device_count(&count);
    if (index >= count) return fail(INVALID, "No device at index %u", (unsigned)index);
    return text_out(serial, buffer, capacity);
}

int sdaq_device_serial(u32 index, unsigned char *buffer, u32 capacity) { return serial_at(index, buffer, capacity, SERIAL); }
int sdaq_device_serial_full(u32 index, unsigned char *buffer, u32 capacity) { return serial_at(index, buffer, capacity, SERIAL_FULL); }

static int open_on(board *b, u32 *handle)
{
    for (unsigned i = 0; i < sizeof slots / sizeof *slots; i++)
        if (!slots[i].id) {
            slots[i] = (slot){ next_handle++, b };
            *handle = slots[i].id;
            return OK;
        }
    return fail(OPEN_FAILED, "Too many open devices");
}

int sdaq_open(unsigned char *serial, u32 *handle)
{
    const char *s = serial ? (const char *)serial : "";
    if (!handle) return fail(INVALID, "Invalid arguments");
    pthread_mutex_lock(&lk);
    if (attached.bootloader || (*s && strcmp(s, SERIAL) && strcmp(s, SERIAL_FULL)))
        return leave(fail(OPEN_FAILED, "No SolnoNex board with serial '%s' is attached", s));
    return leave(open_on(&attached, handle));
}

int sdaq_open_simulated(u32 *handle)
{
    if (!handle) return fail(INVALID, "Invalid arguments");
    board *b = calloc(1, sizeof *b);
    if (!b) return fail(SDK, "Out of memory");
    b->simulated = 1;
    b->firmware = attached.firmware;
    pthread_mutex_lock(&lk);
    int status = open_on(b, handle);
    if (status) free(b);
    return leave(status);
}

/* Closing the last handle on a board stops its acquisition and output, which keeps its last level. */
int sdaq_close(u32 handle)
{
    pthread_mutex_lock(&lk);
    for (unsigned i = 0; i < sizeof slots / sizeof *slots; i++)
        if (handle && slots[i].id == handle) {
            board *b = slots[i].b;
            slots[i] = (slot){ 0, NULL };
            for (unsigned j = 0; j < sizeof slots / sizeof *slots; j++)
                if (slots[j].b == b) return leave(OK);
            ao_halt(b);
            b->ai_running = b->dio_running = 0;
            b->ai_gen++; b->dio_gen++;
            if (b->simulated) { free(b->ring); free(b); }
            return leave(OK);
        }
    return leave(fail(INVALID, "Unknown device handle %u", (unsigned)handle));
}

static void put32(unsigned char *p, u32 v) { p[0] = (unsigned char)v; p[1] = (unsigned char)(v >> 8); p[2] = (unsigned char)(v >> 16); p[3] = (unsigned char)(v >> 24); }

/* The board's calibration record for bank 1 (factory): date, firmware and procedure words,
   temperatures in thousandths of a degree and the equipment used. */
static void calibration_record(unsigned char *record)
{
    memset(record, 0, 144);
    put32(record, 1767225600u);
    put32(record + 4, 0x010200);
    put32(record + 8, 0x010000);
    put32(record + 12, 23456);
    put32(record + 16, 24012);
    memcpy(record + 20, "Reference DMM and 5 V standard", 30);
}

int sdaq_command(u32 handle, u32 command, unsigned char *payload, u32 payload_bytes, unsigned char *response, u32 capacity, u32 *written, u32 timeout)
{
    unsigned char reply[144] = { 0 };
    u32 length = 0;
    (void)timeout;
    if (!response || !written) return fail(INVALID, "Invalid arguments");
    ENTER(handle);
    switch (command) {
    case 1:
        snprintf((char *)reply, 59, "SolnoNex 2412%s SN %s FW %u.%u.%u", b->simulated ? " (simulated)" : "", b->simulated ? "SIM" : SERIAL,
                 (unsigned)(b->firmware >> 16 & 255), (unsigned)(b->firmware >> 8 & 255), (unsigned)(b->firmware & 255));
        length = 59;
        break;
    case 122: {
        if (payload_bytes != 1 || !payload || payload[0] > 1) return leave(fail(INVALID, "Name output 0 or 1"));
        double codes_per_volt = AO_CODES / 5.0, offset = 0;
        reply[0] = 2; reply[1] = 1;
        memcpy(reply + 2, &codes_per_volt, 8);
        memcpy(reply + 10, &offset, 8);
        length = 18;
        break;
    }
    case 112:
        put32(reply, b->firmware);
        put32(reply + 4, 0x00008000);
        put32(reply + 8, 0x00040000);
        reply[12] = b->firmware >> 16 & 255; reply[13] = b->firmware >> 8 & 255; reply[14] = b->firmware & 255;
        reply[15] = 1;
        reply[16] = 'C';
        put32(reply + 20, 0x010000);
        reply[24] = 3;
        length = 25;
        break;
    case 120:
        reply[0] = 1; reply[2] = 1; reply[3] = 0;
        length = 4;
        break;
    case 118:
        if (payload_bytes != 2 || !payload || payload[0] % 48 || payload[0] > 96 || payload[1] != 1)
            return leave(fail(INVALID, "No calibration record there"));
        calibration_record(reply);
        memmove(reply, reply + payload[0], 48);
        length = 48;
        break;
    case 36:
        ao_update(b, now());
        length = 56;
        put32(reply + 12, (u32)b->ao_out);
        put32(reply + 24, (u32)(b->ao_mode == AO_ONBOARD || !b->ao_running ? 0 : b->ao_written - b->ao_out));
        put32(reply + 28, (u32)b->ao_underflows);
        put32(reply + 32, 0);
        break;
    case 113:
        if (b->simulated) return leave(fail(INVALID, "The simulated board has no bootloader"));
        ao_halt(b);
        b->ai_running = 0; b->ai_gen++;
        b->bootloader = 1;
        break;
    default:
        return leave(fail(INVALID, "Unknown command %u", (unsigned)command));
    }
    if (length > capacity) return leave(fail(BUFFER, "The response needs %u bytes", (unsigned)length));
    memcpy(response, reply, length);
    *written = length;
    return leave(OK);
}

/* ---- firmware update through the bootloader ---- */

static u32 get32(const unsigned char *p) { return p[0] | (u32)p[1] << 8 | (u32)p[2] << 16 | (u32)p[3] << 24; }

int sdaq_firmware_open(unsigned char *package, u32 bytes, unsigned char *serial, u32 *id)
{
    if (!package || !serial || !id) return fail(INVALID, "Invalid arguments");
    pthread_mutex_lock(&lk);
    if (!attached.bootloader) return leave(fail(NOT_READY, "The bootloader is not ready"));
    if (*serial && strcmp((const char *)serial, SERIAL) && strcmp((const char *)serial, SERIAL_FULL))
        return leave(fail(OPEN_FAILED, "The bootloader belongs to another board"));
    if (bytes <= 336 || get32(package) != 0x51414453 || (package[4] | package[5] << 8) != 3 || get32(package + 52) != bytes - 336 ||
        get32(package + 56) != bytes - 336 || memcmp(package + 8, "SolnoNex-2421", 14) || package[24] > 'C' || package[25] < 'C')
        return leave(fail(INVALID, "The package does not fit this board"));
    if (session.id) return leave(fail(BUSY, "An update session is open"));
    session.id = next_session++;
    session.version = get32(package + 48);
    session.image = bytes - 336;
    session.sent = 0;
    session.complete = 0;
    *id = session.id;
    return leave(OK);
}

/* Each step sends one block; the last one sets accepted, restart and complete, and the board
   leaves its bootloader running the package's version. */
int sdaq_firmware_step(u32 id, u32 *progress, u32 *flags)
{
    if (!progress || !flags) return fail(INVALID, "Invalid arguments");
    pthread_mutex_lock(&lk);
    if (!id || id != session.id) return leave(fail(INVALID, "Unknown update session %u", (unsigned)id));
    if (!session.complete) {
        session.sent = session.image - session.sent > BLOCK ? session.sent + BLOCK : session.image;
        if (session.sent == session.image) {
            session.complete = 1;
            attached.firmware = session.version;
            attached.bootloader = 0;
        }
    }
    *progress = (u32)((u64)session.sent * 100 / session.image);
    *flags = session.complete ? 7 : 0;
    return leave(OK);
}

int sdaq_firmware_close(u32 id)
{
    pthread_mutex_lock(&lk);
    if (!id || id != session.id) return leave(fail(INVALID, "Unknown update session %u", (unsigned)id));
    session.id = 0;
    return leave(OK);
}
