/* Stand-in for COM's ole32, which Mono calls when the code creates an object from a CLSID (and aborts
   the whole process when the call fails or the library is missing). CoCreateInstance hands back a
   bare IUnknown object whatever the CLSID, so the code runs on as on a server whose component is
   registered but answers no late-bound call: Mono's InvokeMember then refuses the call. */
#include <stdlib.h>
#include <string.h>

typedef struct Unknown Unknown;
typedef struct {
    int (*QueryInterface)(Unknown *self, const void *iid, void **object);
    unsigned (*AddRef)(Unknown *self);
    unsigned (*Release)(Unknown *self);
} UnknownVtbl;
struct Unknown { const UnknownVtbl *vtbl; unsigned refs; };

#define S_OK 0
#define E_NOINTERFACE ((int)0x80004002)
#define E_OUTOFMEMORY ((int)0x8007000E)

static const unsigned char IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };

static unsigned AddRef(Unknown *self) { return ++self->refs; }

static unsigned Release(Unknown *self)
{
    unsigned refs = --self->refs;
    if (refs == 0)
        free(self);
    return refs;
}

static int QueryInterface(Unknown *self, const void *iid, void **object)
{
    if (memcmp(iid, IID_IUnknown, sizeof IID_IUnknown) != 0) {
        *object = NULL;
        return E_NOINTERFACE;
    }
    *object = self;
    AddRef(self);
    return S_OK;
}

static const UnknownVtbl vtbl = { QueryInterface, AddRef, Release };

int CoCreateInstance(const void *clsid, void *outer, unsigned context, const void *iid, void **object)
{
    Unknown *unknown = malloc(sizeof *unknown);
    int hr;
    if (unknown == NULL)
        return E_OUTOFMEMORY;
    unknown->vtbl = &vtbl;
    unknown->refs = 0;
    hr = QueryInterface(unknown, iid, object);
    if (hr != S_OK)
        free(unknown);
    return hr;
}
