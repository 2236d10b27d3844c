/* Stand-in for rapi.dll, the desktop's connection to a handheld device (RAPI).
 * The connected device is a registry file in .reg form named by the environment
 * variable RAPI_DEVICE; when it is unset or cannot be read, no device is connected.
 * Only the calls that RapiWrapper makes are here. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/eventfd.h>
#include <unistd.h>

#define E_FAIL 0x80004005u
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259

static char *device; /* the device's registry file, read at CeRapiInitEx */
static int event = -1; /* heRapiInit, an eventfd that WaitForSingleObject of kernel32.c polls */

/* With a device, hrRapiInit is set and heRapiInit signalled at once; with none, heRapiInit
 * stays unsignalled, as while RAPI waits for a device to connect. */
void CeRapiInitEx(void *init)
{
    const char *path = getenv("RAPI_DEVICE");
    FILE *f = path ? fopen(path, "rb") : NULL;
    uint32_t hr = E_FAIL, handle;
    if (event < 0)
        event = eventfd(0, 0);
    handle = (uint32_t)event;
    memcpy((char *)init + 4, &handle, sizeof handle); /* heRapiInit; a handle's upper half is unused */
    if (f) {
        fseek(f, 0, SEEK_END);
        long size = ftell(f);
        rewind(f);
        free(device);
        device = calloc(1, size + 1);
        if (fread(device, 1, size, f) == (size_t)size)
            hr = 0;
        fclose(f);
        memcpy((char *)init + 8, &hr, sizeof hr); /* hrRapiInit */
        eventfd_write(event, 1);
    }
}

int CeRapiUninit(void)
{
    free(device);
    device = NULL;
    close(event);
    event = -1;
    return 0;
}

static char *next_line(char *line)
{
    char *end = strchr(line, '\n');
    return end ? end + 1 : NULL;
}

/* The key handle is the offset of the line after the section's header, plus one. */
uint32_t CeRegOpenKeyEx(uint32_t hive, const uint16_t *subKey, int32_t options, int32_t sam, uint32_t *key)
{
    static const char *hives[] = { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE" };
    char header[1024];
    size_t n;
    if (!device || hive < 0x80000000u || hive > 0x80000002u)
        return ERROR_FILE_NOT_FOUND;
    n = (size_t)snprintf(header, sizeof header, "[%s\\", hives[hive - 0x80000000u]);
    for (; *subKey && n < sizeof header - 2; subKey++)
        header[n++] = (char)*subKey;
    header[n++] = ']';
    header[n] = '\0';
    for (char *line = device; line; line = next_line(line)) {
        if (strncasecmp(line, header, n) == 0 && strchr("\r\n", line[n])) {
            *key = (uint32_t)((next_line(line) ? next_line(line) : line + n) - device) + 1;
            return 0;
        }
    }
    return ERROR_FILE_NOT_FOUND;
}

int CeRegCloseKey(uint32_t key)
{
    return 0;
}

/* Hands back the index-th "name"=... line of the key's section; type and data are not filled. */
uint32_t CeRegEnumValue(uint32_t key, int32_t index, uint16_t *name, int32_t *nameLength,
                        int32_t reserved, int32_t *type, uint8_t *data, int32_t *dataLength)
{
    if (!device)
        return ERROR_FILE_NOT_FOUND;
    for (char *line = device + key - 1; line && *line != '['; line = next_line(line)) {
        if (*line != '"' || index-- > 0)
            continue;
        int32_t length = 0;
        for (char *c = line + 1; *c && *c != '"'; c++, length++) {
            if (*c == '\\' && c[1])
                c++;
            if (length + 1 < *nameLength)
                name[length] = (uint16_t)*c;
        }
        if (length + 1 > *nameLength)
            return ERROR_MORE_DATA;
        name[length] = 0;
        *nameLength = length;
        return 0;
    }
    return ERROR_NO_MORE_ITEMS;
}
