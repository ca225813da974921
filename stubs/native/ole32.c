/*
 * Stand-in for ole32.dll off Windows (built by gcc into out/libole32.so). Mono's own COM interop in
 * mscorlib calls CoCreateInstance, so a dllmap cannot redirect it: out/ must be on LD_LIBRARY_PATH.
 * CoCreateInstance makes the shell's folder dialog (class FileOpenDialog), a plain C object whose
 * vtable follows IFileOpenDialog as FolderPicker.cs declares it. The "user" of this dialog is the
 * environment variable FOLDER_DIALOG_CHOICE: Show picks the folder it names, or, when it is unset,
 * reports that the user cancelled (HRESULT_FROM_WIN32(ERROR_CANCELLED)). Each Show prints what the
 * dialog was asked and what it answered.
 */
#include "com.h"

static const GUID CLSID_FileOpenDialog = { 0xDC1C5A9C, 0xE88A, 0x4DDE, { 0xA5, 0xA1, 0x60, 0xF8, 0x2A, 0x20, 0xAE, 0xF7 } };
static const GUID IID_IFileOpenDialog = { 0x42F85136, 0xDB7E, 0x439C, { 0x85, 0xF1, 0xE4, 0x07, 0x5D, 0x13, 0x5F, 0xC8 } };

typedef struct { void **vtbl; int refs; uint32_t options; char *title, *folder, *result; } Dialog;

static uint32_t dialog_addref(Dialog *self) { return ++self->refs; }
static uint32_t dialog_release(Dialog *self)
{
    if (--self->refs) return self->refs;
    free(self->title); free(self->folder); free(self->result);
    free(self);
    return 0;
}
static HRESULT dialog_query(Dialog *self, const GUID *iid, void **out)
{
    if (!same(iid, &IID_IUnknown) && !same(iid, &IID_IFileOpenDialog)) { *out = NULL; return E_NOINTERFACE; }
    dialog_addref(self);
    *out = self;
    return 0;
}
static HRESULT dialog_show(Dialog *self, void *owner)
{
    const char *choice = getenv("FOLDER_DIALOG_CHOICE");
    printf("FileOpenDialog \"%s\" (options 0x%x) opened at %s: %s%s\n", self->title ? self->title : "",
        self->options, self->folder ? self->folder : "(default)", choice ? "chose " : "cancelled", choice ? choice : "");
    fflush(stdout);
    free(self->result);
    self->result = choice ? strdup(choice) : NULL;
    return choice ? 0 : (HRESULT)0x800704C7;
}
static HRESULT dialog_set_options(Dialog *self, uint32_t options) { self->options = options; return 0; }
static HRESULT dialog_set_folder(Dialog *self, ShellItem *item)
{
    if (!item) return (HRESULT)0x80070057; /* E_INVALIDARG */
    free(self->folder);
    self->folder = strdup(item->path);
    return 0;
}
static HRESULT dialog_set_title(Dialog *self, const WCHAR *title)
{
    free(self->title);
    self->title = to_utf8(title);
    return 0;
}
static HRESULT dialog_get_result(Dialog *self, ShellItem **item)
{
    *item = self->result ? new_item(self->result) : NULL;
    return self->result ? 0 : E_UNEXPECTED;
}
/* IUnknown, then Show, SetFileTypes, SetFileTypeIndex, GetFileTypeIndex, Advise, Unadvise, SetOptions,
 * GetOptions, SetDefaultFolder, SetFolder, GetFolder, GetCurrentSelection, SetFileName, GetFileName,
 * SetTitle, SetOkButtonLabel, SetFileNameLabel, GetResult. */
static void *dialog_vtbl[] = { dialog_query, dialog_addref, dialog_release, dialog_show,
    not_implemented, not_implemented, not_implemented, not_implemented, not_implemented,
    dialog_set_options, not_implemented, not_implemented, dialog_set_folder, not_implemented,
    not_implemented, not_implemented, not_implemented, dialog_set_title, not_implemented,
    not_implemented, dialog_get_result };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    *out = NULL;
    if (!same(clsid, &CLSID_FileOpenDialog)) return (HRESULT)0x80040154; /* REGDB_E_CLASSNOTREG */
    Dialog *dialog = calloc(1, sizeof(Dialog));
    dialog->vtbl = dialog_vtbl;
    dialog->refs = 1;
    HRESULT hr = dialog_query(dialog, iid, out);
    dialog_release(dialog);
    return hr;
}
