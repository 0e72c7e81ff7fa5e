/* Stand-in for Windows' COM runtime (ole32.dll) and window calls (user32.dll), mapped in by Mono's
 * dllmap. The Running Object Table itself is a managed object (ComRuntime.cs) that the host hands
 * over at its start; this library gives it out, makes item monikers and bind contexts, keeps the
 * ProgIDs and class objects that servers register, and creates objects through them. What it does
 * is told through the host's output function. */
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint32_t ULONG;
typedef uint16_t WCHAR;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { void **vtbl; } IUnknown;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CO_E_CLASSSTRING ((HRESULT)0x800401F3)
#define CLSCTX_ACTIVATE_32_BIT_SERVER 0x40000
#define CLSCTX_ACTIVATE_64_BIT_SERVER 0x80000

static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IClassFactory = { 0x00000001, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IBindCtx = { 0x0000000e, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IMoniker = { 0x0000000f, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static void (*output)(const char *text);
static IUnknown *runningObjectTable;

static void tell(const char *format, ...)
{
    char text[512];
    va_list arguments;
    va_start(arguments, format);
    vsnprintf(text, sizeof text, format, arguments);
    va_end(arguments);
    if (output)
        output(text);
}

static ULONG add_ref(IUnknown *unknown) { return ((ULONG (*)(IUnknown *))unknown->vtbl[1])(unknown); }
static ULONG release(IUnknown *unknown) { return ((ULONG (*)(IUnknown *))unknown->vtbl[2])(unknown); }

static size_t wide_length(const WCHAR *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    return length;
}

static WCHAR *wide_copy(const WCHAR *first, const WCHAR *second)
{
    size_t a = first ? wide_length(first) : 0, b = wide_length(second);
    WCHAR *copy = malloc((a + b + 1) * sizeof(WCHAR));
    if (a)
        memcpy(copy, first, a * sizeof(WCHAR));
    memcpy(copy + a, second, (b + 1) * sizeof(WCHAR));
    return copy;
}

/* Objects made here: an item moniker, with its display name, or a bind context. */
typedef struct { void **vtbl; ULONG references; WCHAR *name; const GUID *iid; } Object;

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static HRESULT query_interface(Object *self, const GUID *iid, void **result)
{
    if (!result)
        return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, self->iid, sizeof(GUID)))
    {
        *result = NULL;
        return E_NOINTERFACE;
    }
    __sync_add_and_fetch(&self->references, 1);
    *result = self;
    return S_OK;
}

static ULONG object_add_ref(Object *self) { return __sync_add_and_fetch(&self->references, 1); }

static ULONG object_release(Object *self)
{
    ULONG references = __sync_sub_and_fetch(&self->references, 1);
    if (!references)
    {
        free(self->name);
        free(self);
    }
    return references;
}

/* IMoniker::GetDisplayName, slot 20; the caller frees the name. */
static HRESULT get_display_name(Object *self, IUnknown *context, IUnknown *left, WCHAR **name)
{
    *name = wide_copy(NULL, self->name);
    return S_OK;
}

static void *moniker_vtbl[23];
static void *bind_context_vtbl[13];

static Object *make(void **vtbl, size_t slots, const GUID *iid, WCHAR *name)
{
    if (!vtbl[0])
    {
        for (size_t i = 3; i < slots; i++)
            vtbl[i] = (void *)not_implemented;
        if (vtbl == moniker_vtbl)
            vtbl[20] = (void *)get_display_name;
        vtbl[2] = (void *)object_release;
        vtbl[1] = (void *)object_add_ref;
        vtbl[0] = (void *)query_interface;
    }
    Object *object = calloc(1, sizeof(Object));
    object->vtbl = vtbl;
    object->references = 1;
    object->iid = iid;
    object->name = name;
    return object;
}

HRESULT CreateItemMoniker(const WCHAR *delimiter, const WCHAR *item, IUnknown **moniker)
{
    *moniker = (IUnknown *)make(moniker_vtbl, 23, &IID_IMoniker, wide_copy(delimiter, item));
    return S_OK;
}

HRESULT CreateBindCtx(ULONG reserved, IUnknown **context)
{
    *context = (IUnknown *)make(bind_context_vtbl, 13, &IID_IBindCtx, NULL);
    return S_OK;
}

HRESULT GetRunningObjectTable(ULONG reserved, IUnknown **table)
{
    pthread_mutex_lock(&lock);
    *table = runningObjectTable;
    if (runningObjectTable)
        add_ref(runningObjectTable);
    pthread_mutex_unlock(&lock);
    return *table ? S_OK : E_FAIL;
}

/* ProgIDs and class objects, as the registry and the class table of COM hold them. */
typedef struct { WCHAR *progId; GUID clsid; } ProgId;
typedef struct { GUID clsid; ULONG context; IUnknown *factory; } ClassObject;
static ProgId progIds[16];
static ClassObject classObjects[16];
static int progIdCount, classObjectCount;

HRESULT CLSIDFromProgID(const WCHAR *progId, GUID *clsid)
{
    HRESULT result = CO_E_CLASSSTRING;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < progIdCount; i++)
    {
        if (wide_length(progIds[i].progId) == wide_length(progId) && !memcmp(progIds[i].progId, progId, wide_length(progId) * sizeof(WCHAR)))
        {
            *clsid = progIds[i].clsid;
            result = S_OK;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

HRESULT CoRegisterClassObject(const GUID *clsid, IUnknown *factory, ULONG context, ULONG flags, ULONG *cookie)
{
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < classObjectCount && (memcmp(&classObjects[i].clsid, clsid, sizeof(GUID)) || classObjects[i].context != context))
        i++;
    if (i == classObjectCount && classObjectCount < 16)
        classObjectCount++;
    else
        release(classObjects[i].factory);
    classObjects[i].clsid = *clsid;
    classObjects[i].context = context;
    classObjects[i].factory = factory;
    add_ref(factory);
    *cookie = (ULONG)i + 1;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

/* Creates an object through the class object registered for the class and the bitness asked. */
HRESULT CoCreateInstance(const GUID *clsid, IUnknown *outer, ULONG context, const GUID *iid, void **result)
{
    IUnknown *factory = NULL;
    ULONG bitness = context & (CLSCTX_ACTIVATE_32_BIT_SERVER | CLSCTX_ACTIVATE_64_BIT_SERVER);
    *result = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < classObjectCount && !factory; i++)
    {
        if (!memcmp(&classObjects[i].clsid, clsid, sizeof(GUID)) && (!bitness || (classObjects[i].context & bitness)))
            ((HRESULT (*)(IUnknown *, const GUID *, void **))classObjects[i].factory->vtbl[0])(classObjects[i].factory, &IID_IClassFactory, (void **)&factory);
    }
    pthread_mutex_unlock(&lock);
    if (!factory)
        return REGDB_E_CLASSNOTREG;
    tell("COM: activates a %s-bit server.", bitness == CLSCTX_ACTIVATE_64_BIT_SERVER ? "64" : "32");
    HRESULT hr = ((HRESULT (*)(IUnknown *, IUnknown *, const GUID *, void **))factory->vtbl[3])(factory, outer, iid, result);
    release(factory);
    return hr;
}

/* The host's side: where to tell things, the table, and the ProgIDs of the registry. */
void StubSetOutput(void (*function)(const char *text))
{
    output = function;
}

void StubSetRunningObjectTable(IUnknown *table)
{
    pthread_mutex_lock(&lock);
    if (table)
        add_ref(table);
    if (runningObjectTable)
        release(runningObjectTable);
    runningObjectTable = table;
    pthread_mutex_unlock(&lock);
}

void StubRegisterProgID(const WCHAR *progId, const GUID *clsid)
{
    pthread_mutex_lock(&lock);
    if (progIdCount < 16)
    {
        progIds[progIdCount].progId = wide_copy(NULL, progId);
        progIds[progIdCount++].clsid = *clsid;
    }
    pthread_mutex_unlock(&lock);
}

/* user32: the calls that bring a window to the front. */
int IsIconic(void *window)
{
    return 0;
}

int ShowWindow(void *window, int command)
{
    tell("Windows: shows the window %p (%d).", window, command);
    return 1;
}

int SetForegroundWindow(void *window)
{
    tell("Windows: brings the window %p to the foreground.", window);
    return 1;
}
