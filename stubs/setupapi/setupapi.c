/*
 * Stand-in for Windows' SetupAPI (setupapi.dll) and the devices it lists, for running the
 * Console Programmer off Windows. It is not the real library: it exports only the five calls
 * AddRegistry.cs makes, with the parameter lists of its DllImports, and knows one device
 * class, "Ports". The present devices are read from the text file that the environment
 * variable SETUPAPI_PORTS names, one a line, its friendly name (e.g. "USB Serial Port (COM3)");
 * a blank line is a device whose name can't be read. Build: gcc -shared -fPIC -o libsetupapi.so
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define SPDRP_FRIENDLYNAME 0xC
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

typedef struct
{
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} GUID;

typedef struct
{
    uint32_t cbSize;
    GUID ClassGuid;
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

typedef struct
{
    int open;
    size_t count;
    char **names; /* NULL for a device whose name can't be read */
} DEVICE_SET;

static const GUID PortsGuid = { 0x4D36E978, 0xE325, 0x11CE, { 0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18 } };

/* Handle n is sets[n - 1]; a destroyed set's slot is used again. */
static DEVICE_SET *sets = NULL;
static size_t setCount = 0;

static DEVICE_SET *FindSet(void *handle)
{
    uintptr_t n = (uintptr_t)handle;

    if (n == 0 || n > setCount || !sets[n - 1].open)
        return NULL;
    return &sets[n - 1];
}

int SetupDiClassGuidsFromNameA(const char *ClassName, GUID *ClassGuidList, unsigned int ClassGuidListSize, unsigned int *ReqSize)
{
    if (strcasecmp(ClassName, "Ports") != 0)
    {
        *ReqSize = 0;
        return 1;
    }

    *ReqSize = 1;
    if (ClassGuidListSize < 1)
        return 0;
    *ClassGuidList = PortsGuid;
    return 1;
}

void *SetupDiGetClassDevsA(GUID *ClassGuid, unsigned int Enumerator, void *hwndParent, unsigned int Flags)
{
    DEVICE_SET set = { 1, 0, NULL };
    const char *path = getenv("SETUPAPI_PORTS");
    size_t slot;

    if (path != NULL)
    {
        FILE *file = fopen(path, "r");
        char *line = NULL;
        size_t size = 0;
        ssize_t length;

        if (file == NULL)
            return INVALID_HANDLE_VALUE;

        while ((length = getline(&line, &size, file)) != -1)
        {
            while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r'))
                line[--length] = '\0';
            set.names = realloc(set.names, (set.count + 1) * sizeof(char *));
            set.names[set.count++] = length > 0 ? strdup(line) : NULL;
        }

        free(line);
        fclose(file);
    }

    for (slot = 0; slot < setCount && sets[slot].open; slot++)
        ;
    if (slot == setCount)
        sets = realloc(sets, ++setCount * sizeof(DEVICE_SET));
    sets[slot] = set;
    return (void *)(uintptr_t)(slot + 1);
}

int SetupDiEnumDeviceInfo(void *DeviceInfoSet, unsigned int MemberIndex, SP_DEVINFO_DATA *DeviceInfoData)
{
    DEVICE_SET *set = FindSet(DeviceInfoSet);

    /* As in SetupAPI, cbSize must be this process's size of the structure: 28 or 32 bytes. */
    if (set == NULL || MemberIndex >= set->count || DeviceInfoData->cbSize != sizeof(SP_DEVINFO_DATA))
        return 0;

    DeviceInfoData->ClassGuid = PortsGuid;
    DeviceInfoData->DevInst = MemberIndex;
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *DeviceInfoSet)
{
    DEVICE_SET *set = FindSet(DeviceInfoSet);
    size_t i;

    if (set == NULL)
        return 0;

    for (i = 0; i < set->count; i++)
        free(set->names[i]);
    free(set->names);
    set->open = 0;
    return 1;
}

int SetupDiGetDeviceRegistryPropertyA(void *DeviceInfoSet, SP_DEVINFO_DATA *DeviceInfoData, unsigned int Property,
    unsigned int PropertyRegDataType, char *PropertyBuffer, unsigned int PropertyBufferSize, void *RequiredSize)
{
    DEVICE_SET *set = FindSet(DeviceInfoSet);
    const char *name;

    /* Only friendly names are listed; a device description is never there. */
    if (set == NULL || Property != SPDRP_FRIENDLYNAME || DeviceInfoData->DevInst >= set->count)
        return 0;

    name = set->names[DeviceInfoData->DevInst];
    if (name == NULL)
        return 0;

    snprintf(PropertyBuffer, PropertyBufferSize, "%s", name);
    return 1;
}
