/* Stand-in for the Windows event log calls of Advapi32 (RegisterEventSource, ReportEvent and
   DeregisterEventSource) as utilEventLog declares them; strings come as UTF-8. Each source gets a
   pointer-sized handle, the address of its slot, as a Windows HANDLE is. Each reported event is
   appended as one line (source, type, event id in hex, its strings) to the file named by the
   environment variable EVENTLOG, or to standard error. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_SOURCES 64

static char *sources[MAX_SOURCES]; /* a handle is the address of its slot */

void *RegisterEventSource(const char *server, const char *source)
{
    int i;
    for (i = 0; i < MAX_SOURCES; i++) {
        if (sources[i] == NULL) {
            sources[i] = strdup(source != NULL ? source : "");
            return &sources[i];
        }
    }
    return NULL;
}

static char *source_of(char **handle)
{
    return handle >= sources && handle < sources + MAX_SOURCES ? *handle : NULL;
}

int DeregisterEventSource(char **handle)
{
    char *source = source_of(handle);
    if (source == NULL)
        return 0;
    free(source);
    *handle = NULL;
    return 1;
}

int ReportEvent(char **handle, uint16_t type, uint16_t category, uint32_t eventId, void *userSid,
                uint16_t numStrings, uint32_t dataSize, const char **strings, void *rawData)
{
    const char *source = source_of(handle), *path = getenv("EVENTLOG");
    const char *name = type == 1 ? "Error" : type == 2 ? "Warning" : type == 4 ? "Information" : "Other";
    FILE *out;
    uint16_t i;
    if (source == NULL)
        return 0;
    out = path != NULL && *path ? fopen(path, "a") : stderr;
    if (out == NULL)
        return 0;
    fprintf(out, "%s\t%s\t0x%08X", source, name, eventId);
    for (i = 0; i < numStrings; i++)
        fprintf(out, "\t%s", strings[i] != NULL ? strings[i] : "");
    fputc('\n', out);
    if (out != stderr)
        fclose(out);
    return 1;
}
