/*
 * Stand-in for the maker's device libraries TDeviceService.dll and TUpdater.dll (not to be had
 * here): g_initialize_link, read_available_cmd, operate_cmd and g_destroy_link, answered from the
 * simulated devices (devices.c). Both DLL names map to this one library, so one set of links serves
 * the device functions, the protocol frames of EahpCommandExecutor and the OTA commands.
 *
 * Links: a product code below 1000 takes a UTF-16 device interface path; 1000-1999 a BLE device
 * info starting with the 6-byte address (most significant byte first); 2000 and up a Bridge E
 * device info (UTF-16 path of the dongle, address type, child MAC as the dongle stores it, least
 * significant byte first). The dongle keeps MACs least significant byte first throughout.
 */
#include "fwstub.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum /* ElApiErrorCode */
{
    EL_SUCCESS = 0,
    EL_INVALID_STATUS = 1,
    EL_BUFFER_SHORTAGE = 2,
    EL_TRANSMISSION_ID_NOT_AVAILABLE = 3,
    EL_OTA_DATA_UNCOMPLETE = 8,
    EL_OTA_SAVE_FAILED = 9,
    EL_INVALID_PARAMETER = 10,
};

enum /* TransmissionType */
{
    TT_INVALID = -1,
    TT_HID_DEVICE = 1,
    TT_BLUETOOTH = 4,
    TT_BRIDGE_E_DONGLE = 5,
    TT_HID_DEVICE_THROUGH_BRIDGE_E = 6,
    TT_BLE_DEVICE = 7,
};

enum /* EahpErrorCode */
{
    EAHP_SUCCESS = 0,
    EAHP_UNKNOWN_COMMAND = 4,
    EAHP_INVALID_SESSION_ID = 6,
    EAHP_INVALID_REQUEST_TYPE = 9,
    EAHP_INVALID_CONNECTION_DESTINATION = 14,
    EAHP_INVALID_SIZE_REQUEST = 15,
};

/* EahpCommandExecutor's frame (see its summary). */
#define EAHP_REQUEST_HEADER 33
#define EAHP_REPLY_HEADER 3
#define EAHP_ACCESS_WRITE 0x40

/* How long a firmware transfer takes, in the 5 % steps it reports. */
#define OTA_STEP_MS 100

typedef struct
{
    int32_t transmission_type;
    uint32_t transmission_id;
} __attribute__((packed)) short_bind_information;

typedef void (*protocol_event_callback)(uint8_t opcode, uint8_t data_length, uint8_t cmd, void *data);
typedef void (*ota_status_callback)(uint8_t percentage);

typedef struct
{
    uint32_t id;
    int32_t type;
    char path[FWSTUB_PATH_MAX]; /* the device, or the dongle a child is reached through */
    int through_child;
    uint8_t child_mac[6];       /* most significant byte first, as in the devices file */
    protocol_event_callback callback;
    void *callback_domain; /* the Mono application domain of the code that set the callback */
    int monitoring;
} plus_link;

static plus_link links[64];
static uint32_t next_id = 1;

static const uint16_t eahp_commands[] = {0x0001, 0x0103, 0x0104, 0x0105, 0x0901, 0x0A01};
static const uint16_t device_functions[] = {0x2000, 0x2001, 0x2002, 0x3005, 0x3006, 0x3007,
                                            0x3008, 0x300C, 0x300D, 0x300E, 0x300F};

static void reverse_mac(const uint8_t in[6], uint8_t out[6])
{
    for (int i = 0; i < 6; i++)
        out[i] = in[5 - i];
}

static plus_link *find_link(uint32_t id)
{
    for (size_t i = 0; i < sizeof(links) / sizeof(links[0]); i++)
        if (links[i].id && links[i].id == id)
            return &links[i];
    return NULL;
}

/* The device a link reaches now, or NULL when it is gone (or, for a child, not connected). */
static fwstub_device *link_device(const plus_link *link, fwstub_child **child)
{
    fwstub_device *device = fwstub_find_path(link->path);
    *child = NULL;
    if (device && link->through_child)
    {
        *child = fwstub_find_child(device, link->child_mac);
        if (!*child || !(*child)->connected)
            return NULL;
    }
    return device;
}

short_bind_information g_initialize_link(void *device_info, uint8_t report_id, uint16_t product_code)
{
    short_bind_information bind = {TT_INVALID, 0};
    char path[FWSTUB_PATH_MAX];
    plus_link link = {0};

    fwstub_lock();
    if (product_code >= 2000)
    {
        /* packed { wchar_t *path; uint8_t addr_type; uint8_t mac[6]; } */
        uint16_t *dongle_path;
        memcpy(&dongle_path, device_info, sizeof(dongle_path));
        fwstub_utf16_to_utf8(dongle_path, path, sizeof(path));
        reverse_mac((const uint8_t *)device_info + sizeof(void *) + 1, link.child_mac);
        fwstub_child *child = fwstub_find_child(fwstub_find_path(path), link.child_mac);
        if (child && child->connected)
        {
            link.type = TT_HID_DEVICE_THROUGH_BRIDGE_E;
            link.through_child = 1;
            snprintf(link.path, sizeof(link.path), "%s", path);
        }
    }
    else if (product_code >= 1000)
    {
        fwstub_device *device = fwstub_find_bt((const uint8_t *)device_info);
        if (device)
        {
            link.type = TT_BLE_DEVICE;
            snprintf(link.path, sizeof(link.path), "%s", device->path);
        }
    }
    else if (device_info)
    {
        fwstub_utf16_to_utf8(device_info, path, sizeof(path));
        fwstub_device *device = fwstub_find_path(path);
        if (device)
        {
            link.type = device->has_mac ? TT_BRIDGE_E_DONGLE : device->bt_address[0] ? TT_BLUETOOTH : TT_HID_DEVICE;
            snprintf(link.path, sizeof(link.path), "%s", device->path);
        }
    }

    for (size_t i = 0; link.type && i < sizeof(links) / sizeof(links[0]); i++)
        if (!links[i].id)
        {
            link.id = next_id++;
            links[i] = link;
            bind.transmission_type = link.type;
            bind.transmission_id = link.id;
            break;
        }
    fwstub_unlock();
    return bind;
}

int g_destroy_link(uint32_t transmission_id)
{
    fwstub_lock();
    plus_link *link = find_link(transmission_id);
    if (link)
        memset(link, 0, sizeof(*link));
    fwstub_unlock();
    return link != NULL;
}

/* Lists the functions operate_cmd answers, as u16 values. */
int read_available_cmd(int type, void *function_data, uint32_t *function_data_length)
{
    uint32_t needed = sizeof(device_functions);
    if (!function_data || *function_data_length < needed)
    {
        *function_data_length = needed;
        return EL_BUFFER_SHORTAGE;
    }
    memcpy(function_data, device_functions, needed);
    *function_data_length = needed;
    return EL_SUCCESS;
}

static void put16(uint8_t *p, uint16_t v)
{
    p[0] = (uint8_t)v;
    p[1] = (uint8_t)(v >> 8);
}

static uint16_t get16(const uint8_t *p)
{
    return (uint16_t)(p[0] | p[1] << 8);
}

/* One protocol frame, answered by the linked device or the Bridge E child it addresses. */
static int operate_eahp(plus_link *link, uint8_t *frame, uint32_t length)
{
    if (length < EAHP_REQUEST_HEADER || length < EAHP_REQUEST_HEADER + (uint32_t)get16(frame + 31))
        return EL_BUFFER_SHORTAGE;

    fwstub_child *child;
    fwstub_device *device = link_device(link, &child);
    if (!device)
        return EL_INVALID_STATUS;

    uint16_t command = get16(frame);
    int write = (frame[2] & EAHP_ACCESS_WRITE) != 0;
    uint32_t session;
    memcpy(&session, frame + 3, 4);
    static const uint8_t no_mac[6];
    uint8_t status = EAHP_SUCCESS;
    uint8_t payload[256];
    uint16_t payload_length = 0;

    if (!link->through_child && memcmp(frame + 18, no_mac, 6))
    {
        child = fwstub_find_child(device, frame + 18);
        if (!child || !child->connected)
            status = EAHP_INVALID_CONNECTION_DESTINATION;
    }

    const char *name = device->name;
    const uint16_t *version = child ? child->version : device->version;
    int battery = child ? child->battery : device->battery;
    uint32_t current_session = child ? child->session : device->session;

    /* Writes need the session last set; none is held (0) until a client sets one. */
    if (status == EAHP_SUCCESS && write && command != 0x0001 && (session == 0 || session != current_session))
        status = EAHP_INVALID_SESSION_ID;
    else if (status == EAHP_SUCCESS)
        switch (command)
        {
        case 0x0001: /* session */
            if (write)
                fwstub_set_session(device, child, session);
            else
            {
                memcpy(payload, &current_session, 4);
                payload_length = 4;
            }
            break;
        case 0x0103: /* device identifier */
        {
            uint8_t mac[6] = {0};
            if (child)
                memcpy(mac, child->mac, 6);
            else if (device->has_mac)
                memcpy(mac, device->mac, 6);
            else
                for (int i = 0; i < 6 && device->bt_address[0]; i++)
                    sscanf(device->bt_address + 2 * i, "%2hhx", &mac[i]);
            put16(payload, child ? child->vid : device->vid);
            put16(payload + 2, child ? child->pid : device->pid);
            put16(payload + 4, child ? 0 : device->rev);
            for (int i = 0; i < 3; i++)
                put16(payload + 6 + 2 * i, version[i]);
            memcpy(payload + 12, mac, 6);
            /* EahpConnectionType: WirelessDongle1, Bluetooth1 or Wired1 */
            payload[18] = child ? 9 : device->bt_address[0] ? 17 : 1;
            payload_length = 19;
            break;
        }
        case 0x0104: /* available commands */
            payload_length = sizeof(eahp_commands);
            memcpy(payload, eahp_commands, payload_length);
            break;
        case 0x0105: /* power status: bit 0 battery present, bits 1-2 wired, bits 3-4 wireless */
        {
            int wireless = child || device->bt_address[0];
            put16(payload, (uint16_t)((battery >= 0 ? 0x01 : 0) | (wireless ? 1 << 3 : 1 << 1)));
            payload[2] = (uint8_t)(battery >= 0 ? battery : 0);
            payload_length = 3;
            break;
        }
        case 0x0901: /* device name, UTF-16LE */
            if (write)
                status = EAHP_UNKNOWN_COMMAND;
            else
                payload_length = (uint16_t)(2 * fwstub_utf8_to_utf16(name, (uint16_t *)payload, 64));
            break;
        case 0x0A01: /* reset data: user data only */
            if (!write)
                status = EAHP_UNKNOWN_COMMAND;
            else if (get16(frame + 31) < 1 || frame[EAHP_REQUEST_HEADER] != 1)
                status = EAHP_INVALID_REQUEST_TYPE;
            break;
        default:
            status = EAHP_UNKNOWN_COMMAND;
            break;
        }

    if (EAHP_REPLY_HEADER + (uint32_t)payload_length > length)
    {
        status = EAHP_INVALID_SIZE_REQUEST;
        payload_length = 0;
    }
    frame[0] = status;
    put16(frame + 1, status == EAHP_SUCCESS ? payload_length : 0);
    if (status == EAHP_SUCCESS)
        memcpy(frame + EAHP_REPLY_HEADER, payload, payload_length);
    return EL_SUCCESS;
}

/* The Bridge E dongle's own functions. */
static int operate_dongle(plus_link *link, uint16_t function, uint8_t *data, uint32_t length)
{
    fwstub_device *dongle = fwstub_find_path(link->path);
    if (!dongle || !dongle->has_mac || link->through_child)
        return dongle ? EL_INVALID_PARAMETER : EL_INVALID_STATUS;

    switch (function)
    {
    case 0x3005: /* connection state of a paired child: type, MAC, then the state is written */
    {
        if (length < 8)
            return EL_BUFFER_SHORTAGE;
        uint8_t mac[6];
        reverse_mac(data + 1, mac);
        fwstub_child *child = fwstub_find_child(dongle, mac);
        if (!child || child->addr_type != data[0])
            return EL_INVALID_PARAMETER;
        data[7] = child->connected ? 1 : 0;
        return EL_SUCCESS;
    }
    case 0x3006: /* event callback: data is a block holding the function pointer */
        if (!data || length != sizeof(void *))
            return EL_INVALID_PARAMETER;
        memcpy(&link->callback, data, sizeof(void *));
        link->callback_domain = fwstub_mono_domain();
        return EL_SUCCESS;
    case 0x3007:
        link->monitoring = 1;
        return EL_SUCCESS;
    case 0x3008:
        link->monitoring = 0;
        return EL_SUCCESS;
    case 0x300C: /* the dongle's own MAC */
        if (length < 6)
            return EL_BUFFER_SHORTAGE;
        reverse_mac(dongle->mac, data);
        return EL_SUCCESS;
    case 0x300D:
        if (length < 1)
            return EL_BUFFER_SHORTAGE;
        data[0] = (uint8_t)dongle->child_count;
        return EL_SUCCESS;
    case 0x300E: /* index in byte 0; index, type, MAC, PID, VID written from byte 1 */
    {
        if (length < 13)
            return EL_BUFFER_SHORTAGE;
        if (data[0] >= dongle->child_count)
            return EL_INVALID_PARAMETER;
        fwstub_child *child = &dongle->children[data[0]];
        data[1] = data[0];
        data[2] = child->addr_type;
        reverse_mac(child->mac, data + 3);
        put16(data + 9, child->pid);
        put16(data + 11, child->vid);
        return EL_SUCCESS;
    }
    case 0x300F: /* monitoring flag and mode (the mode is not passed to the library) */
        if (length < 2)
            return EL_BUFFER_SHORTAGE;
        data[0] = (uint8_t)link->monitoring;
        data[1] = 0;
        return EL_SUCCESS;
    default: /* scanning and pairing are not simulated */
        return EL_INVALID_PARAMETER;
    }
}

/* A firmware file: "FWIMAGE X.Y.Z" on its first line, then the image. */
static int read_firmware(const char *path, uint16_t version[3], uint32_t *size)
{
    FILE *file = path ? fopen(path, "rb") : NULL;
    if (!file)
        return 0;
    unsigned a, b, c;
    int ok = fscanf(file, "FWIMAGE %u.%u.%u\n", &a, &b, &c) == 3 && a <= 0xFFFF && b <= 0xFFFF && c <= 0xFFFF;
    fseek(file, 0, SEEK_END);
    *size = (uint32_t)ftell(file);
    fclose(file);
    version[0] = (uint16_t)a;
    version[1] = (uint16_t)b;
    version[2] = (uint16_t)c;
    return ok;
}

static int operate_ota(plus_link *link, uint16_t function, uint8_t *data, uint32_t length)
{
    fwstub_child *child;
    fwstub_device *device = link_device(link, &child);
    if (!device)
        return EL_INVALID_STATUS;
    const uint16_t *version = child ? child->version : device->version;
    uint16_t file_version[3];
    uint32_t size;
    const char *file_path;

    switch (function)
    {
    case 0x2000: /* version as text in a 30-byte name */
        if (length < 30)
            return EL_BUFFER_SHORTAGE;
        memset(data, 0, 30);
        snprintf((char *)data, 30, "V%u.%u.%u", version[0], version[1], version[2]);
        return EL_SUCCESS;
    case 0x2001: /* packed { u32 size; char version[9]; char *path; } */
        if (length < 13 + sizeof(char *))
            return EL_BUFFER_SHORTAGE;
        memcpy(&file_path, data + 13, sizeof(file_path));
        if (!read_firmware(file_path, file_version, &size))
            return EL_OTA_DATA_UNCOMPLETE;
        memcpy(data, &size, 4);
        char text[18] = {0};
        snprintf(text, sizeof(text), "%u.%u.%u", file_version[0], file_version[1], file_version[2]);
        memcpy(data + 4, text, 8);
        data[12] = 0;
        return EL_SUCCESS;
    default:
        return EL_INVALID_PARAMETER;
    }
}

/* packed { callback; char *path; }: reports 0-100 while it works, the lock released between steps. */
static int send_firmware(uint32_t transmission_id, const uint8_t *data, uint32_t length)
{
    ota_status_callback callback;
    const char *file_path;
    uint16_t file_version[3];
    uint32_t size;
    if (length < 2 * sizeof(void *))
        return EL_BUFFER_SHORTAGE;
    memcpy(&callback, data, sizeof(callback));
    memcpy(&file_path, data + sizeof(void *), sizeof(file_path));
    if (!read_firmware(file_path, file_version, &size))
        return EL_OTA_DATA_UNCOMPLETE;

    for (int percent = 0;; percent += 5)
    {
        fwstub_lock();
        plus_link *link = find_link(transmission_id);
        fwstub_child *child = NULL;
        fwstub_device *device = link ? link_device(link, &child) : NULL;
        int refused = device && device->refuse;
        if (device && !refused && percent > 100)
            fwstub_set_version(device, child, file_version);
        fwstub_unlock();
        if (!link)
            return EL_TRANSMISSION_ID_NOT_AVAILABLE;
        if (!device)
            return EL_INVALID_STATUS;
        if (refused)
            return EL_OTA_SAVE_FAILED;
        if (percent > 100)
            return EL_SUCCESS;
        if (callback)
            callback((uint8_t)percent);
        usleep(OTA_STEP_MS * 1000);
    }
}

int operate_cmd(void *device, uint32_t transmission_id, uint16_t function_id, void *data, uint32_t data_length)
{
    if (function_id == 0x2002)
        return send_firmware(transmission_id, data, data_length);

    fwstub_lock();
    int result;
    plus_link *link = find_link(transmission_id);
    if (!link)
        result = EL_TRANSMISSION_ID_NOT_AVAILABLE;
    else if (!data && function_id != 0x3007 && function_id != 0x3008)
        result = EL_INVALID_PARAMETER;
    else if (function_id == 0)
        result = operate_eahp(link, data, data_length);
    else if (function_id >= 0x3000)
        result = operate_dongle(link, function_id, data, data_length);
    else
        result = operate_ota(link, function_id, data, data_length);
    fwstub_unlock();
    return result;
}

void fwstub_plus_child_changed(const char *dongle_path, uint8_t addr_type, const uint8_t mac[6], int connected)
{
    protocol_event_callback callbacks[64];
    void *domains[64];
    int count = 0;
    fwstub_lock();
    for (size_t i = 0; i < sizeof(links) / sizeof(links[0]); i++)
        if (links[i].id && links[i].callback && links[i].monitoring && !links[i].through_child &&
            fwstub_strcaseeq(links[i].path, dongle_path))
        {
            domains[count] = links[i].callback_domain;
            callbacks[count++] = links[i].callback;
        }
    fwstub_unlock();

    /* BT connect/disconnect event: address type, MAC as the dongle stores it, result. Called from the
     * watcher thread, attached to Mono for each call only. */
    uint8_t event[8] = {addr_type};
    reverse_mac(mac, event + 1);
    for (int i = 0; i < count; i++)
    {
        void *thread = fwstub_mono_attach(domains[i]);
        callbacks[i](0, sizeof(event), connected ? 6 : 7, event);
        fwstub_mono_detach(thread);
    }
}
