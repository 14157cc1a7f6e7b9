/* Stand-in for the S7 EPA API (with epa.c): the calls that the library's S7EpaApiWrapper makes
   besides EpaApiManager's. Its data stays in the log devices' values (epa.c's store):
   IePgAddressTable ("ip;ip;..."), ModemLastModem, ModemLastLocation, ModemUseCallback (0/1) and
   ModemLocations ("name=areacode;..."). The modem dialogs belong to the host: reaching one is only
   recorded, under HKLM\SOFTWARE\Siemens\SINEC\ModemDialogs (values EditModemLocations = count,
   EditModem = last modem id). Bus parameters come from the table of standard PROFIBUS values
   below. Errors as epa.c: 0 ok, 1 no bus parameters for profile and baud rate, 2 not found,
   87 bad argument, 234 buffer too small. */
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "epa.h"

#define SINEC "HKEY_LOCAL_MACHINE\\SOFTWARE\\Siemens\\SINEC\\"
#define NETCLASS "system/currentcontrolset/control/class/{4d36e972-e325-11ce-bfc1-08002be10318}"
#define NETCLASSKEY "SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\"

static int out(char *buf, int size, const char *s)
{
    if (!buf || size <= 0) return 87;
    snprintf(buf, size, "%s", s);
    return (int)strlen(s) >= size ? 234 : 0;
}

static int cmpname(const void *a, const void *b) { return strcasecmp(*(char *const *)a, *(char *const *)b); }

/* The instance-th network adapter whose matching hardware id starts the given one (or is started
   by it): its description and PnP instance id. The adapter GUID is not needed here. */
int DeviceGetDetails(const char *hwid, const char *adapter, int instance, char *name, int nsize, char *id, int isize)
{
    char dir[2048], key[512], match[512], *list[256];
    const char *r = getenv("MONO_REGISTRY_PATH");
    int n = 0, found = -1, rc = 2;
    if (!hwid || instance < 0) return 87;
    snprintf(dir, sizeof dir, "%s/LocalMachine/" NETCLASS, r ? r : ".");
    DIR *d = opendir(dir);
    for (struct dirent *e; d && n < 256 && (e = readdir(d));)
        if (e->d_name[0] != '.') list[n++] = strdup(e->d_name);
    if (d) closedir(d);
    qsort(list, n, sizeof *list, cmpname);
    for (int i = 0; i < n; i++) {
        snprintf(key, sizeof key, NETCLASSKEY "%s", list[i]);
        size_t m;
        if (rc == 2 && !PGSP_RegGetValue("HKEY_LOCAL_MACHINE", key, "MatchingDeviceId", match, sizeof match)
            && (m = strlen(match) < strlen(hwid) ? strlen(match) : strlen(hwid)) > 0
            && !strncasecmp(match, hwid, m) && ++found == instance) {
            rc = PGSP_RegGetValue("HKEY_LOCAL_MACHINE", key, "DriverDesc", name, nsize);
            if (!rc) rc = PGSP_RegGetValue("HKEY_LOCAL_MACHINE", key, "DeviceInstanceID", id, isize);
        }
        free(list[i]);
    }
    return rc;
}

/* ---- PG address table ---- */
int IePgAddressTableGet(const char *dev, char *buf, int size)
{
    char tmp[64];
    int rc = LogDeviceGetValue(dev, "IePgAddressTable", buf, size);
    /* A log device without a table has an empty one. */
    if (rc == 2 && LogDeviceGetValue(dev, "DeviceId", tmp, sizeof tmp) != 2)
        return out(buf, size, "");
    return rc;
}

int IePgAddressTableDelete(const char *dev, int row)
{
    char table[4096], rest[4096] = "";
    int rc = LogDeviceGetValue(dev, "IePgAddressTable", table, sizeof table), i = 0, hit = 0;
    if (rc) return rc;
    for (char *save, *ip = strtok_r(table, ";", &save); ip; ip = strtok_r(NULL, ";", &save), i++) {
        if (i == row) { hit = 1; continue; }
        if (*rest) strcat(rest, ";");
        strcat(rest, ip);
    }
    return hit ? LogDeviceSetValue(dev, "IePgAddressTable", rest) : 87;
}

/* ---- modem ---- */
int ModemInfoGet(const char *dev, char *buf, int size)
{
    char modem[256], location[256], callback[16] = "0", locations[2048] = "", text[3000];
    int rc = LogDeviceGetValue(dev, "ModemLastModem", modem, sizeof modem);
    if (rc) return rc;
    LogDeviceGetValue(dev, "ModemLastLocation", location, sizeof location);
    LogDeviceGetValue(dev, "ModemUseCallback", callback, sizeof callback);
    LogDeviceGetValue(dev, "ModemLocations", locations, sizeof locations);
    snprintf(text, sizeof text, "%s\n%s\n%s\n%s", modem, location, callback, locations);
    return out(buf, size, text);
}

int ModemInfoSet(const char *dev, const char *modem, const char *location, const char *locations, int callback)
{
    int rc = LogDeviceSetValue(dev, "ModemLastModem", modem ? modem : "");
    if (!rc) rc = LogDeviceSetValue(dev, "ModemLastLocation", location ? location : "");
    if (!rc) rc = LogDeviceSetValue(dev, "ModemUseCallback", callback ? "1" : "0");
    if (!rc) rc = LogDeviceSetValue(dev, "ModemLocations", locations ? locations : "");
    return rc;
}

int ModemEditLocations(void *hwnd, int unused)
{
    char count[16] = "0";
    PGSP_RegGetValue(SINEC "ModemDialogs", "", "EditModemLocations", count, sizeof count);
    snprintf(count, sizeof count, "%d", atoi(count) + 1);
    return (int)PGSP_RegSetValue(SINEC "ModemDialogs", "EditModemLocations", count);
}

int ModemEdit(void *hwnd, int modem)
{
    char id[16];
    snprintf(id, sizeof id, "%d", modem);
    return (int)PGSP_RegSetValue(SINEC "ModemDialogs", "EditModem", id);
}

/* ---- parameter metadata: type;default;min;max and the list of "text/value" entries ---- */
static const struct { const char *name, *desc, *list; } params[] = {
    { "highest_adr", "list;126;15;126", "15/15;31/31;63/63;126/126" },
    { "TS_ADR", "int;0;0;126", NULL },
    { "BAUDRATE", "list;7;0;12", "9.6 kbit_s/0;19.2 kbit_s/1;45.45 kbit_s/12;93.75 kbit_s/2;187.5 kbit_s/3;"
                                 "500 kbit_s/4;1.5 Mbit_s/7;3 Mbit_s/8;6 Mbit_s/10;12 Mbit_s/11" },
    { "Busparam", "list;0;0;3", "DP/0;Standard/1;Universal/2;User-defined/3" },
    { "L4_TIMEOUT", "int;30;1;100", NULL },
    { "n_master", "int;1;1;32", NULL },
    { "ttr", "int;6095;256;16776960", NULL },
    { "tslot", "int;300;37;16383", NULL },
    { NULL, NULL, NULL }
};

static int param(const char *dev, const char *name)
{
    char tmp[64];
    if (!dev || !name) return -1;
    if (LogDeviceGetValue(dev, "DeviceId", tmp, sizeof tmp) == 2)
        return -1;
    for (int i = 0; params[i].name; i++)
        if (!strcasecmp(params[i].name, name)) return i;
    return -1;
}

int LogDeviceGetParameterDescription(const char *dev, const char *name, char *buf, int size)
{
    int i = param(dev, name);
    return i < 0 ? 2 : out(buf, size, params[i].desc);
}

int LogDeviceGetMostSpecializedList(const char *dev, const char *name, char *buf, int size)
{
    int i = param(dev, name);
    return i < 0 || !params[i].list ? 2 : out(buf, size, params[i].list);
}

/* ---- bus parameters ----
   Per profile and baud rate code: slot time, min/max station delay, setup time, quiet time, gap
   factor and retry limit (bit times). Derived: trdy = min Tsdr, tid1 = 35 + 2 tset + tqui,
   tid2 = max Tsdr, ttr = 20 tslot + 95. Universal stops at 1.5 Mbit/s; user-defined has none. */
static const struct { int profile, baud, tslot, mintsdr, maxtsdr, tset, tqui, gap, retries; } busparams[] = {
    { 0, 0, 100, 11, 60, 1, 0, 10, 1 },   { 0, 1, 100, 11, 60, 1, 0, 10, 1 },
    { 0, 12, 640, 11, 400, 95, 0, 10, 1 }, { 0, 2, 100, 11, 60, 1, 0, 10, 1 },
    { 0, 3, 100, 11, 60, 1, 0, 10, 1 },   { 0, 4, 200, 11, 100, 1, 0, 10, 1 },
    { 0, 7, 300, 11, 150, 1, 0, 10, 1 },  { 0, 8, 400, 11, 250, 4, 3, 10, 2 },
    { 0, 10, 600, 11, 450, 8, 6, 10, 3 }, { 0, 11, 1000, 11, 800, 16, 9, 10, 4 },
    { 1, 0, 100, 11, 60, 1, 0, 10, 1 },   { 1, 1, 100, 11, 60, 1, 0, 10, 1 },
    { 1, 12, 640, 11, 400, 95, 0, 10, 1 }, { 1, 2, 250, 11, 60, 1, 0, 10, 1 },
    { 1, 3, 500, 11, 60, 1, 0, 10, 1 },   { 1, 4, 1000, 11, 100, 1, 0, 10, 1 },
    { 1, 7, 3000, 11, 150, 1, 0, 10, 1 }, { 1, 8, 4000, 11, 250, 4, 3, 10, 2 },
    { 1, 10, 5000, 11, 450, 8, 6, 10, 3 }, { 1, 11, 7500, 11, 800, 16, 9, 10, 4 },
    { 2, 0, 100, 11, 60, 1, 0, 10, 1 },   { 2, 1, 100, 11, 60, 1, 0, 10, 1 },
    { 2, 2, 1100, 11, 60, 1, 0, 10, 1 },  { 2, 3, 1600, 11, 60, 1, 0, 10, 1 },
    { 2, 4, 1600, 11, 100, 1, 0, 10, 1 }, { 2, 7, 3000, 11, 150, 1, 0, 10, 1 },
};

/* Busparam as stored: "0".."3" (64-bit) or the profile's name (32-bit). */
static int profile_of(const char *s)
{
    static const char *names[][3] = { { "0", "DP", "DP" }, { "1", "STD", "STANDARD" },
                                      { "2", "UNI", "UNIVERSAL" }, { "3", "USER", "USERDEFINED" } };
    for (int p = 0; p < 4; p++)
        for (int k = 0; k < 3; k++)
            if (!strcasecmp(s, names[p][k])) return p;
    return -1;
}

int LogDeviceSetBusparams(const char *dev, const char *baudrate)
{
    char profile[64], v[32], *end;
    if (!dev || !baudrate) return 87;
    int rc = LogDeviceGetValue(dev, "Busparam", profile, sizeof profile);
    if (rc) return rc;
    long baud = strtol(baudrate, &end, 10);
    if (!*baudrate || *end) return 87;
    int p = profile_of(profile);
    for (size_t i = 0; i < sizeof busparams / sizeof *busparams; i++) {
        if (busparams[i].profile != p || busparams[i].baud != baud) continue;
        const char *names[] = { "BAUDRATE", "tslot", "MinTsdr", "MaxTsdr", "tset", "tqui", "tgap", "retries",
                                "trdy", "tid1", "tid2", "ttr" };
        int vals[] = { (int)baud, busparams[i].tslot, busparams[i].mintsdr, busparams[i].maxtsdr, busparams[i].tset,
                       busparams[i].tqui, busparams[i].gap, busparams[i].retries, busparams[i].mintsdr,
                       35 + 2 * busparams[i].tset + busparams[i].tqui, busparams[i].maxtsdr, 20 * busparams[i].tslot + 95 };
        for (int k = 0; k < 12 && !rc; k++) {
            snprintf(v, sizeof v, "%d", vals[k]);
            rc = LogDeviceSetValue(dev, names[k], v);
        }
        return rc;
    }
    return 1;
}
