/*
 * Stand-in for the parts of Windows the program asks about devices and windows, answered from the
 * simulated devices (devices.c):
 *   kernel32.dll  SetDllDirectoryW, CreateFileW
 *   hid.dll       HidD_GetHidGuid, HidD_GetAttributes, HidD_GetProductString, HidD_GetPreparsedData,
 *                 HidP_GetCaps, HidD_FreePreparsedData
 *   cfgmgr32.dll  the CM_* calls of src/DeviceDetector/CmWrapper.cs
 *   user32.dll    RegisterDeviceNotificationW, UnregisterDeviceNotification, IsChild
 * Each device line is a device interface whose devnode has a parent and a grandparent: for a
 * Bluetooth device (bt=) the HID service of the Bluetooth LE device, carrying the address, and the
 * Bluetooth LE device itself (Bluetooth class, exposing GUID_BLUETOOTHLE_DEVICE_INTERFACE); for any
 * other device the USB interface and the USB device. Instance ids are spelled as Windows spells them.
 * Mono delivers no WM_DEVICECHANGE: when a device line appears or goes, the message is posted to
 * each window registered for the device's interface class through Mono's internal
 * System.Windows.Forms.XplatUI.PostMessage, reached with the Mono embedding API from this library's
 * thread, attached for the call to the application domain that registered the window (the root
 * domain in the program; the test host runs tests in a domain of their own). IsChild walks
 * XplatUI.GetParent the same way.
 */
#define _GNU_SOURCE
#include "fwstub.h"

#include <ctype.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    uint32_t data1;
    uint16_t data2, data3;
    uint8_t data4[8];
} win_guid;

typedef struct
{
    win_guid fmtid;
    uint32_t pid;
} devpropkey;

typedef struct
{
    uint32_t size;
    uint16_t vendor_id, product_id, version_number;
} hidd_attributes;

typedef struct
{
    uint16_t usage, usage_page;
    uint16_t input_report_length, output_report_length, feature_report_length;
    uint16_t reserved[17];
    uint16_t counts[10];
} hidp_caps;

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DEVICE_NOT_CONNECTED 1167

#define CR_SUCCESS 0x00
#define CR_INVALID_POINTER 0x03
#define CR_INVALID_DEVNODE 0x05
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define CR_NO_SUCH_VALUE 0x25
#define CR_NO_SUCH_DEVICE_INTERFACE 0x37

#define DEVPROP_TYPE_GUID 0x0D
#define DEVPROP_TYPE_STRING 0x12

#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_INVALID_PREPARSED_DATA 0xC0110001

#define WM_DEVICECHANGE 0x0219
#define DBT_DEVICEARRIVAL 0x8000
#define DBT_DEVICEREMOVECOMPLETE 0x8004
#define DBT_DEVTYP_DEVICEINTERFACE 5
#define DEVICE_NOTIFY_WINDOW_HANDLE 0

/* Not one of Mono's descriptors, so SafeFileHandle's release closes nothing of Mono's. */
#define FILE_HANDLE_BASE 0x7F000000
#define MAX_HANDLES 256
#define MAX_REGISTRATIONS 16
#define MAX_INTERFACES (FWSTUB_MAX_DEVICES * 2)
#define GUID_TEXT 39

#define GUID_DEVINTERFACE_HID "{4d1e55b2-f16f-11cf-88cb-001111000030}"
#define GUID_BLUETOOTHLE_DEVICE_INTERFACE "{781aee18-7733-4ce4-add0-91f41c67b592}"
#define CLASS_HIDCLASS "{745a17a0-74d3-11d0-b6fe-00a0c91f3da9}"
#define CLASS_USB "{36fc9e60-c465-11cf-8056-444553540000}"
#define CLASS_BLUETOOTH "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}"

/* Property keys, as "{fmtid}/pid". */
#define DEVPKEY_DEVICE_CLASSGUID "{a45c254e-df1c-4efd-8020-67d146a850e0}/10"
#define DEVPKEY_DEVICE_INSTANCEID "{78c34fc8-104a-4aca-9ea4-524d52996e57}/256"
#define DEVPKEY_BLUETOOTH_DEVICEADDRESS "{2bd67d8b-8beb-48d5-87e0-6cda3428040a}/1"
#define DEVPKEY_NAME "{b725f130-47ef-101a-a5f1-02608c9ebac0}/10"

/* The devnode levels of a device line. */
enum
{
    NODE_DEVICE,
    NODE_PARENT,
    NODE_GRANDPARENT,
    NODE_LEVELS
};

/* Everything below is used under fwstub_lock. */
static char file_paths[MAX_HANDLES][FWSTUB_PATH_MAX]; /* a CreateFileW handle is the path it opened */
static int file_count;
static char node_ids[MAX_HANDLES][FWSTUB_PATH_MAX];   /* a DEVINST is the instance id it stands for */
static int node_count;
static struct
{
    int used;
    void *hwnd;
    win_guid interface_class;
    void *domain; /* the Mono application domain of the code that registered */
} registrations[MAX_REGISTRATIONS];

/* ---- GUIDs and names ---- */

static void guid_text(const win_guid *guid, char out[GUID_TEXT])
{
    snprintf(out, GUID_TEXT, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", guid->data1, guid->data2,
             guid->data3, guid->data4[0], guid->data4[1], guid->data4[2], guid->data4[3], guid->data4[4],
             guid->data4[5], guid->data4[6], guid->data4[7]);
}

static int parse_guid(const char *text, win_guid *guid)
{
    unsigned int d1, d2, d3, b[8];
    char tail;
    if (sscanf(text, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}%c", &d1, &d2, &d3, &b[0], &b[1], &b[2], &b[3], &b[4],
               &b[5], &b[6], &b[7], &tail) != 11)
        return 0;
    guid->data1 = d1;
    guid->data2 = (uint16_t)d2;
    guid->data3 = (uint16_t)d3;
    for (int i = 0; i < 8; i++)
        guid->data4[i] = (uint8_t)b[i];
    return 1;
}

static void key_text(const devpropkey *key, char *out, size_t size)
{
    char guid[GUID_TEXT];
    guid_text(&key->fmtid, guid);
    snprintf(out, size, "%s/%u", guid, key->pid);
}

/* The interface class of an interface path: its last '#' segment, lower case. */
static int path_class(const char *path, char out[GUID_TEXT])
{
    const char *hash = strrchr(path, '#');
    win_guid guid;
    if (!hash || !parse_guid(hash + 1, &guid))
        return 0;
    guid_text(&guid, out);
    return 1;
}

static uint32_t hash_text(const char *text)
{
    uint32_t hash = 2166136261u;
    for (; *text; text++)
        hash = (hash ^ (uint8_t)tolower((unsigned char)*text)) * 16777619u;
    return hash;
}

static void to_upper(char *s)
{
    for (; *s; s++)
        *s = (char)toupper((unsigned char)*s);
}

static void to_lower(char *s)
{
    for (; *s; s++)
        *s = (char)tolower((unsigned char)*s);
}

/* The part of an interface path after "\\?\" (or "\\.\"). */
static const char *path_body(const char *path)
{
    return (!strncmp(path, "\\\\?\\", 4) || !strncmp(path, "\\\\.\\", 4)) ? path + 4 : path;
}

/* The instance id of a device line's devnode at a level. */
static void node_id(const fwstub_device *device, int level, char *out, size_t size)
{
    const char *body = path_body(device->path);
    if (level == NODE_DEVICE)
    {
        /* \\?\HID#VID_056E&PID_10FF&MI_02#8&3f1a27b&0&0000#{...} -> HID\VID_056E&PID_10FF&MI_02\8&3F1A27B&0&0000 */
        snprintf(out, size, "%s", body);
        char *hash = strrchr(out, '#');
        if (hash)
            *hash = '\0';
        for (char *p = out; *p; p++)
            if (*p == '#')
                *p = '\\';
        to_upper(out);
    }
    else if (device->bt_address[0])
    {
        uint32_t hash = hash_text(device->bt_address);
        if (level == NODE_PARENT)
            snprintf(out, size,
                     "BTHLEDEVICE\\{00001812-0000-1000-8000-00805F9B34FB}_DEV_VID&02%04X_PID&%04X_REV&%04X_%s\\8&%08X&0&0020",
                     device->vid, device->pid, device->rev, device->bt_address, hash);
        else
            snprintf(out, size, "BTHLE\\DEV_%s\\7&%08X&0&%s", device->bt_address, hash, device->bt_address);
    }
    else
    {
        uint32_t hash = hash_text(device->path);
        if (level == NODE_PARENT)
        {
            char upper[FWSTUB_PATH_MAX], interface_number[8] = "";
            snprintf(upper, sizeof(upper), "%s", body);
            to_upper(upper);
            const char *mi = strstr(upper, "&MI_");
            if (mi && isxdigit((unsigned char)mi[4]) && isxdigit((unsigned char)mi[5]))
                snprintf(interface_number, sizeof(interface_number), "&MI_%.2s", mi + 4);
            snprintf(out, size, "USB\\VID_%04X&PID_%04X%s\\7&%08X&0&0000", device->vid, device->pid, interface_number,
                     hash);
        }
        else
            snprintf(out, size, "USB\\VID_%04X&PID_%04X\\6&%08X&0&1", device->vid, device->pid, hash);
    }
}

/* The name a notification carries, as Windows spells it: the device id part upper case, as in the
 * instance id. The interface list may spell the same path otherwise (here: as the file does). */
static void notification_name(const char *path, char *out, size_t size)
{
    snprintf(out, size, "%s", path);
    char *start = out + (path_body(path) - path);
    char *first = strchr(start, '#');
    char *second = first ? strchr(first + 1, '#') : NULL;
    for (char *p = start; second && p < second; p++)
        *p = (char)toupper((unsigned char)*p);
}

/* ---- handles ---- */

static int table_index(char table[][FWSTUB_PATH_MAX], int *count, const char *text)
{
    for (int i = 0; i < *count; i++)
        if (fwstub_strcaseeq(table[i], text))
            return i;
    if (*count == MAX_HANDLES)
        return -1;
    snprintf(table[*count], FWSTUB_PATH_MAX, "%s", text);
    return (*count)++;
}

static uint32_t node_handle(const fwstub_device *device, int level)
{
    char id[FWSTUB_PATH_MAX];
    node_id(device, level, id, sizeof(id));
    return (uint32_t)(table_index(node_ids, &node_count, id) + 1);
}

/* The device line and level a DEVINST stands for, while that devnode is present. */
static int node_resolve(uint32_t devinst, fwstub_device **device, int *level)
{
    if (devinst == 0 || devinst > (uint32_t)node_count)
        return CR_INVALID_DEVNODE;
    for (int d = 0; d < fwstub_device_count(); d++)
        for (int l = 0; l < NODE_LEVELS; l++)
        {
            char id[FWSTUB_PATH_MAX];
            node_id(fwstub_device_at(d), l, id, sizeof(id));
            if (fwstub_strcaseeq(id, node_ids[devinst - 1]))
            {
                *device = fwstub_device_at(d);
                *level = l;
                return CR_SUCCESS;
            }
        }
    return CR_NO_SUCH_DEVNODE;
}

/* The device a CreateFileW handle opened, when it is still there and is a HID device. */
static fwstub_device *hid_device(void *handle, int *error)
{
    intptr_t index = (intptr_t)handle - FILE_HANDLE_BASE;
    char cls[GUID_TEXT];
    fwstub_device *device = index >= 0 && index < file_count ? fwstub_find_path(file_paths[index]) : NULL;
    *error = index < 0 || index >= file_count ? ERROR_INVALID_HANDLE : !device ? ERROR_DEVICE_NOT_CONNECTED : 0;
    if (device && (!path_class(device->path, cls) || strcmp(cls, GUID_DEVINTERFACE_HID)))
    {
        *error = ERROR_INVALID_FUNCTION;
        device = NULL;
    }
    return device;
}

/* ---- properties ---- */

typedef struct
{
    uint32_t type;
    uint32_t size;
    uint8_t data[FWSTUB_PATH_MAX * 2];
} property_value;

static void set_string(property_value *value, const char *text)
{
    value->type = DEVPROP_TYPE_STRING;
    value->size = (uint32_t)(fwstub_utf8_to_utf16(text, (uint16_t *)value->data, FWSTUB_PATH_MAX) + 1) * 2;
}

static void set_guid(property_value *value, const char *text)
{
    value->type = DEVPROP_TYPE_GUID;
    value->size = sizeof(win_guid);
    parse_guid(text, (win_guid *)value->data);
}

static int node_property(const fwstub_device *device, int level, const char *key, property_value *value)
{
    int bluetooth = device->bt_address[0] != '\0';
    if (!strcmp(key, DEVPKEY_DEVICE_CLASSGUID))
        set_guid(value, level < NODE_GRANDPARENT ? CLASS_HIDCLASS : bluetooth ? CLASS_BLUETOOTH : CLASS_USB);
    else if (!strcmp(key, DEVPKEY_DEVICE_INSTANCEID))
    {
        char id[FWSTUB_PATH_MAX];
        node_id(device, level, id, sizeof(id));
        set_string(value, id);
    }
    else if (!strcmp(key, DEVPKEY_BLUETOOTH_DEVICEADDRESS) && bluetooth && level > NODE_DEVICE)
    {
        char address[13];
        snprintf(address, sizeof(address), "%s", device->bt_address);
        to_lower(address);
        set_string(value, address);
    }
    else if (!strcmp(key, DEVPKEY_NAME) && bluetooth && level == NODE_GRANDPARENT)
        set_string(value, device->name);
    else
        return 0;
    return 1;
}

static int property_reply(const property_value *value, uint32_t *type, uint8_t *buffer, uint32_t *size)
{
    if (!type || !size)
        return CR_INVALID_POINTER;
    *type = value->type;
    if (!buffer || *size < value->size)
    {
        *size = value->size;
        return CR_BUFFER_SMALL;
    }
    memcpy(buffer, value->data, value->size);
    *size = value->size;
    return CR_SUCCESS;
}

/* ---- device interfaces ---- */

typedef struct
{
    char path[FWSTUB_PATH_MAX];
    fwstub_device *device;
    int level; /* the devnode exposing the interface */
} interface_entry;

/* The present interfaces: each device line's own, and the Bluetooth LE device interface of each
 * Bluetooth device. */
static int list_interfaces(interface_entry *entries)
{
    int count = 0;
    for (int d = 0; d < fwstub_device_count(); d++)
    {
        fwstub_device *device = fwstub_device_at(d);
        snprintf(entries[count].path, FWSTUB_PATH_MAX, "%s", device->path);
        entries[count].device = device;
        entries[count++].level = NODE_DEVICE;
        if (!device->bt_address[0])
            continue;

        char id[FWSTUB_PATH_MAX - GUID_TEXT - 8], path[FWSTUB_PATH_MAX];
        node_id(device, NODE_GRANDPARENT, id, sizeof(id));
        for (char *p = id; *p; p++)
            if (*p == '\\')
                *p = '#';
        to_lower(id);
        snprintf(path, sizeof(path), "\\\\?\\%s#%s", id, GUID_BLUETOOTHLE_DEVICE_INTERFACE);
        int known = 0;
        for (int e = 0; e < count && !known; e++)
            known = fwstub_strcaseeq(entries[e].path, path);
        if (!known)
        {
            snprintf(entries[count].path, FWSTUB_PATH_MAX, "%s", path);
            entries[count].device = device;
            entries[count++].level = NODE_GRANDPARENT;
        }
    }
    return count;
}

/* The interface list as a UTF-16 multi-string: its length in characters, and the text when the
 * buffer holds it. */
static int interface_list(const win_guid *interface_class, const uint16_t *device_id, uint16_t *buffer,
                          uint32_t buffer_chars, uint32_t *length)
{
    static interface_entry entries[MAX_INTERFACES];
    char cls[GUID_TEXT], wanted[GUID_TEXT], filter[FWSTUB_PATH_MAX] = "";
    if (!interface_class)
        return CR_INVALID_POINTER;
    guid_text(interface_class, wanted);
    if (device_id)
        fwstub_utf16_to_utf8(device_id, filter, sizeof(filter));

    uint32_t used = 0;
    int count = list_interfaces(entries);
    for (int e = 0; e < count; e++)
    {
        char id[FWSTUB_PATH_MAX];
        node_id(entries[e].device, entries[e].level, id, sizeof(id));
        if (!path_class(entries[e].path, cls) || strcmp(cls, wanted) || (filter[0] && !fwstub_strcaseeq(filter, id)))
            continue;
        uint16_t text[FWSTUB_PATH_MAX];
        uint32_t chars = (uint32_t)fwstub_utf8_to_utf16(entries[e].path, text, FWSTUB_PATH_MAX) + 1;
        if (buffer && used + chars < buffer_chars)
            memcpy(buffer + used, text, chars * sizeof(uint16_t));
        used += chars;
    }
    *length = used + 1;
    if (!buffer)
        return CR_SUCCESS;
    if (*length > buffer_chars)
        return CR_BUFFER_SMALL;
    buffer[used] = 0;
    return CR_SUCCESS;
}

/* ---- Mono: posting to a window, walking its parents ---- */

static struct
{
    void *(*domain_get)(void);
    void *(*thread_attach)(void *domain);
    void (*thread_detach)(void *thread);
    void *(*assembly_name_new)(const char *name);
    void (*assembly_name_free)(void *name);
    void *(*assembly_loaded)(void *name);
    void *(*assembly_get_image)(void *assembly);
    void *(*class_from_name)(void *image, const char *name_space, const char *name);
    void *(*class_get_method_from_name)(void *klass, const char *name, int param_count);
    void *(*runtime_invoke)(void *method, void *obj, void **params, void **exc);
    void *(*object_unbox)(void *obj);
} mono;
static pthread_once_t mono_once = PTHREAD_ONCE_INIT;
static int mono_found;

static void find_mono(void)
{
    *(void **)&mono.domain_get = dlsym(RTLD_DEFAULT, "mono_domain_get");
    *(void **)&mono.thread_attach = dlsym(RTLD_DEFAULT, "mono_thread_attach");
    *(void **)&mono.thread_detach = dlsym(RTLD_DEFAULT, "mono_thread_detach");
    *(void **)&mono.assembly_name_new = dlsym(RTLD_DEFAULT, "mono_assembly_name_new");
    *(void **)&mono.assembly_name_free = dlsym(RTLD_DEFAULT, "mono_assembly_name_free");
    *(void **)&mono.assembly_loaded = dlsym(RTLD_DEFAULT, "mono_assembly_loaded");
    *(void **)&mono.assembly_get_image = dlsym(RTLD_DEFAULT, "mono_assembly_get_image");
    *(void **)&mono.class_from_name = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    *(void **)&mono.class_get_method_from_name = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    *(void **)&mono.runtime_invoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    *(void **)&mono.object_unbox = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    mono_found = mono.domain_get && mono.thread_attach && mono.thread_detach && mono.assembly_name_new &&
                 mono.assembly_name_free && mono.assembly_loaded && mono.assembly_get_image && mono.class_from_name &&
                 mono.class_get_method_from_name && mono.runtime_invoke && mono.object_unbox;
}

/* A static method of System.Windows.Forms.XplatUI; NULL outside Mono or before System.Windows.Forms
 * is loaded. The calling thread must be attached to Mono. */
static void *xplatui_method(const char *name, int param_count)
{
    void *klass = NULL;
    void *assembly_name = mono.assembly_name_new("System.Windows.Forms");
    void *assembly = assembly_name ? mono.assembly_loaded(assembly_name) : NULL;
    if (assembly_name)
        mono.assembly_name_free(assembly_name);
    if (assembly)
        klass = mono.class_from_name(mono.assembly_get_image(assembly), "System.Windows.Forms", "XplatUI");
    return klass ? mono.class_get_method_from_name(klass, name, param_count) : NULL;
}

void *fwstub_mono_domain(void)
{
    pthread_once(&mono_once, find_mono);
    return mono_found ? mono.domain_get() : NULL;
}

void *fwstub_mono_attach(void *domain)
{
    return domain ? mono.thread_attach(domain) : NULL;
}

void fwstub_mono_detach(void *thread)
{
    if (thread)
        mono.thread_detach(thread);
}

/* From a thread of this library, in the application domain whose XplatUI knows the window. */
static void post_message(void *domain, void *hwnd, int32_t message, intptr_t wparam, void *lparam)
{
    if (!domain)
        return;
    void *thread = fwstub_mono_attach(domain);
    void *method = xplatui_method("PostMessage", 4);
    void *exception = NULL;
    void *args[] = {&hwnd, &message, &wparam, &lparam};
    if (method)
        mono.runtime_invoke(method, NULL, args, &exception);
    fwstub_mono_detach(thread);
}

/* From a thread of the program, which Mono already knows. */
static void *parent_window(void *hwnd)
{
    pthread_once(&mono_once, find_mono);
    if (!mono_found)
        return NULL;
    void *method = xplatui_method("GetParent", 2);
    void *exception = NULL;
    uint8_t with_owner = 0;
    void *args[] = {&hwnd, &with_owner};
    void *result = method ? mono.runtime_invoke(method, NULL, args, &exception) : NULL;
    return result && !exception ? *(void **)mono.object_unbox(result) : NULL;
}

/* Called by devices.c on its own thread when a device line appears or goes. */
void fwstub_win32_presence_changed(const char *path, int arrived)
{
    char cls[GUID_TEXT], name[FWSTUB_PATH_MAX];
    void *windows[MAX_REGISTRATIONS], *domains[MAX_REGISTRATIONS];
    int window_count = 0;
    win_guid interface_class;
    if (!path_class(path, cls))
        return;
    parse_guid(cls, &interface_class);

    fwstub_lock();
    for (int r = 0; r < MAX_REGISTRATIONS; r++)
        if (registrations[r].used && !memcmp(&registrations[r].interface_class, &interface_class, sizeof(win_guid)))
        {
            windows[window_count] = registrations[r].hwnd;
            domains[window_count++] = registrations[r].domain;
        }
    fwstub_unlock();
    if (!window_count)
        return;

    /* DEV_BROADCAST_DEVICEINTERFACE_W. A posted message says nothing when it has been handled, so
     * the broadcast is never freed: it stays valid however late the window reads it. */
    notification_name(path, name, sizeof(name));
    size_t chars = strlen(name) + 1;
    uint8_t *broadcast = calloc(1, 28 + chars * sizeof(uint16_t));
    if (!broadcast)
        return;
    uint32_t header[3] = {(uint32_t)(28 + chars * sizeof(uint16_t)), DBT_DEVTYP_DEVICEINTERFACE, 0};
    memcpy(broadcast, header, sizeof(header));
    memcpy(broadcast + 12, &interface_class, sizeof(win_guid));
    fwstub_utf8_to_utf16(name, (uint16_t *)(broadcast + 28), (int)chars);

    for (int w = 0; w < window_count; w++)
        post_message(domains[w], windows[w], WM_DEVICECHANGE, arrived ? DBT_DEVICEARRIVAL : DBT_DEVICEREMOVECOMPLETE, broadcast);
}

/* ---- kernel32 ---- */

/* Mono looks for libraries its own way; the directory changes nothing here. */
int32_t SetDllDirectoryW(const uint16_t *path)
{
    (void)path;
    return 1;
}

void *CreateFileW(const uint16_t *file_name, uint32_t desired_access, uint32_t share_mode, void *security_attributes,
                  uint32_t creation_disposition, uint32_t flags_and_attributes, void *template_file)
{
    char path[FWSTUB_PATH_MAX] = "";
    intptr_t handle = -1;
    if (file_name)
        fwstub_utf16_to_utf8(file_name, path, sizeof(path));

    fwstub_lock();
    fwstub_device *device = fwstub_find_path(path);
    int index = device ? table_index(file_paths, &file_count, device->path) : -1;
    if (index >= 0)
        handle = FILE_HANDLE_BASE + index;
    fwstub_unlock();

    if (handle == -1)
        fwstub_set_errno(ERROR_FILE_NOT_FOUND);
    return (void *)handle;
}

/* ---- hid.dll ---- */

void HidD_GetHidGuid(win_guid *hid_guid)
{
    parse_guid(GUID_DEVINTERFACE_HID, hid_guid);
}

uint8_t HidD_GetAttributes(void *handle, hidd_attributes *attributes)
{
    int error;
    fwstub_lock();
    fwstub_device *device = hid_device(handle, &error);
    if (device)
    {
        attributes->size = sizeof(*attributes);
        attributes->vendor_id = device->vid;
        attributes->product_id = device->pid;
        attributes->version_number = device->rev;
    }
    fwstub_unlock();
    if (!device)
        fwstub_set_errno(error);
    return device != NULL;
}

/* The buffer length is in bytes; a longer name is cut to fit. */
uint8_t HidD_GetProductString(void *handle, uint16_t *buffer, uint32_t buffer_length)
{
    int error;
    fwstub_lock();
    fwstub_device *device = hid_device(handle, &error);
    if (device && buffer_length >= sizeof(uint16_t))
        fwstub_utf8_to_utf16(device->name, buffer, (int)(buffer_length / sizeof(uint16_t)));
    else if (device)
    {
        error = ERROR_INVALID_PARAMETER;
        device = NULL;
    }
    fwstub_unlock();
    if (!device)
        fwstub_set_errno(error);
    return device != NULL;
}

/* The preparsed data is the device's top-level collection as it was when read. */
typedef struct
{
    uint32_t magic;
    uint16_t usage, usage_page;
} preparsed_data;

#define PREPARSED_MAGIC 0x44505746u

uint8_t HidD_GetPreparsedData(void *handle, void **data)
{
    int error;
    preparsed_data *preparsed = NULL;
    fwstub_lock();
    fwstub_device *device = hid_device(handle, &error);
    if (device && (preparsed = malloc(sizeof(*preparsed))) != NULL)
    {
        preparsed->magic = PREPARSED_MAGIC;
        preparsed->usage = device->usage;
        preparsed->usage_page = device->usage_page;
        *data = preparsed;
    }
    fwstub_unlock();
    if (!device)
        fwstub_set_errno(error);
    return preparsed != NULL;
}

int32_t HidP_GetCaps(void *data, hidp_caps *caps)
{
    const preparsed_data *preparsed = data;
    if (!preparsed || preparsed->magic != PREPARSED_MAGIC)
        return (int32_t)HIDP_STATUS_INVALID_PREPARSED_DATA;
    memset(caps, 0, sizeof(*caps));
    caps->usage = preparsed->usage;
    caps->usage_page = preparsed->usage_page;
    return HIDP_STATUS_SUCCESS;
}

uint8_t HidD_FreePreparsedData(void *data)
{
    preparsed_data *preparsed = data;
    if (!preparsed || preparsed->magic != PREPARSED_MAGIC)
        return 0;
    preparsed->magic = 0;
    free(preparsed);
    return 1;
}

/* ---- cfgmgr32.dll ---- */

/* The root of the device tree is not modeled: only the devnodes of the device lines are found. */
uint32_t CM_Locate_DevNodeW(uint32_t *devinst, const uint16_t *device_id, uint32_t flags)
{
    char id[FWSTUB_PATH_MAX] = "";
    int result = CR_NO_SUCH_DEVNODE;
    if (!devinst)
        return CR_INVALID_POINTER;
    if (device_id)
        fwstub_utf16_to_utf8(device_id, id, sizeof(id));

    fwstub_lock();
    for (int d = 0; d < fwstub_device_count() && result != CR_SUCCESS; d++)
        for (int l = 0; l < NODE_LEVELS && result != CR_SUCCESS; l++)
        {
            char candidate[FWSTUB_PATH_MAX];
            node_id(fwstub_device_at(d), l, candidate, sizeof(candidate));
            if (id[0] && fwstub_strcaseeq(candidate, id) && (*devinst = node_handle(fwstub_device_at(d), l)) != 0)
                result = CR_SUCCESS;
        }
    fwstub_unlock();
    return (uint32_t)result;
}

/* The tree above a device line's grandparent is not modeled. */
uint32_t CM_Get_Parent(uint32_t *parent, uint32_t devinst, uint32_t flags)
{
    fwstub_device *device;
    int level;
    if (!parent)
        return CR_INVALID_POINTER;
    fwstub_lock();
    int result = node_resolve(devinst, &device, &level);
    if (result == CR_SUCCESS && level == NODE_GRANDPARENT)
        result = CR_NO_SUCH_DEVNODE;
    if (result == CR_SUCCESS && (*parent = node_handle(device, level + 1)) == 0)
        result = CR_NO_SUCH_DEVNODE;
    fwstub_unlock();
    return (uint32_t)result;
}

uint32_t CM_Get_Device_ID_Size(uint32_t *length, uint32_t devinst, uint32_t flags)
{
    fwstub_device *device;
    int level;
    if (!length)
        return CR_INVALID_POINTER;
    fwstub_lock();
    int result = node_resolve(devinst, &device, &level);
    if (result == CR_SUCCESS)
    {
        char id[FWSTUB_PATH_MAX];
        node_id(device, level, id, sizeof(id));
        *length = (uint32_t)strlen(id);
    }
    fwstub_unlock();
    return (uint32_t)result;
}

uint32_t CM_Get_Device_IDW(uint32_t devinst, uint16_t *buffer, uint32_t buffer_length, uint32_t flags)
{
    fwstub_device *device;
    int level;
    if (!buffer)
        return CR_INVALID_POINTER;
    fwstub_lock();
    int result = node_resolve(devinst, &device, &level);
    if (result == CR_SUCCESS)
    {
        char id[FWSTUB_PATH_MAX];
        uint16_t text[FWSTUB_PATH_MAX];
        node_id(device, level, id, sizeof(id));
        uint32_t length = (uint32_t)fwstub_utf8_to_utf16(id, text, FWSTUB_PATH_MAX);
        if (buffer_length < length)
            result = CR_BUFFER_SMALL;
        else
            memcpy(buffer, text, (length < buffer_length ? length + 1 : length) * sizeof(uint16_t));
    }
    fwstub_unlock();
    return (uint32_t)result;
}

uint32_t CM_Get_DevNode_PropertyW(uint32_t devinst, const devpropkey *property_key, uint32_t *property_type,
                                  uint8_t *buffer, uint32_t *buffer_size, uint32_t flags)
{
    static property_value value;
    fwstub_device *device;
    int level;
    char key[64];
    if (!property_key)
        return CR_INVALID_POINTER;
    key_text(property_key, key, sizeof(key));

    fwstub_lock();
    int result = node_resolve(devinst, &device, &level);
    if (result == CR_SUCCESS)
        result = node_property(device, level, key, &value) ? property_reply(&value, property_type, buffer, buffer_size)
                                                            : CR_NO_SUCH_VALUE;
    fwstub_unlock();
    return (uint32_t)result;
}

uint32_t CM_Get_Device_Interface_List_SizeW(uint32_t *length, const win_guid *interface_class,
                                            const uint16_t *device_id, uint32_t flags)
{
    if (!length)
        return CR_INVALID_POINTER;
    fwstub_lock();
    int result = interface_list(interface_class, device_id, NULL, 0, length);
    fwstub_unlock();
    return (uint32_t)result;
}

uint32_t CM_Get_Device_Interface_ListW(const win_guid *interface_class, const uint16_t *device_id, uint16_t *buffer,
                                       uint32_t buffer_length, uint32_t flags)
{
    uint32_t length;
    if (!buffer)
        return CR_INVALID_POINTER;
    fwstub_lock();
    int result = interface_list(interface_class, device_id, buffer, buffer_length, &length);
    fwstub_unlock();
    return (uint32_t)result;
}

uint32_t CM_Get_Device_Interface_PropertyW(const uint16_t *device_interface, const devpropkey *property_key,
                                           uint32_t *property_type, uint8_t *buffer, uint32_t *buffer_size,
                                           uint32_t flags)
{
    static interface_entry entries[MAX_INTERFACES];
    static property_value value;
    char path[FWSTUB_PATH_MAX] = "", key[64];
    if (!device_interface || !property_key)
        return CR_INVALID_POINTER;
    fwstub_utf16_to_utf8(device_interface, path, sizeof(path));
    key_text(property_key, key, sizeof(key));

    fwstub_lock();
    int result = CR_NO_SUCH_DEVICE_INTERFACE;
    int count = list_interfaces(entries);
    for (int e = 0; e < count && result == CR_NO_SUCH_DEVICE_INTERFACE; e++)
        if (fwstub_strcaseeq(entries[e].path, path))
            result = !strcmp(key, DEVPKEY_DEVICE_INSTANCEID) &&
                             node_property(entries[e].device, entries[e].level, key, &value)
                         ? property_reply(&value, property_type, buffer, buffer_size)
                         : CR_NO_SUCH_VALUE;
    fwstub_unlock();
    return (uint32_t)result;
}

/* ---- user32.dll ---- */

/* Only window recipients and device interface filters, the kind the program registers. */
void *RegisterDeviceNotificationW(void *recipient, const void *filter, uint32_t flags)
{
    uint32_t header[3];
    void *handle = NULL;
    if (!filter || flags != DEVICE_NOTIFY_WINDOW_HANDLE)
    {
        fwstub_set_errno(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    memcpy(header, filter, sizeof(header));
    if (header[1] != DBT_DEVTYP_DEVICEINTERFACE || header[0] < 28)
    {
        fwstub_set_errno(ERROR_INVALID_DATA);
        return NULL;
    }

    void *domain = fwstub_mono_domain();

    fwstub_lock();
    for (int r = 0; r < MAX_REGISTRATIONS && !handle; r++)
        if (!registrations[r].used)
        {
            registrations[r].used = 1;
            registrations[r].hwnd = recipient;
            registrations[r].domain = domain;
            memcpy(&registrations[r].interface_class, (const uint8_t *)filter + 12, sizeof(win_guid));
            handle = &registrations[r];
        }
    fwstub_unlock();
    return handle;
}

int32_t UnregisterDeviceNotification(void *handle)
{
    int done = 0;
    fwstub_lock();
    for (int r = 0; r < MAX_REGISTRATIONS && !done; r++)
        if (handle == (void *)&registrations[r] && registrations[r].used)
        {
            registrations[r].used = 0;
            done = 1;
        }
    fwstub_unlock();
    if (!done)
        fwstub_set_errno(ERROR_INVALID_HANDLE);
    return done;
}

/* True when child is a descendant of parent, by the parents Mono's windowing keeps. */
int32_t IsChild(void *parent, void *child)
{
    for (void *window = child ? parent_window(child) : NULL; window; window = parent_window(window))
        if (window == parent)
            return 1;
    return 0;
}
