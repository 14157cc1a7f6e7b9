/*
 * Stand-in for the card device libraries behind OpcInterfaceDlls (EP1613, DIAG1613, DIAGDISP,
 * EPDIAGEX, S7_SR, SNNETCFG, EP5613, EP5711, EP5612, EPPCADAPTERA2): one library copied under
 * each name. It is a plain device: it holds OPC items by item path and unit/device id, answers
 * a read with the value held and a write by keeping the value (and answering it back); an item
 * it does not hold is answered with OPC_E_UNKNOWNITEMID.
 *
 * Every entry point: int fn(int write, const char *item, const char *value, char *reply, int size)
 *   item  "CFG:[<path>]{Unit[n]={<unit>}DeviceID[m]={<device id>}}" (the braces part optional)
 *
 * Items are seeded at load from the file named by OPCDEVICE_DATA, else ../data/opcdevice.txt
 * relative to this library. Lines: "@ <unit> <device id> <libraries>" starts a section ("-" for
 * no unit or device id; libraries: comma-separated names such as EP1613, the ones that hold the
 * section's items), "<path>=<value>" is an item of the current section, '#' starts a comment.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define OPC_E_UNKNOWNITEMID ((int)0xC0040007)
#define E_INVALIDARG ((int)0x80070057)

struct item { char *key; char *value; struct item *next; };

static struct item *items;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int loaded;

static struct item *find(const char *key)
{
    for (struct item *i = items; i; i = i->next)
        if (strcmp(i->key, key) == 0)
            return i;
    return NULL;
}

static void put(const char *key, const char *value)
{
    struct item *i = find(key);
    if (!i) {
        i = calloc(1, sizeof *i);
        i->key = strdup(key);
        i->next = items;
        items = i;
    } else {
        free(i->value);
    }
    i->value = strdup(value);
}

/* Is name (e.g. "EP5711") in the comma-separated list? */
static int listed(const char *list, const char *name)
{
    size_t n = strlen(name);
    for (const char *p = list; *p; p += strcspn(p, ",") + (p[strcspn(p, ",")] ? 1 : 0))
        if (strncasecmp(p, name, n) == 0 && (p[n] == ',' || p[n] == 0))
            return 1;
    return 0;
}

static void load(void)
{
    char path[4096], self[256] = "";
    const char *env = getenv("OPCDEVICE_DATA");
    Dl_info info;
    if (!dladdr((void *)load, &info) || !info.dli_fname)
        return;
    snprintf(path, sizeof path, "%s", info.dli_fname);
    char *slash = strrchr(path, '/');
    snprintf(self, sizeof self, "%s", slash ? slash + 1 : path);
    self[strcspn(self, ".")] = 0;                      /* "EP5711.DLL" -> "EP5711" */
    if (env && *env)
        snprintf(path, sizeof path, "%s", env);
    else
        snprintf(slash ? slash + 1 : path, sizeof path - (slash ? slash + 1 - path : 0), "../data/opcdevice.txt");
    FILE *f = fopen(path, "r");
    if (!f)
        return;
    char line[4096], unit[1024] = "", dev[256] = "", libs[1024] = "", key[6000];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || line[0] == 0)
            continue;
        if (line[0] == '@') {
            if (sscanf(line + 1, " %1023s %255s %1023s", unit, dev, libs) != 3)
                unit[0] = dev[0] = libs[0] = 0;
            if (strcmp(unit, "-") == 0) unit[0] = 0;
            if (strcmp(dev, "-") == 0) dev[0] = 0;
            continue;
        }
        char *eq = strchr(line, '=');
        if (!eq || !listed(libs, self))
            continue;
        *eq = 0;
        snprintf(key, sizeof key, "%s|%s|%s", unit, dev, line);
        put(key, eq + 1);
    }
    fclose(f);
}

/* Reads "<name>[n]={" at p and copies the n characters that follow into out. */
static int field(const char *s, const char *name, char *out, size_t size)
{
    char pat[32];
    snprintf(pat, sizeof pat, "%s[", name);
    const char *p = strstr(s, pat);
    out[0] = 0;
    if (!p)
        return 0;
    char *end;
    long n = strtol(p + strlen(pat), &end, 10);
    if (strncmp(end, "]={", 3) != 0 || n < 0 || (size_t)n >= size || strlen(end + 3) < (size_t)n)
        return 0;
    memcpy(out, end + 3, n);
    out[n] = 0;
    return 1;
}

/* "CFG:[path]{Unit[n]={u}DeviceID[m]={d}}" -> "u|d|path" */
static int make_key(const char *item, char *key, size_t size)
{
    char unit[1024], dev[256];
    if (!item || strncmp(item, "CFG:[", 5) != 0)
        return 0;
    const char *path = item + 5;
    const char *end = strstr(path, "]{Unit[");
    if (!end)
        end = strrchr(path, ']');
    if (!end)
        return 0;
    field(end, "Unit", unit, sizeof unit);
    field(end, "DeviceID", dev, sizeof dev);
    snprintf(key, size, "%s|%s|%.*s", unit, dev, (int)(end - path), path);
    return 1;
}

static int access_item(int write, const char *item, const char *value, char *reply, int size)
{
    char key[6000];
    int rc = 0;
    if (!make_key(item, key, sizeof key) || (write && !value))
        return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    if (!loaded) {
        load();
        loaded = 1;
    }
    struct item *i = find(key);
    if (!i) {
        rc = OPC_E_UNKNOWNITEMID;
    } else {
        if (write)
            put(key, value);
        if (reply && size > 0)
            snprintf(reply, size, "%s", i->value);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

#define ITEM_FN(name) \
    int name(int write, const char *item, const char *value, char *reply, int size) \
    { return access_item(write, item, value, reply, size); }

ITEM_FN(OPC_BusParam)
ITEM_FN(OPC_CP1613_AdjustClock)
ITEM_FN(OPC_CP1613_DefaultGateway)
ITEM_FN(OPC_CP1613_Drv_Version)
ITEM_FN(OPC_CP1613_FW_Load)
ITEM_FN(OPC_CP1613_FW_MACAddr)
ITEM_FN(OPC_CP1613_FW_NetParams)
ITEM_FN(OPC_CP1613_FW_ReadTrace)
ITEM_FN(OPC_CP1613_FW_TimeDate)
ITEM_FN(OPC_CP1613_FW_Version)
ITEM_FN(OPC_CP1613_File_Version)
ITEM_FN(OPC_CP1613_HW_Version)
ITEM_FN(OPC_CP1613_IPAddr)
ITEM_FN(OPC_CP1613_IsConnOpen)
ITEM_FN(OPC_CP1613_KeepAliveOn)
ITEM_FN(OPC_CP1613_MACAddr)
ITEM_FN(OPC_CP1613_NetParams)
ITEM_FN(OPC_CP1613_PowerOnTime)
ITEM_FN(OPC_CP1613_Reboot)
ITEM_FN(OPC_CP1613_SubnetMask)
ITEM_FN(OPC_CP1613_Temperature)
ITEM_FN(OPC_CP1613_Test)
ITEM_FN(OPC_CP1613_TraceFile)
ITEM_FN(OPC_CP1613_TraceFlags)
ITEM_FN(OPC_CP1613_TraceLen)
ITEM_FN(OPC_CP1628_Flashed_MACAddresses)
ITEM_FN(OPC_CP5611_StartNetworkDetection)
ITEM_FN(OPC_CP5612_Busstat)
ITEM_FN(OPC_CP5612_BusstatReset)
ITEM_FN(OPC_CP5612_GetBootloaderVersion)
ITEM_FN(OPC_CP5612_GetFPGAVersion)
ITEM_FN(OPC_CP5612_GetFWVersion)
ITEM_FN(OPC_CP5612_GetHWVersion)
ITEM_FN(OPC_CP5612_GetLSAPList)
ITEM_FN(OPC_CP5612_GetMLFBNumber)
ITEM_FN(OPC_CP5612_GetSWVersion)
ITEM_FN(OPC_CP5612_ResetLSAPConflictCnt)
ITEM_FN(OPC_CP5612_SaveDPR)
ITEM_FN(OPC_CP5612_StartNetworkDetection)
ITEM_FN(OPC_CP5613_Busstat)
ITEM_FN(OPC_CP5613_BusstatReset)
ITEM_FN(OPC_CP5613_GetFPGAVersion)
ITEM_FN(OPC_CP5613_GetFWVersion)
ITEM_FN(OPC_CP5613_GetHWVersion)
ITEM_FN(OPC_CP5613_GetLSAPList)
ITEM_FN(OPC_CP5613_GetPowerOn)
ITEM_FN(OPC_CP5613_GetSWVersion)
ITEM_FN(OPC_CP5613_ResetLSAPConflictCnt)
ITEM_FN(OPC_CP5613_SaveDPR)
ITEM_FN(OPC_CP5613_StartNetworkDetection)
ITEM_FN(OPC_CP5623_PowerOnTime)
ITEM_FN(OPC_CP5623_Temperature)
ITEM_FN(OPC_CP5711_Busstat)
ITEM_FN(OPC_CP5711_BusstatReset)
ITEM_FN(OPC_CP5711_ExtPower)
ITEM_FN(OPC_CP5711_GetBootloaderMaxiVersion)
ITEM_FN(OPC_CP5711_GetBootloaderMiniVersion)
ITEM_FN(OPC_CP5711_GetFWVersion)
ITEM_FN(OPC_CP5711_GetFpgaVersion)
ITEM_FN(OPC_CP5711_GetHWVersion)
ITEM_FN(OPC_CP5711_GetLSAPList)
ITEM_FN(OPC_CP5711_GetSWVersion)
ITEM_FN(OPC_CP5711_ResetLSAPConflictCnt)
ITEM_FN(OPC_CP5711_SaveDPR)
ITEM_FN(OPC_CP5711_StartNetworkDetection)
ITEM_FN(OPC_CP5711_USBStatus)
ITEM_FN(OPC_CP5711_USBType)
ITEM_FN(OPC_EpResetCp)
ITEM_FN(OPC_EpRestartCp)
ITEM_FN(OPC_GetHWResources)
ITEM_FN(OPC_GetProfileBaudrateList)
ITEM_FN(OPC_GetSerial)
ITEM_FN(OPC_LifeList)
ITEM_FN(OPC_PC_ADAPTER_A2_GetBootloaderVersion)
ITEM_FN(OPC_PC_ADAPTER_A2_GetFWVersion)
ITEM_FN(OPC_PC_ADAPTER_A2_GetHWVersion)
ITEM_FN(OPC_PC_ADAPTER_A2_SaveDPR)
ITEM_FN(OPC_PC_ADAPTER_A2_StartNetworkDetection)
ITEM_FN(OPC_PC_ADAPTER_A2_USBStatus)
ITEM_FN(OPC_PC_ADAPTER_A2_USBType)
ITEM_FN(OPC_ReadDpDatabase)
ITEM_FN(OPC_SNTIE_FW_Version)
ITEM_FN(OPC_SNTIE_MACAddr)
ITEM_FN(OPC_SNTIE_Test)
ITEM_FN(OPC_SetLogDeviceActive)
ITEM_FN(OPC_StartBlinkCp)
ITEM_FN(OPC_StopBlinkCp)
ITEM_FN(OPC_TrcWrite2File)
ITEM_FN(SNIETcpCfg)
ITEM_FN(SNIETcpCfgDiag)
ITEM_FN(SR_CfgDiag)
