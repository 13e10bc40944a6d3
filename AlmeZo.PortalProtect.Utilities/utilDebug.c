/* utilDebug: the native debug log that every part writes through (utilDebug.cs P/Invokes DebugLogEx).
   Each call writes one line to standard error: the category in hex, the location, the line and the
   message. The strings come as UTF-16 and are written as UTF-8. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    char *out, *p;
    while (s != NULL && s[n])
        n++;
    out = p = malloc(n * 3 + 1);
    if (out == NULL)
        return NULL;
    for (; s != NULL && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | c >> 6);
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12);
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18);
            *p++ = (char)(0x80 | (c >> 12 & 0x3F));
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

void DebugLogEx(int iCategory, const uint16_t *szFilename, int iLine, const uint16_t *sMsg)
{
    char *location = utf8(szFilename), *message = utf8(sMsg);
    fprintf(stderr, "[%08x] %s(%d): %s\n", (unsigned)iCategory, location ? location : "", iLine, message ? message : "");
    free(location);
    free(message);
}
