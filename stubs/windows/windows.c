/*
 * Stand-in for the Windows calls that GalbeTo's HID code and the modern-standby registration
 * make (hid.dll, setupapi.dll, kernel32.dll, User32), with a Brivelor touch controller behind
 * them. Not Windows: only the functions this library calls, built and mapped by Stubs.targets.
 *
 * With PEN_STANDIN=brivelor it lists one HID interface of vendor 0x04F3 whose input and output
 * reports are 65 bytes. An output report [3, 0, 4, 'T', code, a, b] stores (a, b) under code;
 * [3, 0, 4, 'S', code, ...] answers the input report [3, 0, 'R', code, a, b] to every open handle,
 * and for code 0x76 [3, 0, 'R', 0x76, 1, battery], the battery read from PEN_STANDIN_BATTERY.
 * StandInResume() calls the registered suspend/resume callback as Windows does when it leaves
 * modern standby.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define REPORT_LENGTH 65
#define QUEUE_REPORTS 64
#define DEVICE_PATH "\\\\?\\hid#vid_04f3&pid_2b5c&col01#standin#{4d1e55b2-f16f-11cf-88cb-001111000030}"

typedef int32_t BOOL;

typedef struct
{
    uint32_t data1;
    uint16_t data2, data3;
    uint8_t data4[8];
} GUID;

/* One open handle: its own queue of input reports and the reads pending on it. */
typedef struct handle
{
    struct handle *next;
    unsigned char reports[QUEUE_REPORTS][REPORT_LENGTH];
    int first, count;
    int pending;
    unsigned cancels;
} handle;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static handle *handles;
static unsigned char stored[256][2];
static int info_set, empty_set;

static int has_controller(void)
{
    const char *which = getenv("PEN_STANDIN");
    return which && strcmp(which, "brivelor") == 0;
}

void HidD_GetHidGuid(GUID *guid)
{
    static const GUID hid = {0x4d1e55b2, 0xf16f, 0x11cf, {0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30}};
    *guid = hid;
}

/* The list is decided when it is made: one interface with a controller, none without. */
void *SetupDiGetClassDevs(GUID *guid, const char *enumerator, void *parent, uint32_t flags)
{
    return has_controller() ? (void *)&info_set : (void *)&empty_set;
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
    return 1;
}

BOOL SetupDiEnumDeviceInterfaces(void *set, void *info, GUID *guid, uint32_t index, void *data)
{
    return set == &info_set && index == 0;
}

/* The detail is the size field, then the path as ANSI text. */
BOOL SetupDiGetDeviceInterfaceDetail(void *set, void *data, char *detail, uint32_t size, uint32_t *required, void *info)
{
    uint32_t needed = 4 + sizeof(DEVICE_PATH);
    if (required)
        *required = needed;
    if (set != &info_set || !detail || size < needed)
        return 0;
    memcpy(detail + 4, DEVICE_PATH, sizeof(DEVICE_PATH));
    return 1;
}

/* Handles are heap addresses, far from any small file descriptor; -1 is the invalid handle. */
void *CreateFile(const char *path, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t attributes, void *template_file)
{
    if (!has_controller() || strcmp(path, DEVICE_PATH) != 0)
        return (void *)(intptr_t)-1;
    handle *h = calloc(1, sizeof(handle));
    pthread_mutex_lock(&lock);
    h->next = handles;
    handles = h;
    pthread_mutex_unlock(&lock);
    return h;
}

static handle **find(void *h)
{
    handle **p = &handles;
    while (*p && *p != h)
        p = &(*p)->next;
    return *p ? p : NULL;
}

BOOL CloseHandle(void *h)
{
    pthread_mutex_lock(&lock);
    handle **p = find(h);
    if (p)
    {
        *p = (*p)->next;
        free(h);
    }
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

BOOL HidD_GetAttributes(void *h, int32_t *attributes)
{
    uint16_t *ids = (uint16_t *)(attributes + 1);
    ids[0] = 0x04F3;
    ids[1] = 0x2B5C;
    ids[2] = 0x0100;
    return 1;
}

BOOL HidD_GetPreparsedData(void *h, void **data)
{
    *data = &info_set;
    return 1;
}

BOOL HidD_FreePreparsedData(void *data)
{
    return 1;
}

/* HIDP_CAPS: usage, usage page, then the input, output and feature report lengths. */
int32_t HidP_GetCaps(void *data, uint16_t *caps)
{
    memset(caps, 0, 64);
    caps[0] = 0x01;
    caps[1] = 0xFF00;
    caps[2] = REPORT_LENGTH;
    caps[3] = REPORT_LENGTH;
    return 0x00110000;
}

/* Blocks until an input report is queued on the handle or the read is cancelled. */
BOOL ReadFile(void *h, unsigned char *buffer, uint32_t length, uint32_t *read, void *overlapped)
{
    BOOL ok = 0;
    *read = 0;
    pthread_mutex_lock(&lock);
    handle *d = find(h) ? h : NULL;
    if (d && length >= REPORT_LENGTH)
    {
        unsigned cancels = d->cancels;
        d->pending++;
        while (d->count == 0 && d->cancels == cancels)
            pthread_cond_wait(&changed, &lock);
        d->pending--;
        if (d->count > 0)
        {
            memcpy(buffer, d->reports[d->first], REPORT_LENGTH);
            d->first = (d->first + 1) % QUEUE_REPORTS;
            d->count--;
            *read = REPORT_LENGTH;
            ok = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Cancels only the reads pending now, as Windows does. */
BOOL CancelIoEx(void *h, void *overlapped)
{
    pthread_mutex_lock(&lock);
    handle *d = find(h) ? h : NULL;
    BOOL ok = d && d->pending > 0;
    if (ok)
    {
        d->cancels++;
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The controller: answers go to every open handle; a full queue drops its oldest report. */
static void answer(unsigned char code, unsigned char a, unsigned char b)
{
    for (handle *d = handles; d; d = d->next)
    {
        if (d->count == QUEUE_REPORTS)
        {
            d->first = (d->first + 1) % QUEUE_REPORTS;
            d->count--;
        }
        unsigned char *report = d->reports[(d->first + d->count) % QUEUE_REPORTS];
        memset(report, 0, REPORT_LENGTH);
        report[0] = 3;
        report[2] = 'R';
        report[3] = code;
        report[4] = a;
        report[5] = b;
        d->count++;
    }
    pthread_cond_broadcast(&changed);
}

BOOL WriteFile(void *h, const unsigned char *data, uint32_t length, uint32_t *written, void *overlapped)
{
    *written = 0;
    pthread_mutex_lock(&lock);
    BOOL ok = find(h) != NULL && length == REPORT_LENGTH && data[0] == 3 && data[1] == 0 && data[2] == 4;
    if (ok && data[3] == 'T')
    {
        stored[data[4]][0] = data[5];
        stored[data[4]][1] = data[6];
    }
    else if (ok && data[3] == 'S' && data[4] == 0x76)
    {
        const char *battery = getenv("PEN_STANDIN_BATTERY");
        answer(0x76, 1, (unsigned char)(battery ? atoi(battery) : 0));
    }
    else if (ok && data[3] == 'S')
    {
        answer(data[4], stored[data[4]][0], stored[data[4]][1]);
    }
    pthread_mutex_unlock(&lock);
    if (ok)
        *written = length;
    return ok;
}

typedef unsigned long long (*notify_callback)(void *context, unsigned long long type, void *setting);

typedef struct
{
    notify_callback callback;
    void *context;
} notify_parameters;

static notify_parameters notify;

void *RegisterSuspendResumeNotification(notify_parameters *recipient, uint32_t flags)
{
    notify = *recipient;
    return &notify;
}

BOOL UnregisterSuspendResumeNotification(void *registration)
{
    memset(&notify, 0, sizeof(notify));
    return 1;
}

/* Device side: leaving modern standby (DEVICE_NOTIFY_RESUME), on the caller's thread. */
void StandInResume(void)
{
    if (notify.callback)
        notify.callback(notify.context, 7, NULL);
}
