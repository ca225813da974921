/*
 * Shared by the shell32 and ole32 stand-ins (shell32.c, ole32.c): the Windows types they use, UTF-8 <-> UTF-16
 * conversion, and the shell item object (IShellItem) that both hand out. Mono drives these plain C
 * objects through their vtables in the order the launcher declares them (FolderPicker.cs), and frees
 * the malloc'd UTF-16 strings they return with free().
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_UNEXPECTED ((HRESULT)0x8000FFFF)
#define FILE_NOT_FOUND ((HRESULT)0x80070002)
static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellItem = { 0x43826D1E, 0xE718, 0x42EE, { 0xBC, 0x55, 0xA1, 0xE2, 0x61, 0xC3, 0x7B, 0xFE } };

static int same(const GUID *x, const GUID *y) { return memcmp(x, y, sizeof(GUID)) == 0; }

/* malloc'd UTF-16 copy of a UTF-8 string (the caller frees it, as CoTaskMemFree would). */
static WCHAR *to_utf16(const char *s)
{
    WCHAR *w = malloc((strlen(s) + 1) * 2 * sizeof(WCHAR)), *o = w;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *o++ = 0xD800 | c >> 10; c = 0xDC00 | (c & 0x3FF); }
        *o++ = c;
    }
    *o = 0;
    return w;
}

/* malloc'd UTF-8 copy of a UTF-16 string. */
static char *to_utf8(const WCHAR *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 4 + 1), *o = s;
    for (; *w; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

/* A shell item: a file-system path. Vtable: IUnknown, then BindToHandler, GetParent, GetDisplayName. */
typedef struct { void **vtbl; int refs; char *path; } ShellItem;

static HRESULT not_implemented(void) { return E_NOTIMPL; }
static uint32_t item_addref(ShellItem *self) { return ++self->refs; }
static uint32_t item_release(ShellItem *self)
{
    if (--self->refs) return self->refs;
    free(self->path);
    free(self);
    return 0;
}
static HRESULT item_query(ShellItem *self, const GUID *iid, void **out)
{
    if (!same(iid, &IID_IUnknown) && !same(iid, &IID_IShellItem)) { *out = NULL; return E_NOINTERFACE; }
    item_addref(self);
    *out = self;
    return 0;
}
/* Every display form is answered with the file-system path (the launcher asks for SIGDN_FILESYSPATH). */
static HRESULT item_display_name(ShellItem *self, uint32_t form, WCHAR **name)
{
    *name = to_utf16(self->path);
    return 0;
}
static void *item_vtbl[] = { item_query, item_addref, item_release, not_implemented, not_implemented, item_display_name };

static ShellItem *new_item(const char *path)
{
    ShellItem *item = malloc(sizeof(ShellItem));
    item->vtbl = item_vtbl;
    item->refs = 1;
    item->path = strdup(path);
    return item;
}
