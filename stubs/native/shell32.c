/*
 * Stand-in for shell32.dll off Windows (built by gcc into out/libshell32.so; Mono finds it beside
 * ApexFlowLauncher.exe). Holds the two calls the launcher makes:
 * - SHCreateItemFromParsingName (FolderPicker.Pick: the folder the dialog opens at) gives a shell
 *   item for an existing path, else the "file not found" HRESULT.
 * - SHGetKnownFolderPath (NativeGame.VideoConfigPath) knows only Saved Games, which is
 *   "<USERPROFILE>/Saved Games" as on Windows, with $HOME standing in when USERPROFILE is unset.
 *   The string is malloc'd; Marshal.FreeCoTaskMem frees it with free() on Mono.
 */
#include <sys/stat.h>
#include "com.h"

static const GUID SavedGames = { 0x4C5C32FF, 0xBB9D, 0x43B0, { 0xB5, 0xB4, 0x2D, 0x72, 0xE5, 0x4E, 0xAA, 0xA4 } };

HRESULT SHCreateItemFromParsingName(const WCHAR *name, void *bind, const GUID *iid, void **out)
{
    struct stat st;
    char *path = to_utf8(name);
    HRESULT hr = FILE_NOT_FOUND;
    *out = NULL;
    if (stat(path, &st) == 0) {
        ShellItem *item = new_item(path);
        hr = item_query(item, iid, out);
        item_release(item);
    }
    free(path);
    return hr;
}

HRESULT SHGetKnownFolderPath(const GUID *id, uint32_t flags, void *token, WCHAR **path)
{
    const char *home = getenv("USERPROFILE") ? getenv("USERPROFILE") : getenv("HOME");
    char buf[4096];
    *path = NULL;
    if (!same(id, &SavedGames) || !home) return (HRESULT)0x80070057; /* E_INVALIDARG: no such known folder here */
    snprintf(buf, sizeof buf, "%s/Saved Games", home);
    *path = to_utf16(buf);
    return 0;
}
