/*
 * Stands in for Windows' shell32 off Windows, where DllImport("shell32") loads libshell32.so:
 * only SHFileOperation, which NativeMethods.SendToRecycleBin calls to delete with undo. Here the
 * recycle bin is the desktop's trash folder, $XDG_DATA_HOME/Trash/files, or
 * $HOME/.local/share/Trash/files where XDG_DATA_HOME is unset.
 */
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "utf16.h"

#define FO_DELETE 0x3
#define FOF_ALLOWUNDO 0x40

/* Laid out as .NET marshals NativeMethods.SHFILEOPSTRUCT. */
typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCT;

/* Creates the folder and any missing parents. */
static void make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(path, 0700); *p = '/'; }
    mkdir(path, 0700);
}

/* Moves path into the trash folder under its own name, or name.2, name.3 ... when that is taken. */
static int move_to_trash(const char *trash, const char *path)
{
    const char *slash = strrchr(path, '/');
    const char *name = slash ? slash + 1 : path;
    char target[4096];
    snprintf(target, sizeof target, "%s/%s", trash, name);
    for (int i = 2; access(target, F_OK) == 0; i++)
        snprintf(target, sizeof target, "%s/%s.%d", trash, name, i);
    return rename(path, target);
}

/* Sends each path of the double-NUL-terminated pFrom to the trash; 0 when all moved, else 1. */
int SHFileOperation(SHFILEOPSTRUCT *op)
{
    if (op->wFunc != FO_DELETE || !(op->fFlags & FOF_ALLOWUNDO)) return 1;
    char trash[4096];
    const char *data_home = getenv("XDG_DATA_HOME");
    if (data_home && *data_home) snprintf(trash, sizeof trash, "%s/Trash/files", data_home);
    else snprintf(trash, sizeof trash, "%s/.local/share/Trash/files", getenv("HOME"));
    make_dirs(trash);

    int failed = 0;
    for (const uint16_t *from = op->pFrom; *from; ) {
        char *path = utf8_path(from);
        if (move_to_trash(trash, path) != 0) failed = 1;
        free(path);
        while (*from++) ;
    }
    return failed;
}
