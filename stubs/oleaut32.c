/* Stand-in for Windows' oleaut32.dll, for running CLSExport off Windows: only its type library
 * loader. LoadTypeLibEx reads an MSFT type library from a .tlb file, or from the TYPELIB resource 1
 * of a PE file (.dll, .ocx), and hands out ITypeLib / ITypeInfo objects with the members that
 * CLSExport calls (GetTypeInfoCount, GetTypeInfo, GetTypeAttr, ReleaseTypeAttr, GetDocumentation).
 * Built by gcc into liboleaut32.so beside CLSExport.exe, where Mono finds it for
 * DllImport("oleaut32.dll"). */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define TYPE_E_ELEMENTNOTFOUND ((HRESULT)0x8002802B)
#define TYPE_E_CANTLOADLIBRARY ((HRESULT)0x80029C4A)
#define MSFT 0x5446534D

typedef struct {
    unsigned char guid[16];
    uint32_t lcid, dwReserved;
    int32_t memidConstructor, memidDestructor;
    void *lpstrSchema;
    uint32_t cbSizeInstance;
    int32_t typekind;
    uint16_t cFuncs, cVars, cImplTypes, cbSizeVft, cbAlignment, wTypeFlags, wMajorVerNum, wMinorVerNum;
    struct { void *lptdesc; uint16_t vt; } tdescAlias;
    struct { uintptr_t dwReserved; uint16_t wIDLFlags; } idldescType;
} TYPEATTR;

/* Both objects start alike; lib is NULL for the library itself. */
typedef struct Lib Lib;
typedef struct { void **vt; long ref; Lib *lib; } Obj;
struct Lib { void **vt; long ref; Lib *lib; unsigned char *buf; long len, tlb, ti, seg; };
typedef struct { void **vt; long ref; Lib *lib; long base; } Info;

static int in(Lib *l, long o, long n) { return o >= 0 && o + n <= l->len; }
static int32_t i32(Lib *l, long o) { int32_t v = 0; if (in(l, o, 4)) memcpy(&v, l->buf + o, 4); return v; }
static uint16_t u16(Lib *l, long o) { uint16_t v = 0; if (in(l, o, 2)) memcpy(&v, l->buf + o, 2); return v; }
/* File offset of segment k of the type library (0 type infos, 5 GUIDs, 7 names, 8 strings). */
static long seg(Lib *l, int k) { return l->tlb + i32(l, l->seg + 16 * k); }

/* A BSTR as Mono frees it, from n 8-bit characters at o; NULL where they are not in the file. */
static uint16_t *bstr(Lib *l, long o, int n)
{
    if (!in(l, o, n)) return NULL;
    uint32_t *b = malloc(4 + 2 * n + 2);
    uint16_t *s = (uint16_t *)(b + 1);
    b[0] = 2 * n;
    for (int i = 0; i < n; i++) s[i] = l->buf[o + i];
    s[n] = 0;
    return s;
}

/* Entry of the resource directory at dir: the one named nm, else the one with id, else the first. */
static long res(Lib *l, long rsrc, long dir, const char *nm, uint32_t id)
{
    int named = u16(l, rsrc + dir + 12), n = named + u16(l, rsrc + dir + 14), len = nm ? strlen(nm) : 0;
    for (int i = 0; i < n; i++) {
        long e = rsrc + dir + 16 + 8 * i, s = rsrc + (i32(l, e) & 0x7FFFFFFF), j = 0;
        if (nm) {
            if (i >= named || u16(l, s) != len) continue;
            while (j < len && u16(l, s + 2 + 2 * j) == (unsigned char)nm[j]) j++;
            if (j < len) continue;
        } else if (id && (i < named || (uint32_t)i32(l, e) != id)) continue;
        return i32(l, e + 4) & 0x7FFFFFFF;
    }
    return -1;
}

/* File offset of the type library in the TYPELIB resource 1 of a PE file, or -1. */
static long pe(Lib *l)
{
    long p = i32(l, 0x3C), s, d;
    if (u16(l, 0) != 0x5A4D || i32(l, p) != 0x4550) return -1;
    int n = u16(l, p + 6);
    for (s = p + 24 + u16(l, p + 20); n > 0; n--, s += 40)
        if (in(l, s, 6) && !memcmp(l->buf + s, ".rsrc", 6)) break;
    if (n == 0) return -1;
    long va = i32(l, s + 12), rsrc = i32(l, s + 20);
    if ((d = res(l, rsrc, 0, "TYPELIB", 0)) < 0 || (d = res(l, rsrc, d, NULL, 1)) < 0
        || (d = res(l, rsrc, d, NULL, 0)) < 0) return -1;
    return i32(l, rsrc + d) - va + rsrc;
}

static uint32_t AddRef(Obj *o) { return __sync_add_and_fetch(&o->ref, 1); }

static HRESULT QueryInterface(Obj *o, const unsigned char *iid, void **pp)
{
    static const unsigned char tail[12] = { 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
    uint32_t d1;
    memcpy(&d1, iid, 4);
    /* IUnknown {00000000-...}, ITypeLib {00020402-...}, ITypeInfo {00020401-...} */
    if (memcmp(iid + 4, tail, 12) || (d1 && d1 != (o->lib ? 0x20401u : 0x20402u))) {
        *pp = NULL;
        return E_NOINTERFACE;
    }
    AddRef(o);
    *pp = o;
    return 0;
}

static uint32_t Release(Obj *o)
{
    long r = __sync_sub_and_fetch(&o->ref, 1);
    if (r == 0) {
        if (o->lib) Release((Obj *)o->lib);
        else free(((Lib *)o)->buf);
        free(o);
    }
    return r;
}

static uint32_t GetTypeInfoCount(Lib *l) { return i32(l, l->tlb + 0x20); }

static HRESULT GetTypeAttr(Info *t, TYPEATTR **pp)
{
    Lib *l = t->lib;
    long b = t->base, g = i32(l, b + 0x2C);
    TYPEATTR *a = calloc(1, sizeof *a);
    if (g != -1 && in(l, g += seg(l, 5), 16)) memcpy(a->guid, l->buf + g, 16);
    a->memidConstructor = a->memidDestructor = -1;
    a->typekind = i32(l, b) & 15;
    a->cFuncs = u16(l, b + 0x18);
    a->cVars = u16(l, b + 0x1A);
    a->wTypeFlags = u16(l, b + 0x30);
    a->wMajorVerNum = u16(l, b + 0x38);
    a->wMinorVerNum = u16(l, b + 0x3A);
    a->cImplTypes = u16(l, b + 0x4C);
    a->cbSizeVft = u16(l, b + 0x4E);
    a->cbSizeInstance = i32(l, b + 0x50);
    *pp = a;
    return 0;
}

static void ReleaseTypeAttr(Info *t, TYPEATTR *a) { free(a); }

/* A string of the string segment, by its offset in it (-1: none). */
static uint16_t *str(Lib *l, int32_t o)
{
    long s = seg(l, 8) + o;
    return o == -1 ? NULL : bstr(l, s + 2, u16(l, s));
}

static HRESULT GetDocumentation(Info *t, int32_t memid, uint16_t **name, uint16_t **doc, uint32_t *ctx, uint16_t **file)
{
    Lib *l = t->lib;
    long n = seg(l, 7) + i32(l, t->base + 0x34);
    if (memid != -1) return TYPE_E_ELEMENTNOTFOUND;
    if (name) *name = bstr(l, n + 12, i32(l, n + 8) & 0xFF);
    if (doc) *doc = str(l, i32(l, t->base + 0x3C));
    if (ctx) *ctx = i32(l, t->base + 0x44);
    if (file) *file = str(l, i32(l, l->tlb + 0x3C));
    return 0;
}

static void *infovt[20] = { QueryInterface, AddRef, Release, GetTypeAttr, [12] = GetDocumentation,
    [19] = ReleaseTypeAttr };

static HRESULT GetTypeInfo(Lib *l, uint32_t i, Info **pp)
{
    if (i >= GetTypeInfoCount(l)) {
        *pp = NULL;
        return TYPE_E_ELEMENTNOTFOUND;
    }
    Info *t = calloc(1, sizeof *t);
    t->vt = infovt;
    t->ref = 1;
    t->lib = l;
    t->base = seg(l, 0) + i32(l, l->ti + 4 * i);
    AddRef((Obj *)l);
    *pp = t;
    return 0;
}

static void *libvt[5] = { QueryInterface, AddRef, Release, GetTypeInfoCount, GetTypeInfo };

HRESULT LoadTypeLibEx(const uint16_t *file, int regkind, Lib **pp)
{
    char path[4096], *src = (char *)file, *dst = path;
    size_t n = 0, left = sizeof path - 1;
    while (file[n]) n++;
    n *= 2;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &src, &n, &dst, &left);
    iconv_close(cd);
    *dst = 0;

    Lib *l = calloc(1, sizeof *l);
    FILE *f = fopen(path, "rb");
    if (f) {
        fseek(f, 0, SEEK_END);
        long size = ftell(f);
        if (size < 0) size = 0;
        rewind(f);
        if ((l->buf = malloc(size + 1))) l->len = fread(l->buf, 1, size, f);
        fclose(f);
    }
    l->tlb = i32(l, 0) == MSFT ? 0 : pe(l);
    if (l->tlb < 0 || i32(l, l->tlb) != MSFT) {
        free(l->buf);
        free(l);
        *pp = NULL;
        return TYPE_E_CANTLOADLIBRARY;
    }
    l->vt = libvt;
    l->ref = 1;
    l->ti = l->tlb + 0x54 + (i32(l, l->tlb + 0x14) & 0x100 ? 4 : 0);
    l->seg = l->ti + 4 * GetTypeInfoCount(l);
    *pp = l;
    return 0;
}
