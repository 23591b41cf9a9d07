/* Stand-in for ole32.dll's CoCreateInstance and the Windows Shell's link object (ShellLink,
 * CLSID 00021401-0000-0000-C000-000000000046), which FileShifterSetup's Installer.CreateShortcut
 * asks for. Built into libole32.so, where Mono finds it through LD_LIBRARY_PATH. The object has
 * IShellLinkW and IPersistFile; Save writes the shortcut as a plain text file of Name=value lines,
 * not as the Shell's binary .lnk format. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define STG_E_CANTSAVE ((HRESULT)0x80030103)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

#define OLE_GUID(d1) {d1, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}}
static const GUID CLSID_ShellLink = OLE_GUID(0x00021401);
static const GUID IID_IUnknown = OLE_GUID(0x00000000);
static const GUID IID_IShellLinkW = OLE_GUID(0x000214F9);
static const GUID IID_IPersistFile = OLE_GUID(0x0000010B);

enum { TARGET, ARGUMENTS, DESCRIPTION, WORKDIR, ICON, NVALUES };
static const char *names[NVALUES] = {
    "Target", "Arguments", "Description", "WorkingDirectory", "IconLocation"
};

typedef struct {
    void **link_vtbl;   /* IShellLinkW: the object's own address */
    void **file_vtbl;   /* IPersistFile: one pointer further */
    long refs;
    char *values[NVALUES];
    int icon_index;
} Link;

#define FROM_FILE(p) ((Link *)((void ***)(p) - 1))

/* UTF-16 (as COM passes strings) to a new UTF-8 string. */
static char *utf8(const WCHAR *s) {
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *o++ = c;
        } else if (c < 0x800) {
            *o++ = 0xC0 | c >> 6;
        } else if (c < 0x10000) {
            *o++ = 0xE0 | c >> 12;
            *o++ = 0x80 | (c >> 6 & 0x3F);
        } else {
            *o++ = 0xF0 | c >> 18;
            *o++ = 0x80 | (c >> 12 & 0x3F);
            *o++ = 0x80 | (c >> 6 & 0x3F);
        }
        if (c >= 0x80) *o++ = 0x80 | (c & 0x3F);
    }
    *o = 0;
    return out;
}

static HRESULT query(Link *l, const GUID *iid, void **out) {
    if (!out) return E_POINTER;
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID))) {
        *out = &l->link_vtbl;
    } else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID))) {
        *out = &l->file_vtbl;
    } else {
        *out = NULL;
        return E_NOINTERFACE;
    }
    __atomic_add_fetch(&l->refs, 1, __ATOMIC_SEQ_CST);
    return S_OK;
}

static unsigned long add_ref(Link *l) { return __atomic_add_fetch(&l->refs, 1, __ATOMIC_SEQ_CST); }

static unsigned long release(Link *l) {
    long n = __atomic_sub_fetch(&l->refs, 1, __ATOMIC_SEQ_CST);
    if (n == 0) {
        for (int i = 0; i < NVALUES; i++) free(l->values[i]);
        free(l);
    }
    return n;
}

static HRESULT not_impl(void) { return E_NOTIMPL; }

static HRESULT set(Link *l, int which, const WCHAR *s) {
    char *v = utf8(s);
    if (!v) return E_OUTOFMEMORY;
    free(l->values[which]);
    l->values[which] = v;
    return S_OK;
}
static HRESULT set_path(Link *l, const WCHAR *s) { return set(l, TARGET, s); }
static HRESULT set_arguments(Link *l, const WCHAR *s) { return set(l, ARGUMENTS, s); }
static HRESULT set_description(Link *l, const WCHAR *s) { return set(l, DESCRIPTION, s); }
static HRESULT set_working_directory(Link *l, const WCHAR *s) { return set(l, WORKDIR, s); }
static HRESULT set_icon_location(Link *l, const WCHAR *s, int index) {
    l->icon_index = index;
    return set(l, ICON, s);
}

static HRESULT file_query(void *self, const GUID *iid, void **out) { return query(FROM_FILE(self), iid, out); }
static unsigned long file_add_ref(void *self) { return add_ref(FROM_FILE(self)); }
static unsigned long file_release(void *self) { return release(FROM_FILE(self)); }

static HRESULT save(void *self, const WCHAR *file_name, int remember) {
    Link *l = FROM_FILE(self);
    char *path = utf8(file_name);
    FILE *f = path ? fopen(path, "w") : NULL;
    free(path);
    if (!f) return STG_E_CANTSAVE;
    for (int i = 0; i < NVALUES; i++) fprintf(f, "%s=%s\n", names[i], l->values[i] ? l->values[i] : "");
    fprintf(f, "IconIndex=%d\n", l->icon_index);
    return fclose(f) == 0 ? S_OK : STG_E_CANTSAVE;
}

/* In the order of ShellLink.IShellLinkW, after IUnknown's three. */
static void *link_vtbl[] = {
    (void *)query, (void *)add_ref, (void *)release,
    (void *)not_impl /* GetPath */, (void *)not_impl /* GetIDList */, (void *)not_impl /* SetIDList */,
    (void *)not_impl /* GetDescription */, (void *)set_description,
    (void *)not_impl /* GetWorkingDirectory */, (void *)set_working_directory,
    (void *)not_impl /* GetArguments */, (void *)set_arguments,
    (void *)not_impl /* GetHotkey */, (void *)not_impl /* SetHotkey */,
    (void *)not_impl /* GetShowCmd */, (void *)not_impl /* SetShowCmd */,
    (void *)not_impl /* GetIconLocation */, (void *)set_icon_location,
    (void *)not_impl /* SetRelativePath */, (void *)not_impl /* Resolve */, (void *)set_path,
};

/* IUnknown, then GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static void *file_vtbl[] = {
    (void *)file_query, (void *)file_add_ref, (void *)file_release,
    (void *)not_impl, (void *)not_impl, (void *)not_impl, (void *)save, (void *)not_impl, (void *)not_impl,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(clsid, &CLSID_ShellLink, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    Link *l = calloc(1, sizeof(Link));
    if (!l) return E_OUTOFMEMORY;
    l->link_vtbl = link_vtbl;
    l->file_vtbl = file_vtbl;
    l->refs = 1;
    HRESULT hr = query(l, iid, out);
    release(l);
    return hr;
}
