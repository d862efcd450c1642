/* Stand-in for Windows' ole32.dll and its Core Audio objects, so that the program runs under
 * Mono on Linux. It is not Windows' audio system: the default playback endpoint is the one
 * described by the Key=Value file that AURIDOSE_DEVICE names (see device.ini), and what it
 * "plays" is that file's WAV, looped on the clock. Mono calls these objects through their
 * vtables, in the order of the C# declarations in src/CoreAudio.cs; slots the program does not
 * call answer E_NOTIMPL. Memory handed to the program comes from malloc: Mono frees it with free(). */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef struct { uint16_t vt, r1, r2, r3; void *p1, *p2; } PROPVARIANT;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_NOTFOUND ((HRESULT)0x80070490)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define AUDCLNT_E_DEVICE_INVALIDATED ((HRESULT)0x88890004)
#define AUDCLNT_S_BUFFER_EMPTY ((HRESULT)0x08890001)
#define AUDCLNT_BUFFERFLAGS_SILENT 0x2
#define VT_LPWSTR 31
#define MAX_SESSIONS 16

static const GUID CLSID_MMDeviceEnumerator = {0xBCDE0395, 0xE52F, 0x467C, {0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E}};
static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IMMDeviceEnumerator = {0xA95664D2, 0x9614, 0x4F35, {0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6}};
static const GUID IID_IMMDevice = {0xD666063F, 0x1587, 0x4E43, {0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3E}};
static const GUID IID_IPropertyStore = {0x886D8EEB, 0x8CF2, 0x4446, {0x8D, 0x02, 0xCD, 0xBA, 0x1D, 0xBD, 0xCF, 0x99}};
static const GUID IID_IAudioEndpointVolume = {0x5CDF2C82, 0x841E, 0x4546, {0x97, 0x22, 0x0C, 0xF7, 0x40, 0x78, 0x22, 0x9A}};
static const GUID IID_IAudioMeterInformation = {0xC02216F6, 0x8C67, 0x4B5B, {0x9D, 0x00, 0xD0, 0x08, 0xE7, 0x3E, 0x00, 0x64}};
static const GUID IID_IAudioClient = {0x1CB9AD4C, 0xDBFA, 0x4C32, {0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2}};
static const GUID IID_IAudioCaptureClient = {0xC8ADBD64, 0xE71E, 0x48A0, {0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17}};
static const GUID IID_IAudioSessionManager = {0xBFA971F1, 0x4D5E, 0x40BB, {0x93, 0x5E, 0x96, 0x70, 0x39, 0xBF, 0xBE, 0xE4}};
static const GUID IID_IAudioSessionManager2 = {0x77AA99A0, 0x1BD6, 0x484F, {0x8B, 0xC7, 0x2C, 0x65, 0x4C, 0x9A, 0x9B, 0x6F}};
static const GUID IID_IAudioSessionEnumerator = {0xE2F5BB11, 0x0570, 0x40CA, {0xAC, 0xDD, 0x3A, 0xA0, 0x12, 0x77, 0xDE, 0xE8}};
static const GUID IID_IAudioSessionControl = {0xF4B1A599, 0x7266, 0x4319, {0xA8, 0xCA, 0xE7, 0x0A, 0xCB, 0x11, 0xE8, 0xCD}};
static const GUID IID_IAudioSessionControl2 = {0xBFB7FF88, 0x7239, 0x4FC9, {0x8F, 0xA2, 0x07, 0xC9, 0x50, 0xBE, 0x9C, 0x6D}};
static const GUID IID_ISimpleAudioVolume = {0x87CE5498, 0x68D6, 0x44E5, {0x92, 0x15, 0x6D, 0xA4, 0x7E, 0xF8, 0x83, 0xD8}};
static const GUID PKEY_Device_FriendlyName_fmtid = {0xA45C254E, 0xDF1C, 0x4EFD, {0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0}};

/* ---- the device file --------------------------------------------------------------------- */

typedef struct {
    int present;                 /* a file with an Id */
    char id[256], name[256];
    double volume;
    int muted, hardware;
    int nsessions;
    uint32_t pid[MAX_SESSIONS];
    float svol[MAX_SESSIONS];
    int16_t *samples;            /* the WAV, interleaved; NULL without one */
    long frames;
    int channels, rate;
} Device;

static Device dev;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char seenPath[4096];
static struct stat seenStat;
static int seenOk = -1;

static int64_t clock_frames(int rate) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * rate + (int64_t)t.tv_nsec * rate / 1000000000;
}

static uint32_t rd32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t rd16(const unsigned char *p) { return (uint16_t)(p[0] | p[1] << 8); }

/* Reads a 16-bit PCM WAV into dev. Anything else leaves no samples. */
static void load_wav(const char *path) {
    FILE *f = fopen(path, "rb");
    if (!f) return;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *b = malloc(n > 0 ? n : 1);
    if (n < 12 || fread(b, 1, n, f) != (size_t)n || memcmp(b, "RIFF", 4) || memcmp(b + 8, "WAVE", 4)) { free(b); fclose(f); return; }
    fclose(f);
    int channels = 0, rate = 0, bits = 0;
    for (long p = 12; p + 8 <= n;) {
        uint32_t size = rd32(b + p + 4);
        const unsigned char *c = b + p + 8;
        if (size > (uint32_t)(n - p - 8)) size = (uint32_t)(n - p - 8);
        if (!memcmp(b + p, "fmt ", 4) && size >= 16) {
            uint16_t tag = rd16(c);
            channels = rd16(c + 2); rate = (int)rd32(c + 4); bits = rd16(c + 14);
            if (tag != 1 && tag != 0xFFFE) bits = 0;
        } else if (!memcmp(b + p, "data", 4) && bits == 16 && channels > 0 && rate > 0) {
            long frames = size / (2 * channels);
            if (frames > 0) {
                dev.samples = malloc(frames * channels * 2);
                for (long i = 0; i < frames * channels; i++) dev.samples[i] = (int16_t)rd16(c + 2 * i);
                dev.frames = frames; dev.channels = channels; dev.rate = rate;
            }
            break;
        }
        p += 8 + size + (size & 1);
    }
    free(b);
}

static void trim(char *s) {
    char *e = s + strlen(s);
    while (e > s && (e[-1] == '\n' || e[-1] == '\r' || e[-1] == ' ' || e[-1] == '\t')) *--e = 0;
    char *b = s;
    while (*b == ' ' || *b == '\t') b++;
    memmove(s, b, strlen(b) + 1);
}

/* Reads the device file again when its path, size or time has changed. Called under lock. */
static void refresh(void) {
    const char *path = getenv("AURIDOSE_DEVICE");
    struct stat st;
    int ok = path && stat(path, &st) == 0;
    if (ok == seenOk && (!ok || (!strcmp(path, seenPath) && st.st_size == seenStat.st_size
            && st.st_mtim.tv_sec == seenStat.st_mtim.tv_sec && st.st_mtim.tv_nsec == seenStat.st_mtim.tv_nsec)))
        return;
    seenOk = ok;
    if (ok) { snprintf(seenPath, sizeof seenPath, "%s", path); seenStat = st; }
    free(dev.samples);
    memset(&dev, 0, sizeof dev);
    dev.volume = 1.0;
    FILE *f = ok ? fopen(path, "r") : NULL;
    if (!f) return;
    char line[1024], wav[4096] = "";
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        if (!eq || line[0] == '#') continue;
        *eq = 0;
        char *k = line, *v = eq + 1;
        trim(k); trim(v);
        if (!strcmp(k, "Id")) snprintf(dev.id, sizeof dev.id, "%s", v);
        else if (!strcmp(k, "Name")) snprintf(dev.name, sizeof dev.name, "%s", v);
        else if (!strcmp(k, "Volume")) dev.volume = atof(v);
        else if (!strcmp(k, "Muted")) dev.muted = atoi(v) != 0;
        else if (!strcmp(k, "Hardware")) dev.hardware = atoi(v) != 0;
        else if (!strcmp(k, "Wav")) {
            const char *slash = strrchr(path, '/');
            if (v[0] == '/' || !slash) snprintf(wav, sizeof wav, "%s", v);
            else snprintf(wav, sizeof wav, "%.*s/%s", (int)(slash - path), path, v);
        } else if (!strcmp(k, "Session") && dev.nsessions < MAX_SESSIONS) {
            unsigned pid; float vol;
            if (sscanf(v, "%u %f", &pid, &vol) == 2) { dev.pid[dev.nsessions] = pid; dev.svol[dev.nsessions++] = vol; }
        }
    }
    fclose(f);
    if (dev.volume < 0) dev.volume = 0;
    if (dev.volume > 1) dev.volume = 1;
    dev.present = dev.id[0] != 0;
    if (wav[0]) load_wav(wav);
}

/* UTF-8 to a malloc'd UTF-16 string, as Windows' LPWSTR. */
static uint16_t *wide(const char *s) {
    uint16_t *w = malloc((strlen(s) + 1) * sizeof(uint16_t)), *o = w;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *o++ = (uint16_t)(0xD800 | c >> 10); *o++ = (uint16_t)(0xDC00 | (c & 0x3FF)); }
        else *o++ = (uint16_t)c;
    }
    *o = 0;
    return w;
}

/* Largest absolute sample of the last 100 ms played. Called under lock. */
static float peak(void) {
    if (!dev.samples) return 0;
    int64_t end = clock_frames(dev.rate), n = dev.rate / 10;
    int m = 0;
    for (int64_t f = end - n; f < end; f++) {
        const int16_t *s = dev.samples + (f % dev.frames) * dev.channels;
        for (int c = 0; c < dev.channels; c++) { int a = abs(s[c]); if (a > m) m = a; }
    }
    return m / 32768.0f;
}

/* ---- COM objects ------------------------------------------------------------------------- */

/* An object hands out up to four interface pointers; each points at an Iface whose first
 * member is the vtable, as COM wants, and whose second finds the object. */
typedef struct Obj Obj;
typedef struct { void **vtbl; Obj *obj; } Iface;
struct Obj {
    Iface ifs[4];
    const GUID *iids[6];         /* IIDs answered */
    int slot[6];                 /* ... with this Iface */
    int niids;
    long refs;
    char id[256];                /* the endpoint this object belongs to */
    Obj *owner;                  /* held reference: capture client -> audio client */
    int channels, rate, started;
    int64_t delivered;
    int16_t *buffer;
    int nsessions;
    uint32_t pid[MAX_SESSIONS];
    float svol[MAX_SESSIONS];
};

static int same(const GUID *a, const GUID *b) { return !memcmp(a, b, sizeof(GUID)); }
#define OBJ(t) (((Iface *)(t))->obj)

static HRESULT QueryInterface(void *t, const GUID *iid, void **out) {
    Obj *o = OBJ(t);
    if (!out) return E_POINTER;
    *out = NULL;
    if (same(iid, &IID_IUnknown)) *out = &o->ifs[0];
    for (int i = 0; i < o->niids && !*out; i++)
        if (same(iid, o->iids[i])) *out = &o->ifs[o->slot[i]];
    if (!*out) return E_NOINTERFACE;
    __sync_add_and_fetch(&o->refs, 1);
    return S_OK;
}
static uint32_t AddRef(void *t) { return (uint32_t)__sync_add_and_fetch(&OBJ(t)->refs, 1); }
static uint32_t Release(void *t) {
    Obj *o = OBJ(t);
    long n = __sync_sub_and_fetch(&o->refs, 1);
    if (n == 0) {
        if (o->owner) Release(&o->owner->ifs[0]);
        free(o->buffer);
        free(o);
    }
    return (uint32_t)n;
}
static HRESULT NotImpl(void) { return E_NOTIMPL; }

/* A new object with one reference, for the endpoint id; answer() adds its interfaces. */
static Obj *make(const char *id) {
    Obj *o = calloc(1, sizeof(Obj));
    o->refs = 1;
    if (id) snprintf(o->id, sizeof o->id, "%s", id);
    return o;
}
static void answer(Obj *o, int slot, void **vtbl, const GUID *iid) {
    o->ifs[slot].vtbl = vtbl;
    o->ifs[slot].obj = o;
    o->iids[o->niids] = iid;
    o->slot[o->niids++] = slot;
}
/* The endpoint an object was made for is still the default one. Called under lock. */
static int alive(Obj *o) { return dev.present && !strcmp(dev.id, o->id); }
/* Takes the lock with the device file read again; fails when the object's endpoint is gone. */
static HRESULT enter(Obj *o) {
    pthread_mutex_lock(&lock);
    refresh();
    return alive(o) ? S_OK : AUDCLNT_E_DEVICE_INVALIDATED;
}
static HRESULT leave(HRESULT hr) { pthread_mutex_unlock(&lock); return hr; }

#define IUNKNOWN (void *)QueryInterface, (void *)AddRef, (void *)Release
#define NI (void *)NotImpl

/* IAudioEndpointVolume */
static HRESULT Vol_GetMasterVolumeLevel(void *t, float *db) {
    HRESULT hr = enter(OBJ(t));
    *db = dev.volume > 0 ? (float)fmax(-96.0, 20.0 * log10(dev.volume)) : -96.0f;
    return leave(hr);
}
static HRESULT Vol_GetMasterVolumeLevelScalar(void *t, float *v) {
    HRESULT hr = enter(OBJ(t));
    *v = (float)dev.volume;
    return leave(hr);
}
static HRESULT Vol_GetMute(void *t, int32_t *m) {
    HRESULT hr = enter(OBJ(t));
    *m = dev.muted;
    return leave(hr);
}
static HRESULT Vol_QueryHardwareSupport(void *t, uint32_t *mask) {
    HRESULT hr = enter(OBJ(t));
    *mask = dev.hardware ? 0x1 : 0;   /* ENDPOINT_HARDWARE_SUPPORT_VOLUME */
    return leave(hr);
}
static void *VolumeVtbl[] = { IUNKNOWN, NI, NI, NI, NI, NI, (void *)Vol_GetMasterVolumeLevel,
    (void *)Vol_GetMasterVolumeLevelScalar, NI, NI, NI, NI, NI, (void *)Vol_GetMute, NI, NI, NI,
    (void *)Vol_QueryHardwareSupport, NI };

/* IAudioMeterInformation, for the endpoint and for each session */
static HRESULT Meter_GetPeakValue(void *t, float *p) {
    HRESULT hr = enter(OBJ(t));
    *p = peak();
    return leave(hr);
}
static void *MeterVtbl[] = { IUNKNOWN, (void *)Meter_GetPeakValue, NI, NI, NI };

/* IAudioCaptureClient: the frames due since Start, in 10 ms packets */
static HRESULT Cap_GetNextPacketSize(void *t, uint32_t *frames) {
    Obj *c = OBJ(t)->owner;
    HRESULT hr = enter(c);
    *frames = c->started && clock_frames(c->rate) - c->delivered >= c->rate / 100 ? (uint32_t)(c->rate / 100) : 0;
    return leave(hr);
}
static HRESULT Cap_GetBuffer(void *t, int16_t **data, uint32_t *frames, uint32_t *flags, uint64_t *pos, uint64_t *qpc) {
    Obj *o = OBJ(t), *c = o->owner;
    uint32_t n = (uint32_t)(c->rate / 100);
    HRESULT hr = enter(c);
    if (hr == S_OK && !(c->started && clock_frames(c->rate) - c->delivered >= n)) hr = AUDCLNT_S_BUFFER_EMPTY;
    *data = NULL; *frames = 0; *flags = 0;
    if (pos) *pos = (uint64_t)c->delivered;
    if (qpc) *qpc = 0;
    if (hr == S_OK) {
        int playing = dev.samples && dev.channels == c->channels && dev.rate == c->rate;
        if (!o->buffer) o->buffer = malloc((size_t)n * c->channels * 2);
        for (uint32_t i = 0; i < n && playing; i++)
            memcpy(o->buffer + i * c->channels, dev.samples + ((c->delivered + i) % dev.frames) * c->channels, c->channels * 2);
        *data = o->buffer; *frames = n;
        *flags = playing ? 0 : AUDCLNT_BUFFERFLAGS_SILENT;
    }
    return leave(hr);
}
static HRESULT Cap_ReleaseBuffer(void *t, uint32_t frames) {
    OBJ(t)->owner->delivered += frames;
    return S_OK;
}
static void *CaptureVtbl[] = { IUNKNOWN, (void *)Cap_GetBuffer, (void *)Cap_ReleaseBuffer, (void *)Cap_GetNextPacketSize };

/* IAudioClient: a loopback stream in the WAV's own format */
static HRESULT Client_Initialize(void *t, int mode, uint32_t flags, int64_t duration, int64_t period, const unsigned char *fmt, const GUID *session) {
    Obj *o = OBJ(t);
    if (!fmt) return E_POINTER;
    o->channels = rd16(fmt + 2);
    o->rate = (int)rd32(fmt + 4);
    return o->channels > 0 && o->rate >= 100 ? S_OK : E_NOTIMPL;
}
static HRESULT Client_GetMixFormat(void *t, unsigned char **out) {
    HRESULT hr = enter(OBJ(t));
    int channels = dev.samples ? dev.channels : 2, rate = dev.samples ? dev.rate : 48000;
    leave(hr);
    /* WAVEFORMATEX: PCM, channels, rate, bytes per second, block align, 16 bits, no extra */
    unsigned char *f = calloc(1, 18);
    uint16_t v16[] = { 1, (uint16_t)channels };
    uint32_t v32[] = { (uint32_t)rate, (uint32_t)(rate * channels * 2) };
    uint16_t tail[] = { (uint16_t)(channels * 2), 16, 0 };
    memcpy(f, v16, 4); memcpy(f + 4, v32, 8); memcpy(f + 12, tail, 6);
    *out = f;
    return hr;
}
static HRESULT Client_Start(void *t) {
    Obj *o = OBJ(t);
    if (!o->rate) return E_NOTIMPL;
    o->delivered = clock_frames(o->rate);
    o->started = 1;
    return S_OK;
}
static HRESULT Client_Stop(void *t) { OBJ(t)->started = 0; return S_OK; }
static HRESULT Client_GetService(void *t, const GUID *iid, void **out) {
    Obj *o = OBJ(t);
    *out = NULL;
    if (!same(iid, &IID_IAudioCaptureClient)) return E_NOINTERFACE;
    if (!o->rate) return E_NOTIMPL;
    Obj *c = make(o->id);
    answer(c, 0, CaptureVtbl, &IID_IAudioCaptureClient);
    c->owner = o;
    AddRef(t);
    *out = &c->ifs[0];
    return S_OK;
}
static void *ClientVtbl[] = { IUNKNOWN, (void *)Client_Initialize, NI, NI, NI, NI, (void *)Client_GetMixFormat, NI,
    (void *)Client_Start, (void *)Client_Stop, NI, NI, (void *)Client_GetService };

/* A session: IAudioSessionControl2, ISimpleAudioVolume and IAudioMeterInformation */
static HRESULT Ses_GetState(void *t, int32_t *state) { *state = 1; return S_OK; }
static HRESULT Ses_GetProcessId(void *t, uint32_t *pid) { *pid = OBJ(t)->pid[0]; return S_OK; }
static HRESULT Ses_IsSystemSoundsSession(void *t) { return OBJ(t)->pid[0] == 0 ? S_OK : S_FALSE; }
static HRESULT Ses_GetMasterVolume(void *t, float *v) { *v = OBJ(t)->svol[0]; return S_OK; }
static HRESULT Ses_GetMute(void *t, int32_t *m) { *m = 0; return S_OK; }
static void *SessionVtbl[] = { IUNKNOWN, (void *)Ses_GetState, NI, NI, NI, NI, NI, NI, NI, NI, NI, NI,
    (void *)Ses_GetProcessId, (void *)Ses_IsSystemSoundsSession, NI };
static void *SimpleVolumeVtbl[] = { IUNKNOWN, NI, (void *)Ses_GetMasterVolume, NI, (void *)Ses_GetMute };

/* IAudioSessionEnumerator: the sessions of the file when it was made */
static HRESULT Enum_GetCount(void *t, int32_t *n) { *n = OBJ(t)->nsessions; return S_OK; }
static HRESULT Enum_GetSession(void *t, int32_t i, void **out) {
    Obj *e = OBJ(t);
    *out = NULL;
    if (i < 0 || i >= e->nsessions) return E_NOTFOUND;
    Obj *s = make(e->id);
    answer(s, 0, SessionVtbl, &IID_IAudioSessionControl2);
    answer(s, 0, SessionVtbl, &IID_IAudioSessionControl);
    answer(s, 1, SimpleVolumeVtbl, &IID_ISimpleAudioVolume);
    answer(s, 2, MeterVtbl, &IID_IAudioMeterInformation);
    s->pid[0] = e->pid[i];
    s->svol[0] = e->svol[i];
    *out = &s->ifs[0];
    return S_OK;
}
static void *SessionEnumVtbl[] = { IUNKNOWN, (void *)Enum_GetCount, (void *)Enum_GetSession };

/* IAudioSessionManager2 */
static HRESULT Mgr_GetSessionEnumerator(void *t, void **out) {
    Obj *e = make(OBJ(t)->id);
    answer(e, 0, SessionEnumVtbl, &IID_IAudioSessionEnumerator);
    if (enter(e) == S_OK) {
        e->nsessions = dev.nsessions;
        memcpy(e->pid, dev.pid, sizeof dev.pid);
        memcpy(e->svol, dev.svol, sizeof dev.svol);
    }
    leave(S_OK);
    *out = &e->ifs[0];
    return S_OK;
}
static void *ManagerVtbl[] = { IUNKNOWN, NI, NI, (void *)Mgr_GetSessionEnumerator, NI, NI, NI, NI };

/* IPropertyStore: the friendly name */
static HRESULT Props_GetValue(void *t, const PROPERTYKEY *key, PROPVARIANT *pv) {
    memset(pv, 0, sizeof *pv);
    if (!same(&key->fmtid, &PKEY_Device_FriendlyName_fmtid) || key->pid != 14) return S_OK;
    HRESULT hr = enter(OBJ(t));
    pv->vt = VT_LPWSTR;
    pv->p1 = wide(dev.name);
    return leave(hr);
}
static void *PropsVtbl[] = { IUNKNOWN, NI, NI, (void *)Props_GetValue, NI, NI };

/* IMMDevice */
static HRESULT Dev_Activate(void *t, const GUID *iid, uint32_t ctx, void *params, void **out) {
    Obj *d = OBJ(t), *o = make(d->id);
    if (same(iid, &IID_IAudioEndpointVolume)) answer(o, 0, VolumeVtbl, iid);
    else if (same(iid, &IID_IAudioMeterInformation)) answer(o, 0, MeterVtbl, iid);
    else if (same(iid, &IID_IAudioClient)) answer(o, 0, ClientVtbl, iid);
    else if (same(iid, &IID_IAudioSessionManager2) || same(iid, &IID_IAudioSessionManager)) {
        answer(o, 0, ManagerVtbl, &IID_IAudioSessionManager2);
        answer(o, 0, ManagerVtbl, &IID_IAudioSessionManager);
    } else { free(o); *out = NULL; return E_NOINTERFACE; }
    *out = &o->ifs[0];
    return S_OK;
}
static HRESULT Dev_OpenPropertyStore(void *t, uint32_t access, void **out) {
    Obj *p = make(OBJ(t)->id);
    answer(p, 0, PropsVtbl, &IID_IPropertyStore);
    *out = &p->ifs[0];
    return S_OK;
}
static HRESULT Dev_GetId(void *t, uint16_t **id) { *id = wide(OBJ(t)->id); return S_OK; }
static HRESULT Dev_GetState(void *t, uint32_t *state) { *state = 1; return S_OK; }
static void *DeviceVtbl[] = { IUNKNOWN, (void *)Dev_Activate, (void *)Dev_OpenPropertyStore, (void *)Dev_GetId, (void *)Dev_GetState };

/* IMMDeviceEnumerator: only the default render endpoint */
static HRESULT Enumerator_GetDefaultAudioEndpoint(void *t, int flow, int role, void **out) {
    *out = NULL;
    pthread_mutex_lock(&lock); refresh();
    Obj *d = dev.present && flow == 0 ? make(dev.id) : NULL;
    pthread_mutex_unlock(&lock);
    if (!d) return E_NOTFOUND;
    answer(d, 0, DeviceVtbl, &IID_IMMDevice);
    *out = &d->ifs[0];
    return S_OK;
}
static void *EnumeratorVtbl[] = { IUNKNOWN, NI, (void *)Enumerator_GetDefaultAudioEndpoint, NI, NI, NI };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *iid, void **out) {
    if (!out) return E_POINTER;
    *out = NULL;
    if (!same(clsid, &CLSID_MMDeviceEnumerator)) return REGDB_E_CLASSNOTREG;
    Obj *o = make(NULL);
    answer(o, 0, EnumeratorVtbl, &IID_IMMDeviceEnumerator);
    HRESULT hr = QueryInterface(&o->ifs[0], iid, out);
    Release(&o->ifs[0]);
    return hr;
}

HRESULT PropVariantClear(PROPVARIANT *pv) {
    if (!pv) return E_POINTER;
    if (pv->vt == VT_LPWSTR) free(pv->p1);
    memset(pv, 0, sizeof *pv);
    return S_OK;
}
