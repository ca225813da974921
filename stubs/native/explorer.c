/*
 * Stand-in for Windows Explorer (explorer.exe <folder>) off Windows, built by gcc into out/explorer.exe.
 * The launcher's openFolder runs Process.Start("explorer.exe", "\"<folder>\""); Mono looks for it in
 * the current folder, then on PATH, so the start command puts out/ on PATH. It "shows" the folder by
 * printing its path and its entries.
 */
#include <dirent.h>
#include <stdio.h>
#include <string.h>

int main(int argc, char **argv)
{
    DIR *dir = argc > 1 ? opendir(argv[1]) : NULL;
    struct dirent *entry;
    if (!dir) { fprintf(stderr, "explorer.exe: cannot open %s\n", argc > 1 ? argv[1] : "(no folder)"); return 1; }
    printf("Explorer: %s\n", argv[1]);
    while ((entry = readdir(dir)))
        if (strcmp(entry->d_name, ".") && strcmp(entry->d_name, ".."))
            printf("  %s\n", entry->d_name);
    closedir(dir);
    fflush(stdout);
    return 0;
}
