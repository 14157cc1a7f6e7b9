/* Stand-in for the Windows kernel32.dll functions the code imports: loading native libraries
   (LoadLibrary, GetProcAddress, FreeLibrary) with dlopen/dlsym. */
#include <dirent.h>
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Finds file (no folder part) in dir ignoring case, as Windows does; 1 if found. */
static int find_in(const char *dir, const char *file, char *out, size_t n)
{
    DIR *d = opendir(*dir ? dir : ".");
    int found = 0;
    for (struct dirent *e; d && !found && (e = readdir(d));)
        if (!strcasecmp(e->d_name, file)) { snprintf(out, n, "%s/%s", *dir ? dir : ".", e->d_name); found = 1; }
    if (d) closedir(d);
    return found;
}

void *LoadLibraryA(const char *name)
{
    char path[4096], found[4096];
    if (!name || !*name) return NULL;
    snprintf(path, sizeof path, "%s", name);
    for (char *p = path; *p; p++) if (*p == '\\') *p = '/';
    void *h = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (h) return h;
    char *slash = strrchr(path, '/');
    if (slash) {
        *slash = 0;
        return find_in(path, slash + 1, found, sizeof found) ? dlopen(found, RTLD_NOW | RTLD_LOCAL) : NULL;
    }
    /* A bare name: search LD_LIBRARY_PATH (then the current folder) for it in any case. */
    const char *lp = getenv("LD_LIBRARY_PATH");
    char dirs[4096];
    snprintf(dirs, sizeof dirs, "%s:.", lp ? lp : "");
    for (char *save, *dir = strtok_r(dirs, ":", &save); dir; dir = strtok_r(NULL, ":", &save))
        if (find_in(dir, path, found, sizeof found) && (h = dlopen(found, RTLD_NOW | RTLD_LOCAL)))
            return h;
    return NULL;
}

void *LoadLibrary(const char *name) { return LoadLibraryA(name); }

void *LoadLibraryW(const unsigned short *name)
{
    char b[4096];
    size_t k = 0;
    for (; name && *name && k < sizeof b - 4; name++) {
        unsigned c = *name;
        if (c < 0x80) b[k++] = c;
        else if (c < 0x800) { b[k++] = 0xC0 | c >> 6; b[k++] = 0x80 | (c & 63); }
        else { b[k++] = 0xE0 | c >> 12; b[k++] = 0x80 | (c >> 6 & 63); b[k++] = 0x80 | (c & 63); }
    }
    b[k] = 0;
    return name ? LoadLibraryA(b) : NULL;
}

/* Plain names come from the symbol table; decorated names ('@' cannot be in an ELF symbol) from
   the library's table win_exports, if it has one. */
void *GetProcAddress(void *module, const char *name)
{
    if (!module || !name) return NULL;
    void *p = dlsym(module, name);
    const struct { const char *name; void *fn; } *t = p ? NULL : dlsym(module, "win_exports");
    for (; t && t->name; t++)
        if (!strcmp(t->name, name)) return t->fn;
    return p;
}

int FreeLibrary(void *module) { return module && dlclose(module) == 0; }
