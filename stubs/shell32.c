/*
 * Stand-in for Windows' shell32.dll, found by Mono as libshell32.so through LD_LIBRARY_PATH. It
 * holds only SHGetKnownFolderPath, which WinAPI.GetDownloadsFolder calls: whatever folder is
 * asked for, it answers $HOME/Downloads, creating the folder where it is missing, as a UTF-16
 * string allocated with malloc, which Marshal.FreeCoTaskMem frees under Mono.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

int SHGetKnownFolderPath(const void *rfid, uint32_t flags, void *token, uint16_t **path)
{
    const char *home = getenv("HOME");
    char folder[4096];

    if (home == NULL || snprintf(folder, sizeof folder, "%s/Downloads", home) >= (int)sizeof folder)
        return -1;
    mkdir(folder, 0755);
    size_t length = strlen(folder);
    *path = malloc((length + 1) * sizeof(uint16_t));
    if (*path == NULL)
        return -1;
    for (size_t i = 0; i <= length; i++)
        (*path)[i] = (unsigned char)folder[i];
    return 0;
}
