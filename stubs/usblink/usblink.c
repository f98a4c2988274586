/*
 * Stand-in for the Quabetia wheel and its usblink.dll driver (see README). It is not the vendor's
 * library: it behaves like one attached wheel so the plugin's link code runs end to end.
 *
 * Exports the functions of src/UsbLink/Native.cs with the same struct layouts, plus
 * usblink_stub_inject, which queues a device-to-host message (a button press, a keyframe request).
 * Settings are read from the environment when the device is opened:
 *   USBLINK_STUB_SCREEN        panel size, "800x480"
 *   USBLINK_STUB_LEDS          LED count, 18
 *   USBLINK_STUB_BLOB_VERSION  logic-blob version, 1
 *   USBLINK_STUB_BLOB_CRC      logic-blob CRC, 0
 *   USBLINK_STUB_TELEMETRY     path of the telemetry list (JSON) the wheel carries, none
 *   USBLINK_STUB_RATE          bytes per second the link drains, 1000000
 *   USBLINK_STUB_BUFFER        the wheel's transmit buffer in bytes, 262144
 *   USBLINK_STUB_CAPTURE       file that gets every host-to-device message as
 *                              u8 channel, u8 type, u32 length (LE), payload
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define OK 0
#define ERR_NOT_SUPPORTED 5
#define ERR_NOT_FOUND 8
#define ERR_FULL 11
#define ERR_TIMEOUT 131

#define WHEEL_PATH "usblink://quabetia/core-f1/1"
#define WHEEL_SERIAL 0x51A70001u
#define WHEEL_HW_ID 1

typedef struct {
    char path[260];
    uint16_t hw_id;
    uint32_t serial;
    uint8_t role;
    uint8_t iface;
    uint8_t in_use;
    uint8_t reserved;
    uint32_t owner_pid;
    char name[64];
} usblink_device;

typedef struct {
    uint16_t protocol_version;
    uint16_t hw_id;
    uint32_t serial;
    uint8_t role;
    uint8_t fw_major;
    uint8_t fw_minor;
    uint8_t fw_patch;
    uint16_t max_message;
    uint8_t channel_count;
    uint8_t reserved;
} usblink_info;

typedef struct {
    uint8_t channel;
    uint8_t type;
    uint8_t seq;
    uint8_t reserved;
    uint32_t length;
    uint8_t *payload;
} usblink_message;

typedef struct queued {
    struct queued *next;
    uint8_t channel, type;
    uint32_t length;
    uint8_t payload[];
} queued;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static queued *inbox_head, *inbox_tail;
static uint8_t *delivered;          /* payload of the last received message */
static uint8_t seq;

static int screen_w, screen_h, led_count, blob_version;
static uint32_t blob_crc;
static double rate, buffer_size, pending;
static struct timespec drained_at;
static char telemetry_path[1024];
static FILE *capture;
static uint8_t mode;
static int opened;

static const char *env(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value != NULL && value[0] != '\0' ? value : fallback;
}

static double now_seconds(struct timespec *t)
{
    clock_gettime(CLOCK_MONOTONIC, t);
    return t->tv_sec + t->tv_nsec / 1e9;
}

/* Takes off what the link carried since the last look. */
static void drain(void)
{
    struct timespec t;
    double before = drained_at.tv_sec + drained_at.tv_nsec / 1e9;
    double elapsed = now_seconds(&t) - before;
    drained_at = t;
    pending -= rate * elapsed;
    if (pending < 0) pending = 0;
}

static void record(uint8_t channel, uint8_t type, const uint8_t *payload, uint32_t length)
{
    uint8_t header[6] = { channel, type, (uint8_t)length, (uint8_t)(length >> 8),
                          (uint8_t)(length >> 16), (uint8_t)(length >> 24) };
    if (capture == NULL) return;
    fwrite(header, 1, sizeof header, capture);
    if (length > 0) fwrite(payload, 1, length, capture);
    fflush(capture);
}

static void put16(uint8_t *p, uint32_t v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); }
static void put32(uint8_t *p, uint32_t v) { put16(p, v); put16(p + 2, v >> 16); }

uint32_t usblink_api_version(void) { return 1; }

const char *usblink_result_text(int result)
{
    switch (result) {
    case OK: return "ok";
    case ERR_NOT_SUPPORTED: return "not supported";
    case ERR_NOT_FOUND: return "device not found";
    case ERR_FULL: return "transmit buffer full";
    case 130: return "device gone";
    case ERR_TIMEOUT: return "timed out";
    default: return "error";
    }
}

int usblink_enumerate(usblink_device *list, uint32_t cap, uint32_t *count)
{
    *count = 0;
    if (cap < 1) return OK;
    memset(&list[0], 0, sizeof list[0]);
    strcpy(list[0].path, WHEEL_PATH);
    list[0].hw_id = WHEEL_HW_ID;
    list[0].serial = WHEEL_SERIAL;
    list[0].iface = 1;
    strcpy(list[0].name, "Quabetia CORE F1 (stand-in)");
    *count = 1;
    return OK;
}

int usblink_open(const char *path, void **handle)
{
    *handle = NULL;
    if (path == NULL || strcmp(path, WHEEL_PATH) != 0) return ERR_NOT_FOUND;

    pthread_mutex_lock(&lock);
    if (sscanf(env("USBLINK_STUB_SCREEN", "800x480"), "%dx%d", &screen_w, &screen_h) != 2)
        screen_w = screen_h = 0;
    led_count = atoi(env("USBLINK_STUB_LEDS", "18"));
    blob_version = atoi(env("USBLINK_STUB_BLOB_VERSION", "1"));
    blob_crc = (uint32_t)strtoul(env("USBLINK_STUB_BLOB_CRC", "0"), NULL, 0);
    snprintf(telemetry_path, sizeof telemetry_path, "%s", env("USBLINK_STUB_TELEMETRY", ""));
    rate = atof(env("USBLINK_STUB_RATE", "1000000"));
    buffer_size = atof(env("USBLINK_STUB_BUFFER", "262144"));
    pending = 0;
    now_seconds(&drained_at);
    if (capture != NULL) fclose(capture);
    capture = getenv("USBLINK_STUB_CAPTURE") ? fopen(getenv("USBLINK_STUB_CAPTURE"), "wb") : NULL;
    while (inbox_head != NULL) { queued *q = inbox_head; inbox_head = q->next; free(q); }
    inbox_tail = NULL;
    mode = 0;
    opened++;
    pthread_mutex_unlock(&lock);

    *handle = (void *)&opened;
    return OK;
}

int usblink_close(void *handle)
{
    pthread_mutex_lock(&lock);
    if (--opened == 0 && capture != NULL) { fclose(capture); capture = NULL; }
    pthread_mutex_unlock(&lock);
    return OK;
}

int usblink_get_info(void *handle, usblink_info *info, uint8_t *extra, uint32_t extra_cap, uint32_t *extra_len)
{
    memset(info, 0, sizeof *info);
    info->protocol_version = 1;
    info->hw_id = WHEEL_HW_ID;
    info->serial = WHEEL_SERIAL;
    info->fw_major = 1;
    info->max_message = 65535;
    info->channel_count = 7;
    *extra_len = 0;
    return OK;
}

int usblink_send(void *handle, uint8_t channel, uint8_t type, const uint8_t *payload, uint32_t length)
{
    int result = OK;
    pthread_mutex_lock(&lock);
    drain();
    if (pending + length > buffer_size) {
        result = ERR_FULL;
    } else {
        pending += length;
        record(channel, type, payload, length);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int usblink_tx_pending(void *handle, uint32_t *pending_bytes, uint32_t *capacity)
{
    pthread_mutex_lock(&lock);
    drain();
    *pending_bytes = (uint32_t)pending;
    *capacity = (uint32_t)buffer_size;
    pthread_mutex_unlock(&lock);
    return OK;
}

/* The telemetry list reply: status, u32 length, the list; length 0 when the wheel has none. */
static uint32_t telemetry_map(uint8_t *reply, uint32_t cap)
{
    uint32_t length = 0;
    FILE *file = telemetry_path[0] != '\0' ? fopen(telemetry_path, "rb") : NULL;
    if (file != NULL) {
        length = (uint32_t)fread(reply + 5, 1, cap - 5, file);
        fclose(file);
    }
    reply[0] = 0;
    put32(reply + 1, length);
    return 5 + length;
}

/* link/info: status, 14 reserved bytes, the record count, then records of sub id, length, data. */
static uint32_t link_info(uint8_t *reply)
{
    uint8_t *p = reply + 16;
    memset(reply, 0, 16);
    reply[15] = 3;
    p[0] = 3; p[1] = 13; memset(p + 2, 0, 13);
    put16(p + 2, (uint32_t)screen_w); put16(p + 4, (uint32_t)screen_h);
    put32(p + 11, (uint32_t)(screen_w * screen_h * 2));
    p += 15;
    p[0] = 4; p[1] = 8;
    put16(p + 2, (uint32_t)blob_version); put32(p + 4, blob_crc); put16(p + 8, 128);
    p += 10;
    p[0] = 5; p[1] = 3;
    put16(p + 2, (uint32_t)led_count); p[4] = 0;
    p += 5;
    return (uint32_t)(p - reply);
}

int usblink_request(void *handle, uint8_t channel, uint8_t type, const uint8_t *payload, uint32_t length,
                    uint8_t *reply, uint32_t reply_cap, uint32_t *reply_len, uint32_t timeout_ms)
{
    int result = OK;
    *reply_len = 0;
    pthread_mutex_lock(&lock);
    record(channel, type, payload, length);
    if (channel == 0 && type == 3 && length >= 1 && reply_cap >= 1) {
        mode = payload[0];
        reply[0] = 0;
        *reply_len = 1;
    } else if (channel == 0 && type == 1 && reply_cap >= 64) {
        *reply_len = link_info(reply);
    } else if (channel == 4 && type == 9 && reply_cap > 5) {
        *reply_len = telemetry_map(reply, reply_cap);
    } else {
        result = ERR_NOT_SUPPORTED;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int usblink_receive(void *handle, usblink_message *message, uint8_t *buffer, uint32_t cap, uint32_t timeout_ms)
{
    struct timespec deadline;
    queued *q;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += timeout_ms / 1000;
    deadline.tv_nsec += (long)(timeout_ms % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) { deadline.tv_sec++; deadline.tv_nsec -= 1000000000L; }

    pthread_mutex_lock(&lock);
    while (inbox_head == NULL)
        if (pthread_cond_timedwait(&arrived, &lock, &deadline) == ETIMEDOUT) break;
    q = inbox_head;
    if (q == NULL) { pthread_mutex_unlock(&lock); return ERR_TIMEOUT; }
    inbox_head = q->next;
    if (inbox_head == NULL) inbox_tail = NULL;
    free(delivered);
    delivered = (uint8_t *)q;
    message->channel = q->channel;
    message->type = q->type;
    message->seq = seq++;
    message->reserved = 0;
    message->length = q->length;
    message->payload = q->payload;
    pthread_mutex_unlock(&lock);
    return OK;
}

int usblink_stub_inject(uint8_t channel, uint8_t type, const uint8_t *payload, uint32_t length)
{
    queued *q = malloc(sizeof *q + length);
    if (q == NULL) return ERR_FULL;
    q->next = NULL;
    q->channel = channel;
    q->type = type;
    q->length = length;
    if (length > 0) memcpy(q->payload, payload, length);
    pthread_mutex_lock(&lock);
    if (inbox_tail != NULL) inbox_tail->next = q; else inbox_head = q;
    inbox_tail = q;
    pthread_cond_signal(&arrived);
    pthread_mutex_unlock(&lock);
    return OK;
}
