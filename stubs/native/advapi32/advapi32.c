/* Stand-in for advapi32.dll's CryptoAPI as far as CALMCrypto (part 004) imports it: the
 * "Microsoft Enhanced DSS and Diffie-Hellman" provider (type 13) with machine key containers
 * (kept in this process), Diffie-Hellman keys whose P and G the caller sets (CRYPT_PREGEN,
 * then KP_P, KP_G, KP_X), public key export/import as PUBLICKEYBLOBs, and the agreed key
 * encrypting and decrypting in place. The maths is real (libcrypto big numbers); parameters
 * that are no usable group (P not an odd prime of the key's length, G not in 2..P-2) are
 * refused with NTE_BAD_DATA. The agreed key's cipher is the stand-in's own: 3DES-CBC keyed
 * from SHA-256 of the shared secret, zero IV, PKCS#5 padding (8-byte blocks, as the
 * requested CALG_CYLINK_MEK). Errors go to errno, which Mono reads as the Win32 last error. */
#include <errno.h>
#include <openssl/bn.h>
#include <openssl/evp.h>
#include <openssl/sha.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;
typedef int BOOL;

#define PROV_DSS_DH 13
#define PROV_NAME "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider"
#define CRYPT_NEWKEYSET 0x8
#define CRYPT_DELETEKEYSET 0x10
#define CRYPT_PREGEN 0x40
#define CALG_DH_SF 0xAA01
#define CALG_DH_EPHEM 0xAA02
#define CALG_AGREEDKEY_ANY 0xAA03
#define CALG_CYLINK_MEK 0x660C
#define KP_ALGID 7
#define KP_P 11
#define KP_G 12
#define KP_X 14
#define PUBLICKEYBLOB 6
#define DH1_MAGIC 0x31484400
#define BLOCK 8

#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define NTE_BAD_KEY 0x80090003u
#define NTE_BAD_LEN 0x80090004u
#define NTE_BAD_DATA 0x80090005u
#define NTE_BAD_ALGID 0x80090008u
#define NTE_BAD_FLAGS 0x80090009u
#define NTE_BAD_TYPE 0x8009000Au
#define NTE_BAD_KEY_STATE 0x8009000Bu
#define NTE_EXISTS 0x8009000Fu
#define NTE_BAD_PROV_TYPE 0x80090014u
#define NTE_BAD_KEYSET 0x80090016u
#define NTE_KEYSET_NOT_DEF 0x80090019u

#define PROV_MAGIC 0x50524f56u
#define KEY_MAGIC 0x4b455921u

typedef struct container { struct container *next; char name[]; } container_t;
typedef struct { DWORD magic; } prov_t;
typedef struct {
    DWORD magic, alg, bits;
    int complete;              /* DH key: P, G and X set */
    BIGNUM *p, *g, *x, *y;
    unsigned char cipher_key[24], iv[BLOCK];  /* agreed key */
} key_t_;
#pragma pack(push, 1)
typedef struct { unsigned char bType, bVersion; uint16_t reserved; DWORD aiKeyAlg; DWORD magic, bitlen; } pubblob_t;
#pragma pack(pop)
typedef struct { DWORD cbData; unsigned char *pbData; } blob_t;

static container_t *containers;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static BOOL fail(DWORD code) { errno = (int)code; return 0; }

static container_t **find_container(const char *name)
{
    container_t **c = &containers;
    while (*c && strcmp((*c)->name, name) != 0) c = &(*c)->next;
    return c;
}

BOOL CryptAcquireContext(uintptr_t *phProv, const char *container, const char *provider, DWORD type, DWORD flags)
{
    if (!phProv) return fail(ERROR_INVALID_PARAMETER);
    if (type != PROV_DSS_DH) return fail(NTE_BAD_PROV_TYPE);
    if (provider && strcmp(provider, PROV_NAME) != 0) return fail(NTE_KEYSET_NOT_DEF);
    const char *name = container ? container : "";
    pthread_mutex_lock(&lock);
    container_t **c = find_container(name);
    DWORD err = 0;
    if (flags & CRYPT_DELETEKEYSET) {
        if (*c) { container_t *gone = *c; *c = gone->next; free(gone); *phProv = 0; }
        else err = NTE_BAD_KEYSET;
    } else if (flags & CRYPT_NEWKEYSET) {
        if (*c) err = NTE_EXISTS;
        else {
            container_t *n = malloc(sizeof(container_t) + strlen(name) + 1);
            strcpy(n->name, name);
            n->next = containers;
            containers = n;
        }
    } else if (!*c) err = NTE_BAD_KEYSET;
    pthread_mutex_unlock(&lock);
    if (err) return fail(err);
    if (!(flags & CRYPT_DELETEKEYSET)) {
        prov_t *p = malloc(sizeof(prov_t));
        p->magic = PROV_MAGIC;
        *phProv = (uintptr_t)p;
    }
    return 1;
}

static key_t_ *as_key(uintptr_t h)
{
    key_t_ *k = (key_t_ *)h;
    return (k && k->magic == KEY_MAGIC) ? k : NULL;
}

static key_t_ *new_key(DWORD alg, DWORD bits)
{
    key_t_ *k = calloc(1, sizeof(key_t_));
    k->magic = KEY_MAGIC;
    k->alg = alg;
    k->bits = bits;
    return k;
}

BOOL CryptGenKey(uintptr_t hProv, DWORD algid, DWORD flags, uintptr_t *phKey)
{
    prov_t *p = (prov_t *)hProv;
    if (!p || p->magic != PROV_MAGIC || !phKey) return fail(ERROR_INVALID_PARAMETER);
    if (algid != CALG_DH_EPHEM && algid != CALG_DH_SF) return fail(NTE_BAD_ALGID);
    /* Only keys whose group the caller sets afterwards. */
    if (!(flags & CRYPT_PREGEN)) return fail(NTE_BAD_FLAGS);
    DWORD bits = flags >> 16;
    if (bits == 0 || bits % 64 != 0) return fail(NTE_BAD_FLAGS);
    *phKey = (uintptr_t)new_key(algid, bits);
    return 1;
}

BOOL CryptDestroyKey(uintptr_t hKey)
{
    key_t_ *k = as_key(hKey);
    if (!k) return fail(NTE_BAD_KEY);
    k->magic = 0;
    BN_free(k->p); BN_free(k->g); BN_clear_free(k->x); BN_free(k->y);
    OPENSSL_cleanse(k->cipher_key, sizeof(k->cipher_key));
    free(k);
    return 1;
}

/* The group is usable when P is an odd prime of the key's bit length and 1 < G < P-1. */
static int usable_group(key_t_ *k, BN_CTX *ctx)
{
    if (!k->p || !k->g || (DWORD)BN_num_bits(k->p) != k->bits || !BN_is_odd(k->p)) return 0;
    if (BN_check_prime(k->p, ctx, NULL) != 1) return 0;
    BIGNUM *pm1 = BN_dup(k->p);
    BN_sub_word(pm1, 1);
    int ok = BN_cmp(k->g, BN_value_one()) > 0 && BN_cmp(k->g, pm1) < 0;
    BN_free(pm1);
    return ok;
}

BOOL CryptSetKeyParam(uintptr_t hKey, DWORD param, const unsigned char *data, DWORD flags)
{
    key_t_ *k = as_key(hKey);
    if (!k) return fail(NTE_BAD_KEY);
    if (param == KP_ALGID) {
        if (k->alg != CALG_AGREEDKEY_ANY || !data) return fail(NTE_BAD_KEY_STATE);
        DWORD alg;
        memcpy(&alg, data, sizeof(alg));
        if (alg != CALG_CYLINK_MEK) return fail(NTE_BAD_ALGID);
        k->alg = alg;
        return 1;
    }
    if (k->alg != CALG_DH_EPHEM && k->alg != CALG_DH_SF) return fail(NTE_BAD_TYPE);
    if (k->complete) return fail(NTE_BAD_KEY_STATE);
    if (param == KP_P || param == KP_G) {
        const blob_t *b = (const blob_t *)data;
        if (!b || !b->pbData || b->cbData == 0) return fail(ERROR_INVALID_PARAMETER);
        BIGNUM *v = BN_lebin2bn(b->pbData, (int)b->cbData, NULL);  /* CryptoAPI numbers are little-endian */
        BIGNUM **slot = param == KP_P ? &k->p : &k->g;
        BN_free(*slot);
        *slot = v;
        return 1;
    }
    if (param != KP_X) return fail(NTE_BAD_TYPE);
    BN_CTX *ctx = BN_CTX_new();
    int ok = usable_group(k, ctx);
    if (ok) {
        BIGNUM *range = BN_dup(k->p);
        BN_sub_word(range, 3);
        k->x = BN_new();
        k->y = BN_new();
        /* x in 2..P-2, y = G^x mod P */
        ok = BN_priv_rand_range(k->x, range) && BN_add_word(k->x, 2) && BN_mod_exp(k->y, k->g, k->x, k->p, ctx);
        BN_free(range);
    }
    BN_CTX_free(ctx);
    if (!ok) return fail(NTE_BAD_DATA);
    k->complete = 1;
    return 1;
}

BOOL CryptExportKey(uintptr_t hKey, uintptr_t hExpKey, DWORD type, DWORD flags, unsigned char *data, DWORD *len)
{
    key_t_ *k = as_key(hKey);
    if (!k || !len) return fail(NTE_BAD_KEY);
    if (type != PUBLICKEYBLOB) return fail(NTE_BAD_TYPE);
    if (!k->complete) return fail(NTE_BAD_KEY_STATE);
    DWORD size = sizeof(pubblob_t) + k->bits / 8;
    if (!data) { *len = size; return 1; }
    if (*len < size) { *len = size; return fail(ERROR_MORE_DATA); }
    pubblob_t h = { PUBLICKEYBLOB, 2, 0, k->alg, DH1_MAGIC, k->bits };
    memcpy(data, &h, sizeof(h));
    BN_bn2lebinpad(k->y, data + sizeof(h), (int)(k->bits / 8));
    *len = size;
    return 1;
}

/* Imports the peer's public key against our DH key: the result is the agreed key. */
BOOL CryptImportKey(uintptr_t hProv, const unsigned char *data, DWORD len, uintptr_t hPubKey, DWORD flags, uintptr_t *phKey)
{
    key_t_ *own = as_key(hPubKey);
    pubblob_t h;
    if (!data || !phKey || len < sizeof(h)) return fail(NTE_BAD_LEN);
    if (!own || !own->complete) return fail(NTE_BAD_KEY);
    memcpy(&h, data, sizeof(h));
    if (h.bType != PUBLICKEYBLOB || h.magic != DH1_MAGIC || h.bitlen != own->bits || len < sizeof(h) + h.bitlen / 8)
        return fail(NTE_BAD_DATA);
    BIGNUM *peer = BN_lebin2bn(data + sizeof(h), (int)(h.bitlen / 8), NULL);
    BIGNUM *pm1 = BN_dup(own->p), *z = BN_new();
    BN_sub_word(pm1, 1);
    BN_CTX *ctx = BN_CTX_new();
    int ok = BN_cmp(peer, BN_value_one()) > 0 && BN_cmp(peer, pm1) < 0 && BN_mod_exp(z, peer, own->x, own->p, ctx);
    key_t_ *k = NULL;
    if (ok) {
        unsigned char secret[1024], digest[SHA256_DIGEST_LENGTH];
        int n = (int)(own->bits / 8);
        ok = n <= (int)sizeof(secret) && BN_bn2binpad(z, secret, n) == n;
        if (ok) {
            SHA256(secret, (size_t)n, digest);
            k = new_key(CALG_AGREEDKEY_ANY, 0);
            memcpy(k->cipher_key, digest, sizeof(k->cipher_key));
        }
        OPENSSL_cleanse(secret, sizeof(secret));
    }
    BN_CTX_free(ctx);
    BN_free(peer); BN_free(pm1); BN_clear_free(z);
    if (!ok) return fail(NTE_BAD_DATA);
    *phKey = (uintptr_t)k;
    return 1;
}

/* CBC in place; the chain goes on across calls until a final one, which pads (or unpads). */
static BOOL cbc(key_t_ *k, int enc, int final, unsigned char *data, DWORD *len)
{
    unsigned char last[BLOCK] = {0}, *out = malloc(*len + BLOCK);
    int n1 = 0, n2 = 0;
    if (!enc && *len >= BLOCK) memcpy(last, data + *len - BLOCK, BLOCK);
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int ok = EVP_CipherInit_ex(ctx, EVP_des_ede3_cbc(), NULL, k->cipher_key, k->iv, enc)
             && EVP_CIPHER_CTX_set_padding(ctx, final)
             && EVP_CipherUpdate(ctx, out, &n1, data, (int)*len)
             && EVP_CipherFinal_ex(ctx, out + n1, &n2);
    EVP_CIPHER_CTX_free(ctx);
    if (ok) {
        memcpy(data, out, (size_t)(n1 + n2));
        if (enc && n1 + n2 >= BLOCK) memcpy(last, data + n1 + n2 - BLOCK, BLOCK);
        if (final) memset(k->iv, 0, BLOCK);
        else memcpy(k->iv, last, BLOCK);
        *len = (DWORD)(n1 + n2);
    }
    free(out);
    return ok ? 1 : fail(NTE_BAD_DATA);
}

static key_t_ *cipher_key(uintptr_t hKey)
{
    key_t_ *k = as_key(hKey);
    return (k && k->alg == CALG_CYLINK_MEK) ? k : NULL;
}

BOOL CryptEncrypt(uintptr_t hKey, uintptr_t hHash, BOOL final, DWORD flags, unsigned char *data, DWORD *len, DWORD buflen)
{
    key_t_ *k = cipher_key(hKey);
    if (!k || !len) return fail(NTE_BAD_KEY);
    if (!final && *len % BLOCK) return fail(NTE_BAD_DATA);
    DWORD needed = final ? (*len / BLOCK + 1) * BLOCK : *len;
    if (!data) { *len = needed; return 1; }
    if (buflen < needed) { *len = needed; return fail(ERROR_MORE_DATA); }
    return cbc(k, 1, final, data, len);
}

BOOL CryptDecrypt(uintptr_t hKey, uintptr_t hHash, BOOL final, DWORD flags, unsigned char *data, DWORD *len)
{
    key_t_ *k = cipher_key(hKey);
    if (!k || !len || !data) return fail(NTE_BAD_KEY);
    if (*len % BLOCK) return fail(NTE_BAD_DATA);
    return cbc(k, 0, final, data, len);
}
