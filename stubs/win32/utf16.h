/*
 * Shared by the Windows stand-ins in this folder: turns the UTF-16 strings that .NET passes for
 * CharSet.Unicode into UTF-8 paths, through glibc's iconv.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>

/* Converts the NUL-terminated UTF-16 string s; the caller frees the result. */
static char *utf8_path(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    size_t in_left = n * 2, out_left = n * 3 + 1;
    char *in = (char *)s, *path = calloc(out_left, 1), *out = path;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    return path;
}
