/* Stand-in for s7onlinx64.dll, the native S7 online access library (a device) that the tunnel
 * service calls through S7Imports. Plain loopback: each open of a device name gives a new
 * handle; what is sent on a handle is kept and handed back, oldest first, by receive. It keeps
 * the last error number, the window and message registered per handle (it posts no messages),
 * and the simulation and tunnel switch states, all in this process only.
 * Error numbers are the stand-in's own (S7ONL_E_*). Device names are UTF-16, as Mono marshals
 * LPWStr. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_HANDLES 64
#define NAME_LEN 128

enum { S7ONL_E_NAME = 1, S7ONL_E_HANDLES = 2, S7ONL_E_HANDLE = 3, S7ONL_E_NODATA = 4, S7ONL_E_MEMORY = 5 };

typedef struct msg { struct msg *next; uint32_t len; unsigned char data[]; } msg_t;

typedef struct {
    int used, async;
    uint16_t name[NAME_LEN];
    msg_t *first, *last;
    void *hwnd;
    unsigned short hwnd_msg;
} s7dev;

static s7dev devs[MAX_HANDLES + 1];  /* handle = index, 0 unused */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int last_errno, simulation, tunnel_switch;
static void *sim_hwnd;
static unsigned short sim_msg;

static int fail(int err) { last_errno = err; return -1; }

static int wlen(const uint16_t *s) { int n = 0; while (s[n]) n++; return n; }

static int same_name(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b) { a++; b++; }
    return *a == *b;
}

static s7dev *dev(int h) { return h > 0 && h <= MAX_HANDLES && devs[h].used ? &devs[h] : NULL; }

static int open_dev(const uint16_t *device, int async)
{
    int h, r = -1;
    if (!device || !device[0] || wlen(device) >= NAME_LEN) return fail(S7ONL_E_NAME);
    pthread_mutex_lock(&lock);
    for (h = 1; h <= MAX_HANDLES && devs[h].used; h++);
    if (h > MAX_HANDLES) r = fail(S7ONL_E_HANDLES);
    else {
        memset(&devs[h], 0, sizeof devs[h]);
        devs[h].used = 1;
        devs[h].async = async;
        memcpy(devs[h].name, device, (wlen(device) + 1) * sizeof(uint16_t));
        last_errno = 0;
        r = h;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

int SCP_openW(const uint16_t *device) { return open_dev(device, 0); }

int SCP_open_async(const uint16_t *device) { return open_dev(device, 1); }

static int put(s7dev *d, uint32_t length, const void *buffer)
{
    msg_t *m = malloc(sizeof *m + length);
    if (!m) return fail(S7ONL_E_MEMORY);
    m->next = NULL;
    m->len = length;
    if (length) memcpy(m->data, buffer, length);
    if (d->last) d->last->next = m; else d->first = m;
    d->last = m;
    return 0;
}

/* Takes the oldest message; copies what fits into buffer, reports its full length. */
static int take(s7dev *d, uint32_t buffer_length, void *buffer, uint32_t *data_length)
{
    msg_t *m = d->first;
    *data_length = 0;
    if (!m) return fail(S7ONL_E_NODATA);
    d->first = m->next;
    if (!d->first) d->last = NULL;
    memcpy(buffer, m->data, m->len < buffer_length ? m->len : buffer_length);
    *data_length = m->len;
    free(m);
    return 0;
}

int SCP_send(int dllHandle, unsigned short length, const void *buffer)
{
    int r;
    pthread_mutex_lock(&lock);
    s7dev *d = dev(dllHandle);
    r = d ? put(d, length, buffer) : fail(S7ONL_E_HANDLE);
    if (!r) last_errno = 0;
    pthread_mutex_unlock(&lock);
    return r;
}

/* timeout is not waited for: with nothing sent before, receive fails at once. */
int SCP_receive(int dllHandle, short timeout, unsigned short *dataLength, unsigned short bufferLength, void *buffer)
{
    int r;
    uint32_t n = 0;
    (void)timeout;
    pthread_mutex_lock(&lock);
    s7dev *d = dev(dllHandle);
    r = d ? take(d, bufferLength, buffer, &n) : fail(S7ONL_E_HANDLE);
    if (!r) last_errno = 0;
    *dataLength = (unsigned short)(n > 0xFFFF ? 0xFFFF : n);
    pthread_mutex_unlock(&lock);
    return r;
}

int SCP_send_receive(int dllHandle, uint32_t snd_length, const void *snd_buffer,
                     uint32_t rcv_length, void *rcv_buffer, uint32_t *DataLength)
{
    int r;
    pthread_mutex_lock(&lock);
    s7dev *d = dev(dllHandle);
    *DataLength = 0;
    r = d ? put(d, snd_length, snd_buffer) : fail(S7ONL_E_HANDLE);
    if (!r) r = take(d, rcv_length, rcv_buffer, DataLength);
    if (!r) last_errno = 0;
    pthread_mutex_unlock(&lock);
    return r;
}

int SCP_close(int dllHandle)
{
    int r = 0;
    pthread_mutex_lock(&lock);
    s7dev *d = dev(dllHandle);
    if (!d) r = fail(S7ONL_E_HANDLE);
    else {
        while (d->first) { msg_t *m = d->first; d->first = m->next; free(m); }
        memset(d, 0, sizeof *d);
        last_errno = 0;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

int SCP_get_errno(void) { return last_errno; }

int SetSinecHWndMsg(int dllHandle, void *hSinecHandle, unsigned short message)
{
    int r = 0;
    pthread_mutex_lock(&lock);
    s7dev *d = dev(dllHandle);
    if (!d) r = fail(S7ONL_E_HANDLE);
    else { d->hwnd = hSinecHandle; d->hwnd_msg = message; last_errno = 0; }
    pthread_mutex_unlock(&lock);
    return r;
}

int SetSinecHWnd(int dllHandle, void *hSinecHandle) { return SetSinecHWndMsg(dllHandle, hSinecHandle, 0); }

/* The number of handles open on the device name; query_type is not told apart. */
int OnlDll_CheckDevOpen(const uint16_t *device, int query_type)
{
    int h, n = 0;
    (void)query_type;
    if (!device || !device[0]) return fail(S7ONL_E_NAME);
    pthread_mutex_lock(&lock);
    for (h = 1; h <= MAX_HANDLES; h++)
        if (devs[h].used && same_name(devs[h].name, device)) n++;
    pthread_mutex_unlock(&lock);
    return n;
}

int OnlDll_SimulationOnOff(unsigned int nextState) { simulation = nextState != 0; return 0; }

int OnlDll_SimulationOnOffCheck(void) { return simulation; }

int OnlDll_IsSimulationOn(void) { return simulation; }

int OnlDll_SimulationOnOffSetMsg(void *hSinecHandle, unsigned short Message, int OnOff)
{
    sim_hwnd = hSinecHandle;
    sim_msg = Message;
    simulation = OnOff != 0;
    return 0;
}

/* 1 while the tunnel switch is on, 0 while off. */
int OnlDll_TunnelSwitchCheck(void) { return tunnel_switch; }

/* Flips the tunnel switch and returns its new state. */
int OnlDll_TunnelSwitchOnOff(void) { tunnel_switch = !tunnel_switch; return tunnel_switch; }
