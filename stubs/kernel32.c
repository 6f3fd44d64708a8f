/* Stand-in for kernel32.dll's CreateSymbolicLinkW and CreateHardLinkW outside Windows: the same calls
   done with symlink() and link(). A failure returns 0 and leaves the Win32 error code in errno,
   where Mono picks it up for Marshal.GetLastWin32Error. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

/* UTF-16 as Mono passes it to the W calls, to the UTF-8 that the file system takes. */
static char *to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = c;
        else if (c < 0x800)
            *p++ = 0xC0 | c >> 6, *p++ = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            *p++ = 0xE0 | c >> 12, *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
        else
            *p++ = 0xF0 | c >> 18, *p++ = 0x80 | (c >> 12 & 0x3F), *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
    }
    *p = 0;
    return out;
}

static int done(int result, char *a, char *b)
{
    int err = errno;
    free(a);
    free(b);
    if (result == 0)
        return 1;
    /* The Win32 codes of the common failures, so the traced message reads as on Windows. */
    errno = err == EEXIST ? 183 : err == ENOENT ? 3 : err == EACCES || err == EPERM ? 5 : err;
    return 0;
}

unsigned char CreateSymbolicLinkW(const uint16_t *link, const uint16_t *target, uint32_t flags)
{
    char *l = to_utf8(link), *t = to_utf8(target);
    return done(symlink(t, l), l, t);
}

int CreateHardLinkW(const uint16_t *file, const uint16_t *existing, void *security)
{
    char *l = to_utf8(file), *e = to_utf8(existing);
    return done(link(e, l), l, e);
}
