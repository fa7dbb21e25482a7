/*
 * Stands in for Windows' kernel32 off Windows, where DllImport("kernel32") loads libkernel32.so:
 * only CreateHardLink, which JoinEngine calls through NativeMethods, done with link(2).
 */
#include <unistd.h>
#include "utf16.h"

/* Makes file_name a new hard link to existing_file_name; 1 on success, 0 on failure. */
int CreateHardLink(const uint16_t *file_name, const uint16_t *existing_file_name, void *security_attributes)
{
    char *link_path = utf8_path(file_name), *existing = utf8_path(existing_file_name);
    int linked = link(existing, link_path) == 0;
    free(link_path);
    free(existing);
    return linked;
}
