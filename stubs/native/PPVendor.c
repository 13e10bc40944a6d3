/* Stand-in for the scan engine's PPVendor.dll, which is not on this machine. ScanWebContent reports
   ContentViolated with a warning message when the text holds the standard EICAR anti-virus test
   signature, and Clean otherwise. Strings come as UTF-16; the out message is allocated with malloc. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    const uint16_t *ListItemName, *SiteGuid, *WebGuid;
    int32_t UserID;
    const uint16_t *UserLoginName, *WebURL, *SPGroupIDs;
} WCHookInfoIn;

typedef struct {
    int32_t Status;
    uint16_t *WarningMessage;
} WCHookInfoOut;

enum { Clean = 0, ContentViolated = 1 };

static const char eicar[] = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

static int holds(const uint16_t *text, const char *ascii)
{
    size_t n = strlen(ascii), i;
    for (; text != NULL && *text; text++) {
        for (i = 0; i < n && text[i] == (unsigned char)ascii[i]; i++)
            ;
        if (i == n)
            return 1;
    }
    return 0;
}

void ScanWebContent(const uint16_t *text, const WCHookInfoIn *in, WCHookInfoOut *out, const uint16_t *eventMethodName)
{
    static const char prefix[] = "The content holds the EICAR test signature and was blocked: ";
    size_t n = strlen(prefix), m = 0, i;
    if (!holds(text, eicar)) {
        out->Status = Clean;
        out->WarningMessage = NULL;
        return;
    }
    while (in->ListItemName != NULL && in->ListItemName[m])
        m++;
    out->Status = ContentViolated;
    out->WarningMessage = malloc((n + m + 1) * sizeof(uint16_t));
    for (i = 0; i < n; i++)
        out->WarningMessage[i] = (unsigned char)prefix[i];
    for (i = 0; i < m; i++)
        out->WarningMessage[n + i] = in->ListItemName[i];
    out->WarningMessage[n + m] = 0;
}
