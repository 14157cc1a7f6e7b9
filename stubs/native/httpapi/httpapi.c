/* Stand-in for httpapi.dll (the HTTP server API's configuration store) as CertificatePortBinder
 * (part 004) uses it: HttpInitialize/HttpTerminate, and HttpSetServiceConfiguration /
 * HttpDeleteServiceConfiguration for SSL certificate bindings (HttpServiceConfigSSLCertInfo),
 * which it keeps in this process: one binding per IP address and port (Windows sockaddr
 * layout), with the certificate hash, store name and application id. Errors are returned. */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define HTTP_INITIALIZE_CONFIG 2
#define HttpServiceConfigSSLCertInfo 1
#define MAX_BINDINGS 32

typedef struct { uint16_t major, minor; } HTTPAPI_VERSION;
typedef struct {
    unsigned char *pIpPort;
    uint32_t SslHashLength;
    unsigned char *pSslHash;
    unsigned char AppId[16];
    uint16_t *pSslCertStoreName;
    uint32_t DefaultCertCheckMode, DefaultRevocationFreshnessTime, DefaultRevocationUrlRetrievalTimeout;
    uint16_t *pDefaultSslCtlIdentifier, *pDefaultSslCtlStoreName;
    uint32_t DefaultFlags;
} HTTP_SERVICE_CONFIG_SSL_SET;

typedef struct {
    int used;
    unsigned char address[28];
    unsigned char hash[64];
    uint32_t hashLength;
    unsigned char appId[16];
    uint16_t store[64];
} binding_t;

static binding_t bindings[MAX_BINDINGS];
static int configUsers;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Family, port and address of a Windows sockaddr (AF_INET 2 or AF_INET6 23); 0 if neither. */
static size_t address_key(const unsigned char *sa, unsigned char *key)
{
    uint16_t family;
    if (!sa) return 0;
    memcpy(&family, sa, 2);
    memset(key, 0, 28);
    if (family == 2) { memcpy(key, sa, 8); return 8; }
    if (family == 23) { memcpy(key, sa, 4); memcpy(key + 8, sa + 8, 16); return 28; }
    return 0;
}

static binding_t *find(const unsigned char *key)
{
    for (int i = 0; i < MAX_BINDINGS; i++)
        if (bindings[i].used && memcmp(bindings[i].address, key, 28) == 0) return &bindings[i];
    return NULL;
}

uint32_t HttpInitialize(HTTPAPI_VERSION version, uint32_t flags, void *reserved)
{
    if ((version.major != 1 && version.major != 2) || reserved || !flags) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    if (flags & HTTP_INITIALIZE_CONFIG) configUsers++;
    pthread_mutex_unlock(&lock);
    return NO_ERROR;
}

uint32_t HttpTerminate(uint32_t flags, void *reserved)
{
    pthread_mutex_lock(&lock);
    if ((flags & HTTP_INITIALIZE_CONFIG) && configUsers > 0) configUsers--;
    pthread_mutex_unlock(&lock);
    return NO_ERROR;
}

static uint32_t check(int configId, const void *info, uint32_t length, unsigned char *key)
{
    if (configId != HttpServiceConfigSSLCertInfo || !info || length < sizeof(HTTP_SERVICE_CONFIG_SSL_SET))
        return ERROR_INVALID_PARAMETER;
    if (!address_key(((const HTTP_SERVICE_CONFIG_SSL_SET *)info)->pIpPort, key)) return ERROR_INVALID_PARAMETER;
    return configUsers > 0 ? NO_ERROR : ERROR_INVALID_HANDLE;
}

uint32_t HttpSetServiceConfiguration(void *handle, int configId, const void *info, uint32_t length, void *overlapped)
{
    unsigned char key[28];
    const HTTP_SERVICE_CONFIG_SSL_SET *set = info;
    pthread_mutex_lock(&lock);
    uint32_t rc = check(configId, info, length, key);
    if (rc == NO_ERROR && (!set->pSslHash || set->SslHashLength == 0 || set->SslHashLength > 64)) rc = ERROR_INVALID_PARAMETER;
    if (rc == NO_ERROR && find(key)) rc = ERROR_ALREADY_EXISTS;
    binding_t *b = NULL;
    for (int i = 0; rc == NO_ERROR && !b && i < MAX_BINDINGS; i++)
        if (!bindings[i].used) b = &bindings[i];
    if (rc == NO_ERROR && !b) rc = ERROR_INVALID_PARAMETER;
    if (rc == NO_ERROR) {
        memset(b, 0, sizeof(*b));
        b->used = 1;
        memcpy(b->address, key, 28);
        memcpy(b->hash, set->pSslHash, set->SslHashLength);
        b->hashLength = set->SslHashLength;
        memcpy(b->appId, set->AppId, 16);
        for (int i = 0; set->pSslCertStoreName && set->pSslCertStoreName[i] && i < 63; i++) b->store[i] = set->pSslCertStoreName[i];
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

uint32_t HttpDeleteServiceConfiguration(void *handle, int configId, const void *info, uint32_t length, void *overlapped)
{
    unsigned char key[28];
    pthread_mutex_lock(&lock);
    uint32_t rc = check(configId, info, length, key);
    binding_t *b = rc == NO_ERROR ? find(key) : NULL;
    if (b) b->used = 0;
    else if (rc == NO_ERROR) rc = ERROR_FILE_NOT_FOUND;
    pthread_mutex_unlock(&lock);
    return rc;
}
