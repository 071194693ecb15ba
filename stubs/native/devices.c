/*
 * Stand-in device model: reads the devices file (path in FWSTUB_DEVICES, else the sample beside
 * this source), reads it again whenever it changes, and tells the Windows and device-library parts
 * when a device line appears or goes (plugging) or a paired child's connected flag flips.
 *
 * One device per line, fields "key=value" separated by ';' (blank lines and '#' comments skipped):
 *   path     device interface path, e.g. \\?\HID#VID_056E&PID_10FF#...#{4d1e55b2-...}
 *   vid, pid, rev, page, usage   hexadecimal
 *   name     product string
 *   bt       Bluetooth address (12 hex digits, ':' or '-' allowed) of a Bluetooth device
 *   version  firmware version X.Y.Z
 *   battery  level 0-100, or "none"
 *   mac      a Bridge E dongle's own MAC
 *   child    a dongle's paired child: addrType,MAC,VID,PID,connected(0/1),X.Y.Z,battery|none
 *   refuse   1: the device refuses firmware transfers (a dongle also those to its children)
 */
#define _GNU_SOURCE
#include "fwstub.h"

#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#ifndef FWSTUB_DEFAULT_DEVICES
#define FWSTUB_DEFAULT_DEVICES "devices.txt"
#endif

typedef struct
{
    char key[FWSTUB_PATH_MAX + 8];
    int has_version;
    uint16_t version[3];
    int has_session;
    uint32_t session;
} overlay_entry;

static pthread_mutex_t state_mutex = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t start_once = PTHREAD_ONCE_INIT;
static fwstub_device devices[FWSTUB_MAX_DEVICES];
static int device_count;
static overlay_entry overlay[64];
static int overlay_count;
static struct stat loaded_stat;
static int loaded_ok;
static char loaded_name[FWSTUB_PATH_MAX];
static int started;

/* Changes found by each re-read, in order, until the watcher thread reports them. */
typedef struct
{
    int is_child;
    int present;               /* arrived, or connected */
    char path[FWSTUB_PATH_MAX]; /* the device, or the dongle of the child */
    uint8_t addr_type;
    uint8_t mac[6];
} change_event;

static change_event events[256];
static int event_count;
static fwstub_device previous[FWSTUB_MAX_DEVICES];
static int previous_count;

static const char *devices_file(void)
{
    const char *path = getenv("FWSTUB_DEVICES");
    return path && *path ? path : FWSTUB_DEFAULT_DEVICES;
}

int fwstub_strcaseeq(const char *a, const char *b)
{
    return strcasecmp(a, b) == 0;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

static int parse_hex16(const char *s, uint16_t *out)
{
    char *end;
    unsigned long v = strtoul(s, &end, 16);
    if (end == s || *trim(end) || v > 0xFFFF)
        return 0;
    *out = (uint16_t)v;
    return 1;
}

static int parse_mac(const char *s, uint8_t mac[6])
{
    int digits = 0;
    uint8_t tmp[6] = {0};
    for (; *s; s++)
    {
        if (*s == ':' || *s == '-' || isspace((unsigned char)*s))
            continue;
        if (!isxdigit((unsigned char)*s) || digits >= 12)
            return 0;
        int v = isdigit((unsigned char)*s) ? *s - '0' : (tolower((unsigned char)*s) - 'a' + 10);
        tmp[digits / 2] = (uint8_t)(tmp[digits / 2] << 4 | v);
        digits++;
    }
    if (digits != 12)
        return 0;
    memcpy(mac, tmp, 6);
    return 1;
}

static int parse_version(const char *s, uint16_t version[3])
{
    unsigned a, b, c;
    char tail;
    if (sscanf(s, "%u.%u.%u%c", &a, &b, &c, &tail) != 3 || a > 0xFFFF || b > 0xFFFF || c > 0xFFFF)
        return 0;
    version[0] = (uint16_t)a;
    version[1] = (uint16_t)b;
    version[2] = (uint16_t)c;
    return 1;
}

static int parse_battery(const char *s, int *battery)
{
    char *end;
    if (fwstub_strcaseeq(s, "none"))
    {
        *battery = -1;
        return 1;
    }
    long v = strtol(s, &end, 10);
    if (end == s || *end || v < 0 || v > 100)
        return 0;
    *battery = (int)v;
    return 1;
}

static int parse_child(char *s, fwstub_child *child)
{
    char *fields[7];
    int n = 0;
    for (char *tok = strtok(s, ","); tok && n < 7; tok = strtok(NULL, ","))
        fields[n++] = trim(tok);
    uint16_t addr_type;
    if (n != 7 || !parse_hex16(fields[0], &addr_type) || addr_type > 0xFF || !parse_mac(fields[1], child->mac) ||
        !parse_hex16(fields[2], &child->vid) || !parse_hex16(fields[3], &child->pid) ||
        !parse_version(fields[5], child->version) || !parse_battery(fields[6], &child->battery))
        return 0;
    child->addr_type = (uint8_t)addr_type;
    child->connected = strcmp(fields[4], "0") != 0;
    return 1;
}

static int parse_line(char *line, fwstub_device *device)
{
    memset(device, 0, sizeof(*device));
    device->battery = -1;
    char *save = NULL;
    for (char *field = strtok_r(line, ";", &save); field; field = strtok_r(NULL, ";", &save))
    {
        char *eq = strchr(field, '=');
        if (!eq)
            return 0;
        *eq = '\0';
        char *key = trim(field), *value = trim(eq + 1);
        int ok = 1;
        if (!strcmp(key, "path"))
            snprintf(device->path, sizeof(device->path), "%s", value);
        else if (!strcmp(key, "vid"))
            ok = parse_hex16(value, &device->vid);
        else if (!strcmp(key, "pid"))
            ok = parse_hex16(value, &device->pid);
        else if (!strcmp(key, "rev"))
            ok = parse_hex16(value, &device->rev);
        else if (!strcmp(key, "page"))
            ok = parse_hex16(value, &device->usage_page);
        else if (!strcmp(key, "usage"))
            ok = parse_hex16(value, &device->usage);
        else if (!strcmp(key, "name"))
            snprintf(device->name, sizeof(device->name), "%s", value);
        else if (!strcmp(key, "version"))
            ok = parse_version(value, device->version);
        else if (!strcmp(key, "battery"))
            ok = parse_battery(value, &device->battery);
        else if (!strcmp(key, "bt"))
        {
            uint8_t address[6];
            ok = parse_mac(value, address);
            if (ok)
                snprintf(device->bt_address, sizeof(device->bt_address), "%02X%02X%02X%02X%02X%02X",
                         address[0], address[1], address[2], address[3], address[4], address[5]);
        }
        else if (!strcmp(key, "mac"))
            ok = device->has_mac = parse_mac(value, device->mac);
        else if (!strcmp(key, "refuse"))
            device->refuse = strcmp(value, "0") != 0;
        else if (!strcmp(key, "child"))
            ok = device->child_count < FWSTUB_MAX_CHILDREN &&
                 parse_child(value, &device->children[device->child_count++]);
        else
            ok = 0;
        if (!ok)
            return 0;
    }
    return device->path[0] != '\0';
}

static void device_key(const fwstub_device *device, const fwstub_child *child, char *key, size_t size)
{
    if (child)
        snprintf(key, size, "child:%02X%02X%02X%02X%02X%02X", child->mac[0], child->mac[1], child->mac[2],
                 child->mac[3], child->mac[4], child->mac[5]);
    else
    {
        snprintf(key, size, "%s", device->path);
        for (char *p = key; *p; p++)
            *p = (char)tolower((unsigned char)*p);
    }
}

static overlay_entry *overlay_for(const fwstub_device *device, const fwstub_child *child, int create)
{
    char key[sizeof(overlay[0].key)];
    device_key(device, child, key, sizeof(key));
    for (int i = 0; i < overlay_count; i++)
        if (!strcmp(overlay[i].key, key))
            return &overlay[i];
    if (!create || overlay_count == (int)(sizeof(overlay) / sizeof(overlay[0])))
        return NULL;
    overlay_entry *entry = &overlay[overlay_count++];
    memset(entry, 0, sizeof(*entry));
    snprintf(entry->key, sizeof(entry->key), "%s", key);
    return entry;
}

static void apply_overlay(fwstub_device *device, fwstub_child *child)
{
    overlay_entry *entry = overlay_for(device, child, 0);
    if (!entry)
        return;
    if (entry->has_version)
        memcpy(child ? child->version : device->version, entry->version, sizeof(entry->version));
    if (entry->has_session)
        *(child ? &child->session : &device->session) = entry->session;
}

static void read_devices(FILE *file, const char *path);
static void find_changes(void);

static void reload_if_changed(void)
{
    struct stat st;
    const char *path = devices_file();
    int exists = stat(path, &st) == 0;
    /* Another devices file is another set of devices: what was flashed or set before is gone. */
    if (strcmp(loaded_name, path))
    {
        snprintf(loaded_name, sizeof(loaded_name), "%s", path);
        overlay_count = 0;
        loaded_ok = !exists;
    }
    if (loaded_ok == exists && (!exists || (st.st_mtim.tv_sec == loaded_stat.st_mtim.tv_sec &&
                                            st.st_mtim.tv_nsec == loaded_stat.st_mtim.tv_nsec &&
                                            st.st_size == loaded_stat.st_size && st.st_ino == loaded_stat.st_ino)))
        return;

    FILE *file = exists ? fopen(path, "r") : NULL;
    loaded_ok = exists;
    loaded_stat = st;
    memcpy(previous, devices, sizeof(devices[0]) * device_count);
    previous_count = device_count;
    device_count = 0;
    if (file)
    {
        read_devices(file, path);
        fclose(file);
    }
    if (started)
        find_changes();
}

static void push_event(int is_child, int present, const char *path, const fwstub_child *child)
{
    if (event_count == (int)(sizeof(events) / sizeof(events[0])))
        return;
    change_event *event = &events[event_count++];
    event->is_child = is_child;
    event->present = present;
    snprintf(event->path, sizeof(event->path), "%.*s", (int)sizeof(event->path) - 1, path);
    if (child)
    {
        event->addr_type = child->addr_type;
        memcpy(event->mac, child->mac, 6);
    }
}

static const fwstub_device *find_in(const fwstub_device *table, int count, const char *path)
{
    for (int d = 0; d < count; d++)
        if (fwstub_strcaseeq(table[d].path, path))
            return &table[d];
    return NULL;
}

static int child_connected(const fwstub_device *dongle, const fwstub_child *child)
{
    for (int c = 0; dongle && c < dongle->child_count; c++)
        if (!memcmp(dongle->children[c].mac, child->mac, 6))
            return dongle->children[c].connected;
    return 0;
}

/* Removals and disconnections first, then arrivals and connections, as the file now stands. */
static void find_changes(void)
{
    for (int d = 0; d < previous_count; d++)
    {
        const fwstub_device *now = find_in(devices, device_count, previous[d].path);
        for (int c = 0; c < previous[d].child_count; c++)
            if (previous[d].children[c].connected && !child_connected(now, &previous[d].children[c]))
                push_event(1, 0, previous[d].path, &previous[d].children[c]);
        if (!now)
            push_event(0, 0, previous[d].path, NULL);
    }
    for (int d = 0; d < device_count; d++)
    {
        const fwstub_device *before = find_in(previous, previous_count, devices[d].path);
        if (!before)
            push_event(0, 1, devices[d].path, NULL);
        for (int c = 0; c < devices[d].child_count; c++)
            if (devices[d].children[c].connected && !child_connected(before, &devices[d].children[c]))
                push_event(1, 1, devices[d].path, &devices[d].children[c]);
    }
}

static void read_devices(FILE *file, const char *path)
{
    char line[4096];
    int number = 0;
    while (fgets(line, sizeof(line), file))
    {
        number++;
        char *text = trim(line);
        if (!*text || *text == '#')
            continue;
        if (device_count == FWSTUB_MAX_DEVICES || !parse_line(text, &devices[device_count]))
        {
            fprintf(stderr, "fwstub: %s:%d: line skipped\n", path, number);
            continue;
        }
        fwstub_device *device = &devices[device_count++];
        apply_overlay(device, NULL);
        for (int c = 0; c < device->child_count; c++)
            apply_overlay(device, &device->children[c]);
    }
}

/* The watcher: re-reads the file when it changes and reports each change, without the lock. */
static void *watch_thread(void *unused)
{
    (void)unused;
    static change_event pending[sizeof(events) / sizeof(events[0])];
    for (;;)
    {
        fwstub_lock();
        int count = event_count;
        memcpy(pending, events, sizeof(events[0]) * count);
        event_count = 0;
        fwstub_unlock();

        for (int i = 0; i < count; i++)
            if (pending[i].is_child)
                fwstub_plus_child_changed(pending[i].path, pending[i].addr_type, pending[i].mac, pending[i].present);
            else
                fwstub_win32_presence_changed(pending[i].path, pending[i].present);

        usleep(100 * 1000);
    }
    return NULL;
}

/* The state at start is the baseline: nothing is reported for devices already there. */
static void start(void)
{
    pthread_mutex_lock(&state_mutex);
    reload_if_changed();
    started = 1;
    pthread_mutex_unlock(&state_mutex);

    pthread_t thread;
    pthread_create(&thread, NULL, watch_thread, NULL);
    pthread_detach(thread);
}

void fwstub_lock(void)
{
    pthread_once(&start_once, start);
    pthread_mutex_lock(&state_mutex);
    reload_if_changed();
}

void fwstub_unlock(void)
{
    pthread_mutex_unlock(&state_mutex);
}

int fwstub_device_count(void)
{
    return device_count;
}

fwstub_device *fwstub_device_at(int index)
{
    return index >= 0 && index < device_count ? &devices[index] : NULL;
}

fwstub_device *fwstub_find_path(const char *path)
{
    for (int d = 0; d < device_count; d++)
        if (fwstub_strcaseeq(devices[d].path, path))
            return &devices[d];
    return NULL;
}

fwstub_device *fwstub_find_bt(const uint8_t address[6])
{
    char text[13];
    snprintf(text, sizeof(text), "%02X%02X%02X%02X%02X%02X", address[0], address[1], address[2], address[3],
             address[4], address[5]);
    for (int d = 0; d < device_count; d++)
        if (devices[d].bt_address[0] && !strcmp(devices[d].bt_address, text))
            return &devices[d];
    return NULL;
}

fwstub_child *fwstub_find_child(fwstub_device *dongle, const uint8_t mac[6])
{
    for (int c = 0; dongle && c < dongle->child_count; c++)
        if (!memcmp(dongle->children[c].mac, mac, 6))
            return &dongle->children[c];
    return NULL;
}

void fwstub_set_version(fwstub_device *device, fwstub_child *child, const uint16_t version[3])
{
    overlay_entry *entry = overlay_for(device, child, 1);
    if (entry)
    {
        entry->has_version = 1;
        memcpy(entry->version, version, sizeof(entry->version));
    }
    memcpy(child ? child->version : device->version, version, 3 * sizeof(uint16_t));
}

void fwstub_set_session(fwstub_device *device, fwstub_child *child, uint32_t session)
{
    overlay_entry *entry = overlay_for(device, child, 1);
    if (entry)
    {
        entry->has_session = 1;
        entry->session = session;
    }
    *(child ? &child->session : &device->session) = session;
}

void fwstub_utf16_to_utf8(const uint16_t *in, char *out, int out_size)
{
    int n = 0;
    for (; in && *in && n + 4 < out_size; in++)
    {
        uint32_t c = *in;
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = '\0';
}

int fwstub_utf8_to_utf16(const char *in, uint16_t *out, int out_chars)
{
    int n = 0;
    const unsigned char *s = (const unsigned char *)in;
    while (*s && n + 1 < out_chars)
    {
        uint32_t c = *s++;
        if (c >= 0xE0 && s[0] && s[1])
        {
            c = (c & 0x0F) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F);
            s += 2;
        }
        else if (c >= 0xC0 && s[0])
        {
            c = (c & 0x1F) << 6 | (s[0] & 0x3F);
            s += 1;
        }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
    return n;
}

void fwstub_set_errno(int win32_error)
{
    errno = win32_error;
}
