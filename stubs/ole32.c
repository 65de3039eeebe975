/* Stand-in for Windows' COM runtime (ole32.dll) and its shell link object, for Mono off Windows.
   CoCreateInstance makes a link object with the members of IShellLinkW and IPersistFile that
   Shortcut calls; the rest answer E_NOTIMPL. Save writes the link's target to the file as UTF-8
   text, Load reads it back and GetPath returns it. Built as libole32.so. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define MAX_CHARS 4096

#define OLE_GUID(n) { n, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } }
static const GUID IID_IUnknown = OLE_GUID(0), IID_IShellLinkW = OLE_GUID(0x214F9),
    IID_IPersistFile = OLE_GUID(0x10B), CLSID_ShellLink = OLE_GUID(0x21401);

typedef struct Link Link;
typedef struct { void **vtbl; Link *self; } Face;   /* one per interface, both lead to the object */
struct Link { Face link, persist; uint32_t refs; WCHAR target[MAX_CHARS]; };

static size_t Length(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

static size_t Recode(const char *to, const char *from, const void *in, size_t size, void *out, size_t room)
{
    iconv_t cd = iconv_open(to, from);
    char *source = (char *)in, *destination = out;
    size_t left = room;
    iconv(cd, &source, &size, &destination, &left);
    iconv_close(cd);
    return room - left;
}

static FILE *Open(const WCHAR *file, const char *mode)
{
    char path[4 * MAX_CHARS] = { 0 };
    Recode("UTF-8", "UTF-16LE", file, 2 * Length(file), path, sizeof path - 1);
    return fopen(path, mode);
}

static HRESULT QueryInterface(Face *f, const GUID *iid, void **out)
{
    if (!memcmp(iid, &IID_IUnknown, sizeof *iid) || !memcmp(iid, &IID_IShellLinkW, sizeof *iid)) *out = &f->self->link;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof *iid)) *out = &f->self->persist;
    else { *out = NULL; return E_NOINTERFACE; }
    f->self->refs++;
    return S_OK;
}

static uint32_t AddRef(Face *f) { return ++f->self->refs; }

static uint32_t Release(Face *f)
{
    uint32_t refs = --f->self->refs;
    if (refs == 0) free(f->self);
    return refs;
}

static HRESULT NotImpl(void) { return E_NOTIMPL; }

/* SetDescription, SetWorkingDirectory and SetIconLocation: taken, but a link here keeps only its target. */
static HRESULT Accept(Face *f, const WCHAR *value) { return S_OK; }

static HRESULT SetPath(Face *f, const WCHAR *file)
{
    size_t n = Length(file) < MAX_CHARS ? Length(file) : MAX_CHARS - 1;
    memcpy(f->self->target, file, 2 * n);
    f->self->target[n] = 0;
    return S_OK;
}

static HRESULT GetPath(Face *f, WCHAR *buffer, int32_t cch, void *findData, uint32_t flags)
{
    size_t n = Length(f->self->target) < (size_t)cch ? Length(f->self->target) : (size_t)cch - 1;
    memcpy(buffer, f->self->target, 2 * n);
    buffer[n] = 0;
    return S_OK;
}

static HRESULT Save(Face *f, const WCHAR *file, int32_t remember)
{
    char text[4 * MAX_CHARS];
    size_t size = Recode("UTF-8", "UTF-16LE", f->self->target, 2 * Length(f->self->target), text, sizeof text);
    FILE *out = Open(file, "wb");
    if (!out) return E_FAIL;
    size_t written = fwrite(text, 1, size, out);
    return fclose(out) == 0 && written == size ? S_OK : E_FAIL;
}

static HRESULT Load(Face *f, const WCHAR *file, uint32_t mode)
{
    char text[4 * MAX_CHARS];
    FILE *in = Open(file, "rb");
    if (!in) return E_FAIL;
    size_t size = fread(text, 1, sizeof text, in);
    fclose(in);
    memset(f->self->target, 0, sizeof f->self->target);
    Recode("UTF-16LE", "UTF-8", text, size, f->self->target, sizeof f->self->target - 2);
    return S_OK;
}

/* IShellLinkW: GetIDList, SetIDList, GetDescription, SetDescription, GetWorkingDirectory,
   SetWorkingDirectory, GetArguments, SetArguments, GetHotkey, SetHotkey, GetShowCmd, SetShowCmd,
   GetIconLocation, SetIconLocation, SetRelativePath and Resolve lie between GetPath and SetPath. */
static void *LinkVtbl[] = { QueryInterface, AddRef, Release, GetPath, NotImpl, NotImpl, NotImpl, Accept,
    NotImpl, Accept, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, Accept, NotImpl, NotImpl, SetPath };
/* IPersistFile: GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static void *PersistVtbl[] = { QueryInterface, AddRef, Release, NotImpl, NotImpl, Load, Save, NotImpl, NotImpl };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    *out = NULL;
    if (memcmp(clsid, &CLSID_ShellLink, sizeof *clsid)) return REGDB_E_CLASSNOTREG;
    Link *link = calloc(1, sizeof *link);
    link->link = (Face){ LinkVtbl, link };
    link->persist = (Face){ PersistVtbl, link };
    HRESULT result = QueryInterface(&link->link, iid, out);
    if (result != S_OK) free(link);
    return result;
}
