/*
 * Stand-in for the game controller on USB and for the Windows libraries DualSenseChecker reaches it
 * through: kernel32.dll (CreateFile, ReadFile, WriteFile, QueryPerformanceCounter/Frequency),
 * hid.dll (HidD_*, HidP_GetCaps) and setupapi.dll (SetupDi* device-interface enumeration).
 * Mono joins the program's own Win32Api/QueryPerformance declarations to this library through the
 * <dllmap> entries of DualSenseChecker.exe.config, so those declarations run unchanged on Linux.
 *
 * It plays one controller, VID 054C / PID 0CE6, seen over USB:
 *  - feature report 0x20 (firmware info), 0x22 (manufacturing info), 0x80/0x81 (test command / result),
 *    0x84/0x85 (individual data verify / result), 0x21 (audio control, accepted and recorded);
 *  - a stream of 64-byte input reports, id 0x01, one every 4 ms, whose sticks, buttons, triggers,
 *    touch points, motion, battery and jack values are computed from the time since the library loaded;
 *  - every output report (WriteFile) and set-feature report it receives is recorded; tests read them back
 *    with DsStub_SentReportCount/DsStub_GetSentReport, and with DSSTUB_REPORT_LOG=<file> each is also
 *    appended to that file as a hex line.
 * Unplugging: DsStub_SetPresent(0/1), or DSSTUB_UNPLUG_FILE=<path> (absent while that file exists).
 * Handles opened before an unplug stay dead after the controller comes back, as on the real bus.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libdualsense_stub.so dualsense_stub.c -lm -lpthread
 */
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#define VID 0x054C
#define PID 0x0CE6
#define VERSION_NUMBER 0x0100
#define INPUT_LEN 64
#define OUTPUT_LEN 48
#define FEATURE_LEN 64
#define REPORT_PERIOD_NS 4000000LL
#define HANDLE_BASE 0x5D000000L
#define DEVINFO_SET 0x5E000001L
#define PREPARSED_MAGIC 0x50524550u
#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_INVALID_PREPARSED_DATA ((int32_t)0xC0110001)
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_GEN_FAILURE 31
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6

/* the device path Windows would give a USB HID interface of this controller */
static const char DEVICE_PATH[] =
    "\\\\?\\hid#vid_054c&pid_0ce6&mi_03#7&1f2e3d4c&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
static const GUID HID_GUID = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct {
    uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
    uint16_t Reserved[17];
    uint16_t NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
    uint16_t NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
    uint16_t NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
} HIDP_CAPS;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static struct timespec g_t0;
static int g_present = 1;
static int g_last_seen = 1;
static unsigned g_generation = 1;
static unsigned g_open_counter;
static uint64_t g_seed;

/* last test command (report 0x80) and individual-data verify (0x84) */
static uint8_t g_test_cmd[FEATURE_LEN];
static int64_t g_test_time_ns = -1;
static int64_t g_verify_time_ns = -1;

/* record of what the program sent */
#define MAX_SENT 4096
typedef struct { int kind; int len; uint8_t data[FEATURE_LEN]; } sent_report;
static sent_report *g_sent;
static int g_sent_count;

static int64_t now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)(t.tv_sec - g_t0.tv_sec) * 1000000000LL + (t.tv_nsec - g_t0.tv_nsec);
}

static uint64_t splitmix(uint64_t *x)
{
    uint64_t z = (*x += 0x9E3779B97F4A7C15ULL);
    z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ULL;
    z = (z ^ (z >> 27)) * 0x94D049BB133111EBULL;
    return z ^ (z >> 31);
}

__attribute__((constructor)) static void stub_init(void)
{
    clock_gettime(CLOCK_MONOTONIC, &g_t0);
    /* the unit's identity (unique id, addresses, serials) is derived from this build's date and time */
    const char *build = __DATE__ " " __TIME__;
    uint64_t h = 1469598103934665603ULL;
    for (const char *p = build; *p; p++) { h ^= (uint8_t)*p; h *= 1099511628211ULL; }
    g_seed = h;
    g_sent = calloc(MAX_SENT, sizeof(sent_report));
}

/* presence, with the plug generation bumped on each replug */
static int is_present(void)
{
    const char *unplug = getenv("DSSTUB_UNPLUG_FILE");
    int present = g_present && !(unplug && *unplug && access(unplug, F_OK) == 0);
    if (present && !g_last_seen) g_generation++;
    g_last_seen = present;
    return present;
}

static int handle_ok(intptr_t h)
{
    int ok;
    pthread_mutex_lock(&g_lock);
    ok = (h & 0xFF000000L) == HANDLE_BASE && is_present() && (unsigned)((h >> 12) & 0xFFF) == (g_generation & 0xFFF);
    pthread_mutex_unlock(&g_lock);
    if (!ok) errno = ERROR_GEN_FAILURE;
    return ok;
}

static void record(int kind, const uint8_t *buf, int len)
{
    pthread_mutex_lock(&g_lock);
    if (len > FEATURE_LEN) len = FEATURE_LEN;
    if (g_sent_count < MAX_SENT) {
        g_sent[g_sent_count].kind = kind;
        g_sent[g_sent_count].len = len;
        memcpy(g_sent[g_sent_count].data, buf, len);
        g_sent_count++;
    }
    const char *log = getenv("DSSTUB_REPORT_LOG");
    if (log && *log) {
        FILE *f = fopen(log, "a");
        if (f) {
            fprintf(f, "%s", kind == 0 ? "OUTPUT " : "FEATURE");
            for (int i = 0; i < len; i++) fprintf(f, " %02X", buf[i]);
            fprintf(f, "\n");
            fclose(f);
        }
    }
    pthread_mutex_unlock(&g_lock);
}

static void put16(uint8_t *p, unsigned v) { p[0] = v & 0xFF; p[1] = (v >> 8) & 0xFF; }
static void put32(uint8_t *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (v >> (8 * i)) & 0xFF; }
static void put_ascii(uint8_t *p, int size, const char *s) { memset(p, 0, size); memcpy(p, s, strnlen(s, size)); }
static uint8_t clamp8(double v) { return v < 0 ? 0 : v > 255 ? 255 : (uint8_t)lround(v); }
static int16_t clamp16(double v) { return v < -32768 ? -32768 : v > 32767 ? 32767 : (int16_t)lround(v); }

/* ---------------------------------------------------------------- input report, id 0x01 */

/* the 19 buttons, each pressed in turn for 250 ms: dpad up/right/down/left, square, cross, circle,
   triangle, L1, R1, L2, R2, create, options, L3, R3, PS, touchpad click, mute */
static void build_input_report(uint8_t *r, int64_t t_ns)
{
    double t = t_ns / 1e9;
    uint64_t tick = (uint64_t)(t_ns / REPORT_PERIOD_NS);
    memset(r, 0, INPUT_LEN);
    r[0] = 0x01;
    /* left stick turns a full circle every 4 s, right stick sweeps a figure of eight every 6 s */
    r[1] = clamp8(128 + 128 * cos(2 * M_PI * t / 4));
    r[2] = clamp8(128 + 128 * sin(2 * M_PI * t / 4));
    r[3] = clamp8(128 + 128 * sin(2 * M_PI * t / 6));
    r[4] = clamp8(128 + 128 * sin(4 * M_PI * t / 6));
    /* triggers: triangle waves of 2 s and 3 s */
    double l2 = fmod(t, 2.0) / 2.0, r2 = fmod(t, 3.0) / 3.0;
    r[5] = clamp8(255 * (l2 < 0.5 ? 2 * l2 : 2 - 2 * l2));
    r[6] = clamp8(255 * (r2 < 0.5 ? 2 * r2 : 2 - 2 * r2));
    r[7] = tick & 0xFF;

    int step = (int)(t / 0.25) % 20;           /* 19 buttons, then one step with none */
    static const uint8_t hat[4] = { 0, 2, 4, 6 };
    r[8] = (step < 4) ? hat[step] : 8;         /* hat switch, 8 = released */
    if (step >= 4 && step < 8) r[8] |= 1 << (step);        /* square..triangle: bits 4..7 */
    if (step >= 8 && step < 16) r[9] |= 1 << (step - 8);   /* L1 R1 L2 R2 create options L3 R3 */
    if (step >= 16 && step < 19) r[10] |= 1 << (step - 16);/* PS, touchpad, mute */
    if (r[5] > 200) r[9] |= 1 << 2;            /* the digital L2/R2 follow a deep analog pull */
    if (r[6] > 200) r[9] |= 1 << 3;

    put32(&r[12], (uint32_t)tick);             /* incremental number */
    /* motion: gyro pitch/yaw/roll and accel x/y/z, accel z carrying 1 g (8192) */
    put16(&r[16], (uint16_t)clamp16(3000 * sin(2 * M_PI * t / 1.5)));
    put16(&r[18], (uint16_t)clamp16(2000 * sin(2 * M_PI * t / 2.5 + 1)));
    put16(&r[20], (uint16_t)clamp16(1000 * cos(2 * M_PI * t / 3.5)));
    put16(&r[22], (uint16_t)clamp16(1500 * sin(2 * M_PI * t / 2.0)));
    put16(&r[24], (uint16_t)clamp16(1500 * cos(2 * M_PI * t / 2.0)));
    put16(&r[26], (uint16_t)clamp16(8192 + 800 * sin(2 * M_PI * t / 0.7)));
    put32(&r[28], (uint32_t)(t_ns / 333));     /* motion timestamp, 0.333 us steps */
    r[32] = (uint8_t)(25 + (int)(5 * sin(t / 10)));

    /* touch: point 1 crosses the pad in 3 s then lifts for 1 s, point 2 circles in the 2nd half of 8 s */
    double p1 = fmod(t, 4.0);
    unsigned id1 = (unsigned)(t / 4.0) & 0x7F, id2 = (unsigned)(t / 8.0 + 64) & 0x7F;
    unsigned x1 = (unsigned)(1919 * fmin(p1 / 3.0, 1.0)), y1 = (unsigned)(540 + 400 * sin(2 * M_PI * p1 / 3.0));
    r[33] = (uint8_t)(id1 | (p1 < 3.0 ? 0 : 0x80));
    r[34] = x1 & 0xFF; r[35] = (uint8_t)(((x1 >> 8) & 0x0F) | ((y1 & 0x0F) << 4)); r[36] = (uint8_t)(y1 >> 4);
    int on2 = fmod(t, 8.0) >= 4.0;
    unsigned x2 = (unsigned)(960 + 500 * cos(2 * M_PI * t / 2)), y2 = (unsigned)(540 + 400 * sin(2 * M_PI * t / 2));
    r[37] = (uint8_t)(id2 | (on2 ? 0 : 0x80));
    r[38] = x2 & 0xFF; r[39] = (uint8_t)(((x2 >> 8) & 0x0F) | ((y2 & 0x0F) << 4)); r[40] = (uint8_t)(y2 >> 4);

    put32(&r[44], (uint32_t)(t_ns / 1000));    /* host timestamp */
    put32(&r[49], (uint32_t)(t_ns / 1000));    /* device timestamp */
    /* battery: level 0..10 rises every 2 s while charging, then 4 s complete, then restarts */
    int phase = (int)(t / 2.0) % 13;
    int level = phase > 10 ? 10 : phase;
    int charge = phase >= 10 ? 0x2 : 0x1;
    r[53] = (uint8_t)((charge << 4) | level);
    /* headphone jack in for 4 s of every 8, microphone for 4 s of every 8, offset by 2 s */
    r[54] = (uint8_t)((fmod(t, 8.0) < 4.0 ? 0x01 : 0) | (fmod(t + 2, 8.0) < 4.0 ? 0x02 : 0));
}

/* ---------------------------------------------------------------- feature reports */

static void hex_id(char *out, size_t n, const char *prefix, uint64_t v, int digits)
{
    snprintf(out, n, "%s%0*llX", prefix, digits, (unsigned long long)(v & ((digits >= 16) ? ~0ULL : ((1ULL << (4 * digits)) - 1))));
}

static const char *BUILD_DATE = __DATE__;   /* "Mmm dd yyyy", 11 characters */
static const char *BUILD_TIME = __TIME__;   /* "hh:mm:ss", 8 characters */

static uint32_t main_fw_version(void)
{
    /* 1.2.<day of build> */
    int day = atoi(BUILD_DATE + 4);
    return 0x00010200u + (uint32_t)day;
}

static void firmware_info(uint8_t *r)
{
    uint64_t s = g_seed;
    r[0] = 0x20;
    memcpy(&r[1], BUILD_DATE, 11);
    memcpy(&r[12], BUILD_TIME, 8);
    put16(&r[20], 0x0003);                  /* firmware type: main */
    put16(&r[22], 0x1000 | (main_fw_version() & 0xFF)); /* sw series */
    put32(&r[24], 0x00000313);              /* hw info: final design generation, MP trial */
    put32(&r[28], main_fw_version());
    for (int i = 0; i < 12; i++) r[32 + i] = (uint8_t)(splitmix(&s) & 0xFF);
    put16(&r[44], (uint16_t)(0x0200 + (main_fw_version() & 0xFF)));
    r[46] = 0x01;
    put32(&r[48], main_fw_version() - 0x100); /* SBL */
    put32(&r[52], 0x00000400 + (uint32_t)atoi(BUILD_TIME)); /* DSP */
    put32(&r[56], 0);
}

static void manufacturing_info(uint8_t *r)
{
    uint64_t s = g_seed ^ 0x22;
    r[0] = 0x22;
    for (int i = 1; i < 31; i++) r[i] = (uint8_t)(splitmix(&s) & 0x7F);
    put32(&r[31], 0x00000300u + (uint32_t)atoi(BUILD_DATE + 4)); /* BT patch version */
}

/* answer of the last test command, into r[4..]; returns 1 when the command is known */
static int test_answer(const uint8_t *cmd, uint8_t *data)
{
    uint64_t s = g_seed;
    uint64_t uid = splitmix(&s);
    uint64_t bd = splitmix(&s) & 0xFFFFFFFFFFFFULL;
    char text[64];
    int dev = cmd[1], act = cmd[2];
    switch (dev) {
    case 0x01: /* system */
        switch (act) {
        case 0x04: for (int i = 0; i < 6; i++) data[i] = (uint8_t)(uid >> (8 * i)); return 1;
        case 0x09: data[0] = 0; for (int i = 0; i < 8; i++) data[1 + i] = (uint8_t)(uid >> (8 * i)); return 1;
        case 0x11: { /* PCBA-ID, ASCII, stored last character first */
            hex_id(text, sizeof text, "PCB", uid, 13);
            int n = (int)strlen(text);
            memset(data, 0, 24);
            for (int i = 0; i < n && i < 24; i++) data[i] = (uint8_t)text[n - 1 - i];
            return 1; }
        case 0x13: hex_id(text, sizeof text, "SN", uid, 16); put_ascii(data, 32, text); return 1;
        case 0x15: hex_id(text, sizeof text, "ASSY-", uid >> 8, 10); put_ascii(data, 32, text); return 1;
        case 0x18: hex_id(text, sizeof text, "BAT-", uid >> 16, 12); put_ascii(data, 32, text); return 1;
        case 0x1A: hex_id(text, sizeof text, "VCML-", uid >> 4, 12); put_ascii(data, 32, text); return 1;
        case 0x1C: hex_id(text, sizeof text, "VCMR-", uid >> 12, 12); put_ascii(data, 32, text); return 1;
        }
        break;
    case 0x06: /* audio */
        if (act == 0x02) return 1;   /* wave out on/off: accepted, kept in the record */
        break;
    case 0x07: /* adaptive trigger */
        if (act == 0x25) { /* traceability, param 1 = L, 2 = R */
            uint64_t side = uid ^ (cmd[3] == 1 ? 0x4C4C4C4CULL : 0x52525252ULL);
            data[0] = 0x00;
            for (int i = 0; i < 7; i++) data[12 + i] = (uint8_t)(side >> (8 * i));
            hex_id(text, sizeof text, cmd[3] == 1 ? "ML" : "MR", side >> 20, 6);
            memcpy(&data[19], text, 8);
            return 1;
        }
        break;
    case 0x09: /* bluetooth */
        if (act == 0x02) { for (int i = 0; i < 6; i++) data[i] = (uint8_t)(bd >> (8 * i)); return 1; }
        break;
    }
    return 0;
}

/* ---------------------------------------------------------------- kernel32 */

EXPORT int QueryPerformanceFrequency(uint64_t *f) { *f = 10000000ULL; return 1; }
EXPORT int QueryPerformanceCounter(uint64_t *c)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    *c = (uint64_t)t.tv_sec * 10000000ULL + (uint64_t)t.tv_nsec / 100;
    return 1;
}

EXPORT intptr_t CreateFile(const char *path, uint32_t access, uint32_t share, void *sa, uint32_t disp, uint32_t flags, void *tmpl)
{
    (void)access; (void)share; (void)sa; (void)disp; (void)flags; (void)tmpl;
    intptr_t h = -1;
    pthread_mutex_lock(&g_lock);
    if (path && strcmp(path, DEVICE_PATH) == 0 && is_present())
        h = HANDLE_BASE | (intptr_t)((g_generation & 0xFFF) << 12) | (intptr_t)(++g_open_counter & 0xFFF);
    pthread_mutex_unlock(&g_lock);
    if (h == -1) errno = ERROR_FILE_NOT_FOUND;
    return h;
}

EXPORT int ReadFile(intptr_t h, void *buf, uint32_t n, uint32_t *read, void *ovl)
{
    (void)ovl;
    if (read) *read = 0;
    if (!handle_ok(h)) return 0;
    /* wait for the next 4 ms slot of the report stream */
    int64_t now = now_ns();
    int64_t next = (now / REPORT_PERIOD_NS + 1) * REPORT_PERIOD_NS;
    struct timespec d = { (time_t)((next - now) / 1000000000LL), (long)((next - now) % 1000000000LL) };
    nanosleep(&d, NULL);
    if (!handle_ok(h)) return 0;
    uint8_t r[INPUT_LEN];
    build_input_report(r, next);
    uint32_t len = n < INPUT_LEN ? n : INPUT_LEN;
    memcpy(buf, r, len);
    if (read) *read = len;
    return 1;
}

EXPORT int WriteFile(intptr_t h, const void *buf, uint32_t n, uint32_t *written, void *ovl)
{
    (void)ovl;
    if (written) *written = 0;
    if (!handle_ok(h)) return 0;
    const uint8_t *b = buf;
    if (n < 1 || b[0] != 0x02) { errno = ERROR_GEN_FAILURE; return 0; }
    record(0, b, n < OUTPUT_LEN ? (int)n : OUTPUT_LEN);
    if (written) *written = n;
    return 1;
}

/* ---------------------------------------------------------------- hid.dll */

EXPORT void HidD_GetHidGuid(GUID *g) { *g = HID_GUID; }

EXPORT uint8_t HidD_GetAttributes(intptr_t h, HIDD_ATTRIBUTES *a)
{
    if (!handle_ok(h)) return 0;
    a->Size = sizeof(HIDD_ATTRIBUTES);
    a->VendorID = VID;
    a->ProductID = PID;
    a->VersionNumber = VERSION_NUMBER;
    return 1;
}

EXPORT uint8_t HidD_GetPreparsedData(intptr_t h, intptr_t *pp)
{
    if (!handle_ok(h)) return 0;
    uint32_t *p = malloc(16);
    p[0] = PREPARSED_MAGIC;
    *pp = (intptr_t)p;
    return 1;
}

EXPORT uint8_t HidD_FreePreparsedData(intptr_t pp)
{
    uint32_t *p = (uint32_t *)pp;
    if (!p || p[0] != PREPARSED_MAGIC) return 0;
    p[0] = 0;
    free(p);
    return 1;
}

EXPORT int32_t HidP_GetCaps(intptr_t pp, HIDP_CAPS *caps)
{
    uint32_t *p = (uint32_t *)pp;
    if (!p || p[0] != PREPARSED_MAGIC) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    memset(caps, 0, sizeof *caps);
    caps->Usage = 0x05;          /* game pad */
    caps->UsagePage = 0x01;      /* generic desktop */
    caps->InputReportByteLength = INPUT_LEN;
    caps->OutputReportByteLength = OUTPUT_LEN;
    caps->FeatureReportByteLength = FEATURE_LEN;
    caps->NumberLinkCollectionNodes = 1;
    return HIDP_STATUS_SUCCESS;
}

EXPORT uint8_t HidD_SetNumInputBuffers(intptr_t h, uint32_t n) { return handle_ok(h) && n >= 2 && n <= 512; }

EXPORT uint8_t HidD_GetFeature(intptr_t h, void *buf, uint32_t len)
{
    if (!handle_ok(h)) return 0;
    if (len < FEATURE_LEN) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    uint8_t *r = buf;
    uint8_t id = r[0];
    memset(r, 0, len);
    r[0] = id;
    pthread_mutex_lock(&g_lock);
    int64_t now = now_ns();
    int ok = 1;
    switch (id) {
    case 0x20: firmware_info(r); break;
    case 0x22: manufacturing_info(r); break;
    case 0x81:
        if (g_test_time_ns < 0) { r[3] = 0; break; }   /* idle */
        r[1] = g_test_cmd[1];
        r[2] = g_test_cmd[2];
        if (now - g_test_time_ns < 15000000LL) { r[3] = 1; break; }  /* still running */
        r[3] = 2;                                                      /* complete */
        if (!test_answer(g_test_cmd, &r[4])) r[4] = 0x81;              /* unknown command: error status */
        break;
    case 0x85:
        r[1] = 0x02;
        r[2] = g_verify_time_ns < 0 ? 0x80 : (now - g_verify_time_ns < 120000000LL ? 0xF0 : 0x01);
        break;
    default:
        ok = 0;
        errno = ERROR_GEN_FAILURE;
    }
    pthread_mutex_unlock(&g_lock);
    return (uint8_t)ok;
}

EXPORT uint8_t HidD_SetFeature(intptr_t h, void *buf, uint32_t len)
{
    if (!handle_ok(h)) return 0;
    uint8_t *r = buf;
    switch (r[0]) {
    case 0x80: case 0x84: case 0x21: break;
    default: errno = ERROR_GEN_FAILURE; return 0;
    }
    record(1, r, len < FEATURE_LEN ? (int)len : FEATURE_LEN);
    pthread_mutex_lock(&g_lock);
    if (r[0] == 0x80) {
        memset(g_test_cmd, 0, sizeof g_test_cmd);
        memcpy(g_test_cmd, r, len < FEATURE_LEN ? len : FEATURE_LEN);
        g_test_time_ns = now_ns();
    } else if (r[0] == 0x84 && r[1] == 0x02) {
        g_verify_time_ns = now_ns();
    }
    pthread_mutex_unlock(&g_lock);
    return 1;
}

/* ---------------------------------------------------------------- setupapi.dll */

EXPORT intptr_t SetupDiGetClassDevs(const GUID *g, const char *enumerator, void *hwnd, uint32_t flags)
{
    (void)g; (void)enumerator; (void)hwnd; (void)flags;
    return DEVINFO_SET;
}

EXPORT int SetupDiEnumDeviceInterfaces(intptr_t set, void *devinfo, const GUID *g, uint32_t index, SP_DEVICE_INTERFACE_DATA *d)
{
    (void)devinfo;
    int present;
    pthread_mutex_lock(&g_lock);
    present = is_present();
    pthread_mutex_unlock(&g_lock);
    if (set != DEVINFO_SET || memcmp(g, &HID_GUID, sizeof(GUID)) != 0 || index > 0 || !present) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    d->InterfaceClassGuid = HID_GUID;
    d->Flags = 1;   /* SPINT_ACTIVE */
    d->Reserved = 1;
    return 1;
}

/* the detail is a DWORD cbSize followed by the path; strings are narrow (UTF-8) on Mono */
EXPORT int SetupDiGetDeviceInterfaceDetail(intptr_t set, SP_DEVICE_INTERFACE_DATA *d, void *detail, uint32_t size, uint32_t *required, void *devinfo)
{
    (void)devinfo;
    uint32_t need = 4 + sizeof DEVICE_PATH;
    if (set != DEVINFO_SET || !d || d->Reserved != 1) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (required) *required = need;
    if (!detail || size < need) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy((uint8_t *)detail + 4, DEVICE_PATH, sizeof DEVICE_PATH);
    return 1;
}

EXPORT int SetupDiDestroyDeviceInfoList(intptr_t set) { return set == DEVINFO_SET; }

/* ---------------------------------------------------------------- control, for tests */

EXPORT void DsStub_SetPresent(int present)
{
    pthread_mutex_lock(&g_lock);
    g_present = present != 0;
    is_present();
    pthread_mutex_unlock(&g_lock);
}

EXPORT int DsStub_SentReportCount(void)
{
    int n;
    pthread_mutex_lock(&g_lock);
    n = g_sent_count;
    pthread_mutex_unlock(&g_lock);
    return n;
}

/* copies sent report number index into buf; kind 0 = output report, 1 = set-feature report */
EXPORT int DsStub_GetSentReport(int index, uint8_t *buf, int size, int *kind)
{
    int len = -1;
    pthread_mutex_lock(&g_lock);
    if (index >= 0 && index < g_sent_count) {
        len = g_sent[index].len < size ? g_sent[index].len : size;
        memcpy(buf, g_sent[index].data, len);
        if (kind) *kind = g_sent[index].kind;
    }
    pthread_mutex_unlock(&g_lock);
    return len;
}
