/* Stand-in for Windows' oleacc.dll and user32.dll (MSAA), which this host lacks: only the calls
 * src/Program.cs makes. src/WelvoVel.csproj builds this one file into liboleacc.so and libuser32.so.
 * The accessible nodes are read from the text file named by MSAA_DESKTOP, one node a line:
 *     hwnd x y w h role name        (name in UTF-8, to the end of the line)
 * AccessibleObjectFromPoint answers the smallest node containing the point as a COM object whose
 * vtable is IUnknown, four IDispatch slots (E_NOTIMPL), then IAccessible up to accLocation. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define VT_I4 3

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint16_t vt, reserved[3]; union { int32_t lVal; void *record[2]; } u; } VARIANT;
typedef struct { int32_t x, y; } POINT;
typedef struct { long hwnd; int32_t x, y, w, h, role; char name[1024]; } Node;
typedef struct { void **vtbl; int refs; Node node; } Acc;

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IDispatch = {0x00020400, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IAccessible = {0x618736E0, 0x3C3D, 0x11CF, {0x81, 0x0C, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71}};

static uint32_t AddRef(Acc *self) { return ++self->refs; }

static uint32_t Release(Acc *self)
{
    int refs = --self->refs;
    if (refs == 0) free(self);
    return refs;
}

static HRESULT QueryInterface(Acc *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_IDispatch, sizeof(GUID))
        && memcmp(iid, &IID_IAccessible, sizeof(GUID))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    AddRef(self);
    *out = self;
    return S_OK;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

/* A BSTR as Mono reads and frees it here: the byte length in 4 bytes before UTF-16 characters. */
static uint16_t *Bstr(const char *utf8)
{
    char *mem = malloc(4 + 2 * strlen(utf8) + 2);
    uint16_t *w = (uint16_t *)(mem + 4);
    uint32_t k = 0;
    for (const unsigned char *p = (const unsigned char *)utf8; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            w[k++] = 0xD800 | (c >> 10);
            w[k++] = 0xDC00 | (c & 0x3FF);
        } else {
            w[k++] = (uint16_t)c;
        }
    }
    w[k] = 0;
    *(uint32_t *)mem = 2 * k;
    return w;
}

static HRESULT get_accName(Acc *self, VARIANT child, uint16_t **name)
{
    *name = Bstr(self->node.name);
    return S_OK;
}

static HRESULT get_accRole(Acc *self, VARIANT child, VARIANT *role)
{
    memset(role, 0, sizeof *role);
    role->vt = VT_I4;
    role->u.lVal = self->node.role;
    return S_OK;
}

static HRESULT accLocation(Acc *self, int32_t *x, int32_t *y, int32_t *w, int32_t *h, VARIANT child)
{
    *x = self->node.x;
    *y = self->node.y;
    *w = self->node.w;
    *h = self->node.h;
    return S_OK;
}

/* IUnknown, IDispatch, then IAccessible from get_accParent to accLocation. */
static void *AccVtbl[] = {
    QueryInterface, AddRef, Release,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    NotImplemented, NotImplemented, NotImplemented, get_accName, NotImplemented, NotImplemented,
    get_accRole, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    NotImplemented, NotImplemented, NotImplemented, accLocation,
};

HRESULT AccessibleObjectFromPoint(POINT pt, Acc **acc, VARIANT *child)
{
    *acc = NULL;
    memset(child, 0, sizeof *child);
    const char *path = getenv("MSAA_DESKTOP");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return E_FAIL;

    Node node, best;
    int64_t bestArea = -1;
    char line[1200];
    while (fgets(line, sizeof line, f)) {
        int nameAt = 0;
        if (sscanf(line, "%ld %d %d %d %d %d %n", &node.hwnd, &node.x, &node.y, &node.w, &node.h,
                   &node.role, &nameAt) < 6 || nameAt == 0)
            continue;
        snprintf(node.name, sizeof node.name, "%s", line + nameAt);
        node.name[strcspn(node.name, "\r\n")] = 0;
        int64_t area = (int64_t)node.w * node.h;
        if (pt.x >= node.x && pt.x < node.x + node.w && pt.y >= node.y && pt.y < node.y + node.h
            && (bestArea < 0 || area < bestArea)) {
            best = node;
            bestArea = area;
        }
    }
    fclose(f);
    if (bestArea < 0) return S_FALSE;

    Acc *found = malloc(sizeof *found);
    found->vtbl = AccVtbl;
    found->refs = 1;
    found->node = best;
    *acc = found;
    child->vt = VT_I4;
    child->u.lVal = 0;
    return S_OK;
}

HRESULT WindowFromAccessibleObject(Acc *acc, long *hwnd)
{
    *hwnd = acc->node.hwnd;
    return S_OK;
}

/* Every window of MSAA_DESKTOP is top-level, so it is its own root (GA_ROOT). */
long GetAncestor(long hwnd, uint32_t flags) { return hwnd; }
