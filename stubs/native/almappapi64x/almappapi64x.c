/* Stand-in for the Automation License Manager's almappapi64x.dll (a licence server), which
 * AlmClient (part 004) loads from <Sharedpath>\SWS (see seed.sh). A licence server that never
 * grants: GrantLicenseXML answers every request with "not granted". AddToHistoryList keeps
 * the hosts it is given, one a line, in historylist.txt beside this library.
 * Strings are BSTRs as Mono marshals them off Windows: UTF-16 after a 4-byte byte count,
 * allocated with malloc (Mono frees an out BSTR with free(p - 4)). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t *BSTR;

#define ALM_NOT_GRANTED 1

static int initialized;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static BSTR make_bstr(const char *ascii)
{
    size_t n = strlen(ascii);
    unsigned char *raw = malloc(4 + 2 * n + 2);
    uint32_t bytes = (uint32_t)(2 * n);
    memcpy(raw, &bytes, 4);
    BSTR s = (BSTR)(raw + 4);
    for (size_t i = 0; i <= n; i++) s[i] = (unsigned char)ascii[i];
    return s;
}

int64_t InitDll(void)
{
    initialized = 1;
    return 0;
}

int64_t GrantLicenseXML(BSTR query, unsigned char **key, int *keySize, BSTR *results, int *result)
{
    if (results) *results = make_bstr("<?xml version=\"1.0\" encoding=\"UTF-16LE\" ?><grant GRANTED=\"0\"/>");
    if (result) *result = ALM_NOT_GRANTED;
    return initialized ? 0 : 1;
}

int64_t FreeLicenseXML(BSTR query, BSTR *results, int *result)
{
    /* Nothing was granted, so there is nothing to free. */
    if (results) *results = make_bstr("<?xml version=\"1.0\" encoding=\"UTF-16LE\" ?><free FREED=\"0\"/>");
    if (result) *result = 0;
    return 0;
}

int64_t AddToHistoryList(BSTR host)
{
    if (!initialized || !host) return 1;
    char line[512], path[4096];
    size_t n = 0;
    for (; host[n] && n < sizeof(line) - 2; n++) line[n] = host[n] < 0x80 ? (char)host[n] : '?';
    line[n++] = '\n';
    line[n] = 0;

    Dl_info info;
    if (!dladdr((void *)AddToHistoryList, &info) || !info.dli_fname) return 1;
    snprintf(path, sizeof(path), "%s", info.dli_fname);
    char *slash = strrchr(path, '/');
    snprintf(slash ? slash + 1 : path, sizeof(path) - (size_t)(slash ? slash + 1 - path : 0), "historylist.txt");

    pthread_mutex_lock(&lock);
    int known = 0;
    char have[512];
    FILE *f = fopen(path, "r");
    if (f) {
        while (!known && fgets(have, sizeof(have), f)) known = strcmp(have, line) == 0;
        fclose(f);
    }
    int64_t rc = 0;
    if (!known) {
        f = fopen(path, "a");
        if (f) { fputs(line, f); fclose(f); } else rc = 1;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}
