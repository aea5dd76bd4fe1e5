/*
 * Stand-in for Rockwell's DTL32.dll (the DTL C API of RSLinx) and the PLCs behind it.
 * One driver; each target (the text after READ or MODIFY in a definition) is one PLC,
 * whose data files hold FILE_WORDS words each. The words outlive DTL_UNINIT: they are the PLC's memory.
 * Built by gcc into DTL32.dll.so, the name .NET looks for on Linux for "DTL32.dll".
 * Set DTL32_NO_DRIVER to stand for an RSLinx with no driver configured yet.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DRIVER_NAME "AB_ETH-1"
#define FILE_WORDS 1000
#define MAX_FILES 1000
#define MAX_IDS 2048

#define E_NOT_INIT 1
#define E_NO_DRIVER 2
#define E_NOT_OPEN 3
#define E_BAD_DEFINE 4
#define E_BAD_ID 5
#define E_NO_ID 6
#define E_INIT_ALREADY 39
#define E_OPEN_ALREADY 47

typedef struct {
    uint16_t wType, wLength, wMfgMask, wNetworkType, wDriverID, wDstDriverID;
    uint32_t dwHandle, dwStation, dwMaxStation;
    uint16_t wCapabilities, wMTU;
    char szDriverName[16];
    char szDriverAlias[16];
    uint8_t bAddrRadix;
    uint8_t bReserved[3];
} DtlDriver;

_Static_assert(sizeof(DtlDriver) == 64, "DtlDriver is 64 bytes");

typedef struct DataFile {
    struct DataFile *next;
    char *target;
    unsigned file;
    uint16_t words[FILE_WORDS];
} DataFile;

typedef struct {
    DataFile *data;
    unsigned element, count;
} Definition;

static int initialised, driver_open;
static DataFile *data_files;
static Definition ids[MAX_IDS + 1];

static DataFile *data_file(const char *target, unsigned file)
{
    DataFile *d;
    for (d = data_files; d; d = d->next)
        if (d->file == file && strcmp(d->target, target) == 0)
            return d;
    d = calloc(1, sizeof *d);
    d->target = strdup(target);
    d->file = file;
    d->next = data_files;
    data_files = d;
    return d;
}

int DTL_INIT(uint32_t table_size)
{
    (void)table_size;
    if (initialised)
        return E_INIT_ALREADY;
    initialised = 1;
    return 0;
}

int DTL_UNINIT(uint32_t error)
{
    (void)error;
    initialised = 0;
    driver_open = 0;
    memset(ids, 0, sizeof ids);
    return 0;
}

int DTL_DRIVER_LIST(DtlDriver *list, uint32_t *count, int timeout)
{
    (void)timeout;
    if (!initialised)
        return E_NOT_INIT;
    if (getenv("DTL32_NO_DRIVER"))
        return E_NO_DRIVER;
    memset(list, 0, sizeof *list);
    list->wLength = sizeof *list;
    strcpy(list->szDriverName, DRIVER_NAME);
    strcpy(list->szDriverAlias, DRIVER_NAME);
    *count = 1;
    return 0;
}

int DTL_DRIVER_OPEN(uint32_t id, const char *name, int timeout)
{
    (void)timeout;
    if (!initialised)
        return E_NOT_INIT;
    if (id != 0 || getenv("DTL32_NO_DRIVER") || strcmp(name, DRIVER_NAME) != 0)
        return E_NO_DRIVER;
    if (driver_open)
        return E_OPEN_ALREADY;
    driver_open = 1;
    return 0;
}

int DTL_DRIVER_CLOSE(uint32_t id, int timeout)
{
    (void)timeout;
    if (id != 0 || !driver_open)
        return E_NOT_OPEN;
    driver_open = 0;
    return 0;
}

/* "$N<file>:<element>,<count>,WORD,<READ|MODIFY>,<target>" */
int DTL_C_DEFINE(uint32_t *id, const char *text)
{
    unsigned file, element, count, i;
    char access[8];
    int at = 0;
    if (!initialised)
        return E_NOT_INIT;
    if (!driver_open)
        return E_NOT_OPEN;
    if (sscanf(text, "$N%u:%u,%u,WORD,%7[A-Z],%n", &file, &element, &count, access, &at) != 4 || at == 0
        || text[at] == '\0' || (strcmp(access, "READ") != 0 && strcmp(access, "MODIFY") != 0)
        || file >= MAX_FILES || count == 0 || element >= FILE_WORDS || count > FILE_WORDS - element)
        return E_BAD_DEFINE;
    for (i = 1; i <= MAX_IDS && ids[i].data; i++)
        ;
    if (i > MAX_IDS)
        return E_NO_ID;
    ids[i].data = data_file(text + at, file);
    ids[i].element = element;
    ids[i].count = count;
    *id = i;
    return 0;
}

static Definition *definition(uint32_t id)
{
    return id >= 1 && id <= MAX_IDS && ids[id].data ? &ids[id] : NULL;
}

int DTL_UNDEF(uint32_t id)
{
    Definition *d = definition(id);
    if (!d)
        return E_BAD_ID;
    d->data = NULL;
    return 0;
}

int DTL_READ_W(uint32_t id, uint16_t *buffer, int *state, int timeout)
{
    Definition *d = definition(id);
    (void)timeout;
    if (!d)
        return E_BAD_ID;
    memcpy(buffer, d->data->words + d->element, d->count * sizeof *buffer);
    *state = 0;
    return 0;
}

int DTL_WRITE_W(uint32_t id, uint16_t *buffer, int *state, int timeout)
{
    Definition *d = definition(id);
    (void)timeout;
    if (!d)
        return E_BAD_ID;
    memcpy(d->data->words + d->element, buffer, d->count * sizeof *buffer);
    *state = 0;
    return 0;
}
