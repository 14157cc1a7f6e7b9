/* Stand-in for the S7 EPA configuration API (s7epaapi.dll, <Simatic_Oam>\bin\s7epaapi64x.dll):
   log devices, log names, metadata and registry values, kept where the real API keeps them. */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include "epa.h"

enum { OK = 0, NOTFOUND = 2, BADARG = 87, EXISTS = 183, MOREDATA = 234, NOMORE = 259 };
enum { DEV, NAME, DEF };
#define LD64 "/usr/share/Siemens/Automation/Simatic OAM/data/" /* Mono's CommonApplicationData */
#define SINEC "SOFTWARE\\Siemens\\SINEC\\"

/* One key tree: every value with its key path below the root ("" = root), data XML-escaped. */
typedef struct { char *key, *name, *type, *data; } val;
typedef struct { int n; val v[1024]; } tree;

static int is64(void) { const char *a = getenv("PROCESSOR_ARCHITECTURE"); return a && !strcmp(a, "AMD64"); }
static tree *tnew(void) { return calloc(1, sizeof(tree)); }
static void tfree(tree *t)
{
    for (int i = 0; i < t->n; i++) { free(t->v[i].key); free(t->v[i].name); free(t->v[i].type); free(t->v[i].data); }
    free(t);
}

static val *tfind(tree *t, const char *key, const char *name)
{
    for (int i = 0; i < t->n; i++)
        if (!strcasecmp(t->v[i].key, key) && !strcasecmp(t->v[i].name, name)) return &t->v[i];
    return NULL;
}

static void tadd(tree *t, const char *key, const char *name, const char *type, const char *data)
{
    val *v = tfind(t, key, name);
    if (!v) {
        if (t->n == 1024) return;
        v = &t->v[t->n++];
        v->key = strdup(key); v->name = strdup(name);
    } else { free(v->type); free(v->data); }
    v->type = strdup(type); v->data = strdup(data);
}

static char *esc(const char *s)
{
    char *o = malloc(strlen(s) * 6 + 1), *p = o;
    for (; *s; s++)
        switch (*s) {
        case '&': p += sprintf(p, "&amp;"); break;
        case '<': p += sprintf(p, "&lt;"); break;
        case '>': p += sprintf(p, "&gt;"); break;
        case '"': p += sprintf(p, "&quot;"); break;
        case '\'': p += sprintf(p, "&apos;"); break;
        default: *p++ = *s;
        }
    *p = 0;
    return o;
}

static void unesc(char *s)
{
    static const char *ent[] = { "&amp;", "&", "&lt;", "<", "&gt;", ">", "&quot;", "\"", "&apos;", "'" };
    char *o = s;
    while (*s) {
        int i;
        for (i = 0; i < 10; i += 2)
            if (!strncmp(s, ent[i], strlen(ent[i]))) { *o++ = ent[i + 1][0]; s += strlen(ent[i]); break; }
        if (i == 10) *o++ = *s++;
    }
    *o = 0;
}

static char *slurp(const char *file)
{
    FILE *f = fopen(file, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    rewind(f);
    char *b = malloc(n + 1);
    b[fread(b, 1, n, f)] = 0;
    fclose(f);
    return b;
}

/* Value of attribute a inside the tag [p, end), unescaped, into out. */
static void attr(const char *p, const char *end, const char *a, char *out, size_t n)
{
    char pat[32];
    snprintf(pat, sizeof pat, "%s=\"", a);
    const char *s = strstr(p, pat), *e;
    out[0] = 0;
    if (!s || s > end || !(e = strchr(s + strlen(pat), '"'))) return;
    s += strlen(pat);
    snprintf(out, n, "%.*s", (int)(e - s), s);
    unesc(out);
}

/* Reads Mono's registry values.xml (<values><value name= type=>data</value>) and this stand-in's
   log device files (the same values grouped by <key path="...">). */
static void parse(const char *text, const char *base, tree *t)
{
    char key[512], sub[512], name[256], type[32];
    snprintf(key, sizeof key, "%s", base);
    for (const char *p = text; (p = strchr(p, '<')); p++) {
        const char *end = strchr(p, '>');
        if (!end) break;
        if (!strncmp(p, "<key ", 5)) {
            attr(p, end, "path", sub, sizeof sub);
            snprintf(key, sizeof key, "%s%s%s", base, *base && *sub ? "\\" : "", sub);
        } else if (!strncmp(p, "<value ", 7)) {
            const char *close = strstr(end, "</value>");
            if (!close) break;
            attr(p, end, "name", name, sizeof name);
            attr(p, end, "type", type, sizeof type);
            char *data = strndup(end + 1, close - end - 1);
            tadd(t, key, name, *type ? type : "string", data);
            free(data);
            p = close;
        }
    }
}

static void mkdirs(const char *path)
{
    char b[1024];
    snprintf(b, sizeof b, "%s", path);
    for (char *p = b + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(b, 0755); *p = '/'; }
    mkdir(b, 0755);
}

static void writevals(FILE *f, tree *t, const char *key)
{
    for (int i = 0; i < t->n; i++)
        if (!strcasecmp(t->v[i].key, key)) {
            char *n = esc(t->v[i].name);
            fprintf(f, "<value name=\"%s\"\ntype=\"%s\">%s</value>\n", n, t->v[i].type, t->v[i].data);
            free(n);
        }
}

/* Registry key folder as Mono keeps it: MONO_REGISTRY_PATH/LocalMachine/<path, lower case>. */
static void regdir(char *out, size_t n, const char *path)
{
    const char *r = getenv("MONO_REGISTRY_PATH");
    if (!strncasecmp(path, "HKEY_LOCAL_MACHINE", 18)) path += 18;
    else if (!strncasecmp(path, "HKLM", 4)) path += 4;
    while (*path == '\\') path++;
    int k = snprintf(out, n, "%s/LocalMachine/", r ? r : ".");
    for (; *path && k < (int)n - 1; path++) out[k++] = *path == '\\' ? '/' : tolower((unsigned char)*path);
    out[k] = 0;
}

/* Loads a registry key folder (values.xml) and, if deep, its sub-keys; 0 if the key exists. */
static int loaddir(const char *dir, const char *key, tree *t, int deep)
{
    char f[1024];
    DIR *d = opendir(dir);
    if (!d) return NOTFOUND;
    snprintf(f, sizeof f, "%s/values.xml", dir);
    char *text = slurp(f);
    if (text) { parse(text, key, t); free(text); }
    for (struct dirent *e; deep && (e = readdir(d));) {
        char sub[1024], k[512];
        struct stat st;
        snprintf(sub, sizeof sub, "%s/%s", dir, e->d_name);
        if (e->d_name[0] == '.' || stat(sub, &st) || !S_ISDIR(st.st_mode)) continue;
        snprintf(k, sizeof k, "%s%s%s", key, *key ? "\\" : "", e->d_name);
        loaddir(sub, k, t, 1);
    }
    closedir(d);
    return OK;
}

/* Writes every key of the tree below dir as Mono does: one folder per key, values.xml in it. */
static void savedir(const char *dir, tree *t)
{
    mkdirs(dir);
    for (int i = -1; i < t->n; i++) {
        const char *key = i < 0 ? "" : t->v[i].key;
        int first = 1;
        for (int j = 0; j < i; j++) if (!strcasecmp(t->v[j].key, key)) first = 0;
        if (!first || (i >= 0 && !*key)) continue;
        char d[1024], f[1100];
        int k = snprintf(d, sizeof d, "%s/", dir);
        for (const char *p = key; *p && k < 1023; p++) d[k++] = *p == '\\' ? '/' : tolower((unsigned char)*p);
        d[k] = 0;
        mkdirs(d);
        snprintf(f, sizeof f, "%s/values.xml", d);
        FILE *o = fopen(f, "w");
        if (!o) continue;
        fprintf(o, "<values>\n");
        writevals(o, t, key);
        fprintf(o, "</values>\n");
        fclose(o);
    }
}

static void savefile(const char *file, const char *root, tree *t)
{
    char dir[1024];
    snprintf(dir, sizeof dir, "%s", file);
    *strrchr(dir, '/') = 0;
    mkdirs(dir);
    FILE *o = fopen(file, "w");
    if (!o) return;
    fprintf(o, "<%s>\n", root);
    for (int i = 0; i < t->n; i++) {
        int first = 1;
        for (int j = 0; j < i; j++) if (!strcasecmp(t->v[j].key, t->v[i].key)) first = 0;
        if (!first) continue;
        char *k = esc(t->v[i].key);
        fprintf(o, "<key path=\"%s\">\n", k);
        writevals(o, t, t->v[i].key);
        fprintf(o, "</key>\n");
        free(k);
    }
    fprintf(o, "</%s>\n", root);
    fclose(o);
}

/* Folder of the Simatic OAM installation (bin, meta) or of its data. */
static void oam(char *out, size_t n, int data)
{
    char dir[1024];
    tree *t = tnew();
    regdir(dir, sizeof dir, "SOFTWARE\\Siemens\\Shared Tools\\S7DOS64");
    loaddir(dir, "", t, 0);
    val *v = tfind(t, "", data ? "Simatic_Oam_Data" : "Simatic_Oam");
    const char *e = getenv(data ? "Simatic_OAM_DATA" : "Simatic_OAM");
    snprintf(out, n, "%s", v ? v->data : e ? e : ".");
    if (v) unesc(out);
    for (char *p = out; *p; p++) if (*p == '\\') *p = '/';
    tfree(t);
}

/* The folder (32-bit: registry key) or file (64-bit) that holds an object of a kind. */
static void store(char *out, size_t n, int kind, const char *name)
{
    static const char *reg[] = { SINEC "LogDevices", SINEC "LogNames", SINEC "DefLogDevices" };
    char base[1024];
    if (!is64()) {
        snprintf(base, sizeof base, "%s\\%s", reg[kind], name ? name : "");
        regdir(out, n, base);
        return;
    }
    if (kind == DEF) { oam(base, sizeof base, 0); strcat(base, "/meta/logdevices"); }
    else snprintf(base, sizeof base, LD64 "%s", kind == DEV ? "logdevices" : "lognames");
    if (!name) { snprintf(out, n, "%s", base); return; }
    snprintf(out, n, "%s/%s.xml", base, name);
    struct stat st;
    DIR *d = stat(out, &st) ? opendir(base) : NULL;
    char want[512];
    snprintf(want, sizeof want, "%s.xml", name);
    for (struct dirent *e; d && (e = readdir(d));)
        if (!strcasecmp(e->d_name, want)) { snprintf(out, n, "%s/%s", base, e->d_name); break; }
    if (d) closedir(d);
}

static int load(int kind, const char *name, tree *t)
{
    char p[1024];
    if (!name || !*name) return BADARG;
    store(p, sizeof p, kind, name);
    if (!is64()) return loaddir(p, "", t, 1);
    char *text = slurp(p);
    if (!text) return NOTFOUND;
    parse(text, "", t);
    free(text);
    return OK;
}

static void save(int kind, const char *name, tree *t)
{
    char p[1024];
    store(p, sizeof p, kind, name);
    if (is64()) savefile(p, kind == NAME ? "logname" : "logdevice", t);
    else savedir(p, t);
}

static int exists(int kind, const char *name)
{
    tree *t = tnew();
    int r = load(kind, name, t) == OK;
    tfree(t);
    return r;
}

static int remove_tree(const char *path)
{
    struct stat st;
    if (stat(path, &st)) return NOTFOUND;
    if (S_ISDIR(st.st_mode)) {
        DIR *d = opendir(path);
        for (struct dirent *e; d && (e = readdir(d));) {
            char sub[1024];
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
            snprintf(sub, sizeof sub, "%s/%s", path, e->d_name);
            remove_tree(sub);
        }
        if (d) closedir(d);
    }
    return remove(path) ? NOTFOUND : OK;
}

static int cmp(const void *a, const void *b) { return strcasecmp(*(char *const *)a, *(char *const *)b); }

/* Names of the objects of a kind, sorted; returns their number. */
static int names(int kind, char **out, int max)
{
    char dir[1024];
    int n = 0;
    store(dir, sizeof dir, kind, NULL);
    DIR *d = opendir(dir);
    for (struct dirent *e; d && n < max && (e = readdir(d));) {
        size_t l = strlen(e->d_name);
        if (e->d_name[0] == '.') continue;
        if (is64() && (l < 5 || strcasecmp(e->d_name + l - 4, ".xml"))) continue;
        out[n++] = strndup(e->d_name, is64() ? l - 4 : l);
    }
    if (d) closedir(d);
    qsort(out, n, sizeof *out, cmp);
    return n;
}

static int put(char *buf, unsigned size, const char *s)
{
    if (!buf || !size) return BADARG;
    snprintf(buf, size, "%s", s);
    return strlen(s) >= size ? MOREDATA : OK;
}

/* Looks up one value of an object; "name\sub\key" addresses a sub-key of the object. */
static int getv(int kind, const char *obj, const char *sub, const char *param, char *buf, unsigned size)
{
    char name[512], key[512];
    if (buf && size) buf[0] = 0;
    if (!obj || !param) return BADARG;
    snprintf(name, sizeof name, "%s", obj);
    char *bs = strchr(name, '\\');
    if (bs) *bs++ = 0;
    snprintf(key, sizeof key, "%s%s%s", bs ? bs : "", bs && *sub ? "\\" : "", sub);
    tree *t = tnew();
    int r = load(kind, name, t);
    val *v = r ? NULL : tfind(t, key, param);
    if (!r && !v) r = NOTFOUND;
    if (!r) { unesc(v->data); r = put(buf, size, v->data); }
    tfree(t);
    return r;
}

static int setv(int kind, const char *obj, const char *sub, const char *param, const char *value)
{
    char name[512], key[512];
    if (!obj || !param || !value) return BADARG;
    snprintf(name, sizeof name, "%s", obj);
    char *bs = strchr(name, '\\');
    if (bs) *bs++ = 0;
    snprintf(key, sizeof key, "%s%s%s", bs ? bs : "", bs && *sub ? "\\" : "", sub);
    tree *t = tnew();
    int r = load(kind, name, t);
    if (!r) {
        val *v = tfind(t, key, param);
        int num = *value && strspn(value, "0123456789-") == strlen(value);
        char *e = esc(value);
        tadd(t, key, param, v && num && !strcmp(v->type, "int") ? "int" : "string", e);
        free(e);
        save(kind, name, t);
    }
    tfree(t);
    return r;
}

static int enumerate(int kind, const char *netType, unsigned index, char *buf, unsigned *size)
{
    char *list[512], tmp[64];
    int n = names(kind, list, 512), r = NOMORE;
    unsigned k = 0;
    if (buf && size && *size) buf[0] = 0;
    for (int i = 0; i < n; i++) {
        if (r == NOMORE && (!netType || !*netType || (!getv(DEV, list[i], "", "NetType", tmp, sizeof tmp) && !strcasecmp(tmp, netType)))
            && k++ == index) {
            r = put(buf, size ? *size : 0, list[i]);
            if (size) *size = strlen(list[i]);
        }
        free(list[i]);
    }
    return r;
}

/* ---- log devices ---- */
int LogDeviceGetValue(const char *dev, const char *param, char *buf, unsigned size) { return getv(DEV, dev, "", param, buf, size); }
int LogDeviceSetValue(const char *dev, const char *param, const char *value) { return setv(DEV, dev, "", param, value); }
int LogDeviceGetNdiValue(const char *dev, const char *param, char *buf, unsigned size) { return getv(DEV, dev, "NDI", param, buf, size); }
int LogDeviceSetNdiValue(const char *dev, const char *param, const char *value) { return setv(DEV, dev, "NDI", param, value); }
int LogDeviceGetEnum(const char *netType, int index, char *buf, unsigned *size) { return enumerate(DEV, netType, index, buf, size); }

static int copy(int from_kind, const char *from, const char *to)
{
    if (!to || !*to || strchr(to, '\\') || strchr(to, '/')) return BADARG;
    if (exists(DEV, to)) return EXISTS;
    tree *t = tnew();
    int r = load(from_kind, from, t);
    if (!r) save(DEV, to, t);
    tfree(t);
    return r;
}

int LogDeviceCopy(const char *from, const char *to) { return copy(DEV, from, to); }
int LogDeviceCreateFromDef(const char *def, const char *name) { return copy(DEF, def, name); }

int LogDeviceCreate(const char *name, const char *deviceId, const char *netType)
{
    if (!name || !*name || !deviceId) return BADARG;
    if (exists(DEV, name)) return EXISTS;
    tree *t = tnew();
    char *d = esc(deviceId), *n = esc(netType ? netType : "");
    tadd(t, "", "DeviceID", "string", d);
    tadd(t, "", "NetType", "string", n);
    save(DEV, name, t);
    free(d); free(n); tfree(t);
    return OK;
}

int LogDeviceDel(const char *dev)
{
    char p[1024];
    if (!exists(DEV, dev)) return NOTFOUND;
    store(p, sizeof p, DEV, dev);
    return remove_tree(p);
}

/* ---- log names ---- */
int LogNameGetEnum(unsigned index, char *buf, unsigned *size) { return enumerate(NAME, NULL, index, buf, size); }
int LogNameGetValue(const char *name, const char *param, char *buf, unsigned size) { return getv(NAME, name, "", param, buf, size); }
int LogNameSetValue(const char *name, const char *param, const char *value) { return setv(NAME, name, "", param, value); }
int LogNameGetLogDevice(const char *name, char *buf, unsigned size) { return getv(NAME, name, "", "LogDevice", buf, size); }

int LogNameSetLogDevice(const char *name, const char *dev)
{
    return exists(DEV, dev) ? setv(NAME, name, "", "LogDevice", dev) : NOTFOUND;
}

int LogNameCreate(const char *name)
{
    if (!name || !*name || strchr(name, '\\') || strchr(name, '/')) return BADARG;
    if (exists(NAME, name)) return EXISTS;
    tree *t = tnew();
    tadd(t, "", "LogDevice", "string", "");
    save(NAME, name, t);
    tfree(t);
    return OK;
}

int LogNameDelete(const char *name)
{
    char p[1024];
    if (!exists(NAME, name)) return NOTFOUND;
    store(p, sizeof p, NAME, name);
    return remove_tree(p);
}

int LogNameDel(const char *name) { return LogNameDelete(name); }

/* ---- metadata: <data>\<folder>[\<subfolder>]\<file>.xml, else <Simatic_Oam>\meta ---- */
static void metafile(char *out, size_t n, int data, const char *folder, const char *sub, const char *file)
{
    char base[1024];
    oam(base, sizeof base, data);
    snprintf(out, n, "%s/%s%s%s/%s.xml", base, data ? folder : "meta", sub && *sub ? "/" : "", sub && *sub ? sub : "", file);
    for (char *p = out; *p; p++) if (*p == '\\') *p = '/';
}

static char *metaload(const char *folder, const char *sub, const char *file)
{
    char p[1024];
    metafile(p, sizeof p, 1, folder, sub, file);
    char *text = slurp(p);
    if (!text) { metafile(p, sizeof p, 0, folder, sub, file); text = slurp(p); }
    return text;
}

int PGSP_GetParameterMetaData(const char *folder, const char *sub, const char *file, const char *param, char *buf, unsigned size)
{
    if (buf && size) buf[0] = 0;
    if (!folder || !file || !param) return BADARG;
    char *text = metaload(folder, sub, file);
    if (!text) return NOTFOUND;
    tree *t = tnew();
    parse(text, "", t);
    val *v = tfind(t, "", param);
    int r = v ? (unesc(v->data), put(buf, size, v->data)) : NOTFOUND;
    free(text); tfree(t);
    return r;
}

int PGSP_SetParameterMetaData(const char *sub, const char *file, const char *param, const char *value, const char *type)
{
    char p[1024];
    if (!file || !param || !value) return BADARG;
    char *text = metaload("data", sub, file);
    tree *t = tnew();
    if (text) parse(text, "", t);
    char *e = esc(value);
    tadd(t, "", param, type && *type ? type : "string", e);
    metafile(p, sizeof p, 1, "data", sub, file);
    char d[1024];
    snprintf(d, sizeof d, "%s", p);
    *strrchr(d, '/') = 0;
    mkdirs(d);
    FILE *o = fopen(p, "w");
    int r = o ? OK : NOTFOUND;
    if (o) { fprintf(o, "<values>\n"); writevals(o, t, ""); fprintf(o, "</values>\n"); fclose(o); }
    free(e); free(text); tfree(t);
    return r;
}

/* ---- registry (Mono's registry files) ---- */
int PGSP_RegGetValue(const char *key, const char *subkey, const char *param, char *buf, unsigned size)
{
    char path[1024], dir[1024];
    if (buf && size) buf[0] = 0;
    if (!key || !param) return BADARG;
    snprintf(path, sizeof path, "%s%s%s", key, subkey && *subkey ? "\\" : "", subkey && *subkey ? subkey : "");
    regdir(dir, sizeof dir, path);
    tree *t = tnew();
    int r = loaddir(dir, "", t, 0);
    val *v = r ? NULL : tfind(t, "", param);
    r = v ? (unesc(v->data), put(buf, size, v->data)) : NOTFOUND;
    tfree(t);
    return r;
}

long PGSP_RegSetValue(const char *path, const char *param, const char *value)
{
    char dir[1024];
    if (!path || !param || !value) return BADARG;
    regdir(dir, sizeof dir, path);
    tree *t = tnew();
    loaddir(dir, "", t, 0);
    char *e = esc(value);
    tadd(t, "", param, "string", e);
    savedir(dir, t);
    free(e); tfree(t);
    return OK;
}

/* Copies a key with its sub-keys; value kinds are kept. */
long PGSP_RegCopyKeyTyped(const char *from, const char *to, int typed)
{
    char src[1024], dst[1024];
    if (!from || !to) return BADARG;
    regdir(src, sizeof src, from);
    regdir(dst, sizeof dst, to);
    tree *t = tnew();
    int r = loaddir(src, "", t, 1);
    if (!r) savedir(dst, t);
    tfree(t);
    return r;
}

/* ---- boards and adapters ---- */
unsigned PGSP_BoardGetValueCollection(const char *coll, const char *board, uint16_t *buf, unsigned bytes)
{
    char path[1024], dir[1024];
    unsigned k = 0, max = bytes / 2;
    if (!coll || !board || !buf || max < 2) return BADARG;
    snprintf(path, sizeof path, SINEC "DefDevices\\DeviceID\\%s\\%s", board, coll);
    regdir(dir, sizeof dir, path);
    tree *t = tnew();
    int r = loaddir(dir, "", t, 0);
    for (int i = 0; !r && i < t->n; i++) {
        for (const unsigned char *s = (const unsigned char *)t->v[i].name; *s && k < max - 2; s++) {
            unsigned c = *s;
            if (c >= 0xE0 && s[1] && s[2]) { c = (c & 15) << 12 | (s[1] & 63) << 6 | (s[2] & 63); s += 2; }
            else if (c >= 0xC0 && s[1]) { c = (c & 31) << 6 | (s[1] & 63); s++; }
            buf[k++] = c;
        }
        if (k >= max - 2) r = MOREDATA;
        buf[k++] = 0;
    }
    buf[k] = 0;
    if (k < max - 1) buf[k + 1] = 0;
    tfree(t);
    return r;
}

int PGSP_EnumAdapters(unsigned index, char *name, unsigned nsize, char *id, unsigned isize, int *supported)
{
    char cls[1024], *list[256];
    if (name && nsize) name[0] = 0;
    if (id && isize) id[0] = 0;
    regdir(cls, sizeof cls, "SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}");
    DIR *d = opendir(cls);
    int n = 0, r = NOMORE;
    for (struct dirent *e; d && n < 256 && (e = readdir(d));)
        if (e->d_name[0] != '.') list[n++] = strdup(e->d_name);
    if (d) closedir(d);
    qsort(list, n, sizeof *list, cmp);
    if (index < (unsigned)n) {
        char dir[1100], bl[1024];
        tree *t = tnew(), *ns = tnew();
        snprintf(dir, sizeof dir, "%s/%s", cls, list[index]);
        loaddir(dir, "", t, 0);
        regdir(bl, sizeof bl, SINEC "DefDevices\\DeviceID\\MSTCP\\NotSupported");
        loaddir(bl, "", ns, 0);
        val *desc = tfind(t, "", "DriverDesc"), *cfg = tfind(t, "", "NetCfgInstanceId");
        if (desc) unesc(desc->data);
        if (cfg) unesc(cfg->data);
        val *black = desc ? tfind(ns, "", desc->data) : NULL;
        if (supported) *supported = !black || !strcmp(black->data, "BaseServices");
        r = put(name, nsize, desc ? desc->data : "");
        if (!r) r = put(id, isize, cfg ? cfg->data : "");
        tfree(t); tfree(ns);
    }
    for (int i = 0; i < n; i++) free(list[i]);
    return r;
}

/* ELF symbol names cannot hold '@' (it marks a symbol version), so the decorated Windows export
   names are listed here; the kernel32 stand-in's GetProcAddress looks names up in this table. */
const struct { const char *name; void *fn; } win_exports[] = {
    { "?PGSP_RegSetValue@@YAJPBD00@Z", (void *)PGSP_RegSetValue },
    { "?PGSP_RegCopyKeyTyped@@YAJPBD0H@Z", (void *)PGSP_RegCopyKeyTyped },
    { NULL, NULL }
};
