/*
 * Stand-in for Windows and for the maker's native libraries (TDeviceService.dll, TUpdater.dll),
 * which cannot be had here. One shared library answers kernel32/hid/cfgmgr32/user32 calls and the
 * two device libraries from a plain devices file (see ../devices.txt), so every part of the
 * program sees the same simulated devices. This header is shared by the parts of the library.
 */
#ifndef FWSTUB_H
#define FWSTUB_H

#include <stdint.h>

#define FWSTUB_MAX_DEVICES 32
#define FWSTUB_MAX_CHILDREN 8
#define FWSTUB_PATH_MAX 512

typedef struct
{
    uint8_t addr_type;
    uint8_t mac[6];            /* as written in the file, most significant byte first */
    uint16_t vid, pid;
    int connected;
    uint16_t version[3];
    int battery;               /* 0-100, or -1 when the device has no battery */
    uint32_t session;
} fwstub_child;

typedef struct
{
    char path[FWSTUB_PATH_MAX]; /* device interface path, as written in the file */
    uint16_t vid, pid, rev, usage_page, usage;
    char name[128];
    char bt_address[13];       /* 12 upper-case hex digits; empty when not a Bluetooth device */
    uint16_t version[3];
    int battery;               /* 0-100, or -1 when the device has no battery */
    int has_mac;               /* a Bridge E dongle: its own MAC and its paired children */
    uint8_t mac[6];
    int child_count;
    fwstub_child children[FWSTUB_MAX_CHILDREN];
    uint32_t session;
    int refuse;                /* firmware transfers fail */
} fwstub_device;

/* Takes the state lock, first reading the devices file again if it changed. */
void fwstub_lock(void);
void fwstub_unlock(void);

/* Under the lock. The pointers stay valid until the lock is released. */
int fwstub_device_count(void);
fwstub_device *fwstub_device_at(int index);
fwstub_device *fwstub_find_path(const char *path);
fwstub_device *fwstub_find_bt(const uint8_t address[6]);
fwstub_child *fwstub_find_child(fwstub_device *dongle, const uint8_t mac[6]);
/* Records a flashed firmware version; it outlives re-reads of the file and replugging. */
void fwstub_set_version(fwstub_device *device, fwstub_child *child, const uint16_t version[3]);
/* Records the session a client set; it outlives re-reads of the file. */
void fwstub_set_session(fwstub_device *device, fwstub_child *child, uint32_t session);

/* Called on the library's own thread, without the lock, after the file changed. */
void fwstub_win32_presence_changed(const char *path, int arrived);
void fwstub_plus_child_changed(const char *dongle_path, uint8_t addr_type, const uint8_t mac[6], int connected);

/* Mono (win32.c): the application domain of the calling program thread (NULL outside Mono), and the
 * library's own thread attached to a domain for one call into the program, then detached again: a
 * thread Mono attached by itself on such a call would be kept, and waited for when the program ends. */
void *fwstub_mono_domain(void);
void *fwstub_mono_attach(void *domain);
void fwstub_mono_detach(void *thread);

/* Helpers */
void fwstub_utf16_to_utf8(const uint16_t *in, char *out, int out_size);
int fwstub_utf8_to_utf16(const char *in, uint16_t *out, int out_chars);
int fwstub_strcaseeq(const char *a, const char *b);
void fwstub_set_errno(int win32_error);

#endif
