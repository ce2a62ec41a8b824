/*
 * Stand-in for Windows' ole32.dll and the Windows spell-checking COM classes
 * (SpellCheckerFactory, CLSID 7AB36653-1796-484B-BDFA-E74F1DB7C1DC), for running
 * the messenger under Mono on Linux.  Mono's Activator.CreateInstance of a COM
 * type calls CoCreateInstance from "ole32" (libole32.so on LD_LIBRARY_PATH).
 *
 * The objects below lay out Windows' interfaces (spellcheck.h) as far as
 * src/SpellCheckerService.cs declares them: the first field is a vtable of
 * QueryInterface, AddRef, Release and then that interface's methods in Windows'
 * order.  Strings in and out are LPWStr (UTF-16);
 * out strings are malloc'ed, as Mono frees them with free().  The checking is
 * done by hunspell with the dictionary <tag with '_' for '-'>.{aff,dic} from
 * $STUB_HUNSPELL_DIR (default /usr/share/hunspell).
 */
#include <hunspell/hunspell.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define S_FALSE 1
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CORRECTIVE_ACTION_GET_SUGGESTIONS 1

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID CLSID_SpellCheckerFactory = {0x7AB36653, 0x1796, 0x484B, {0xBD, 0xFA, 0xE7, 0x4F, 0x1D, 0xB7, 0xC1, 0xDC}};
static const GUID IID_ISpellCheckerFactory = {0x8E018A9D, 0x2415, 0x4677, {0xBF, 0x08, 0x79, 0x4E, 0xA6, 0x1F, 0x94, 0xBB}};
static const GUID IID_ISpellChecker = {0xB6AC8AC0, 0x9BB0, 0x4F4A, {0x91, 0xB7, 0x84, 0xB7, 0xCA, 0x45, 0xF7, 0xF2}};
static const GUID IID_IEnumSpellingError = {0x803E3BD4, 0x2828, 0x4410, {0x82, 0x90, 0x41, 0x8D, 0x1D, 0x73, 0xC7, 0x62}};
static const GUID IID_ISpellingError = {0xB7C82D61, 0xFBE8, 0x4B47, {0x9B, 0x27, 0x6C, 0x0D, 0x2E, 0x0D, 0xE0, 0xA3}};

/* ---- common object header and IUnknown ---- */

typedef struct Obj Obj;
struct Obj {
    const void *const *vtbl;
    uint32_t refs;
    const GUID *iid;
    void (*destroy)(Obj *);
};

static uint32_t AddRef(Obj *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t Release(Obj *o)
{
    uint32_t n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (n == 0) {
        if (o->destroy) o->destroy(o);
        free(o);
    }
    return n;
}

static HRESULT QueryInterface(Obj *o, const GUID *iid, void **ppv)
{
    if (!ppv) return E_POINTER;
    if (iid && (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, o->iid, sizeof(GUID)))) {
        AddRef(o);
        *ppv = o;
        return S_OK;
    }
    *ppv = NULL;
    return E_NOINTERFACE;
}

static void *new_obj(size_t size, const void *const *vtbl, const GUID *iid, void (*destroy)(Obj *))
{
    Obj *o = calloc(1, size);
    if (!o) return NULL;
    o->vtbl = vtbl;
    o->refs = 1;
    o->iid = iid;
    o->destroy = destroy;
    return o;
}

static WCHAR *wcsdup16(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    WCHAR *d = malloc((n + 1) * sizeof(WCHAR));
    if (d) memcpy(d, s, (n + 1) * sizeof(WCHAR));
    return d;
}

/* ---- ISpellingError: get_StartIndex, get_Length, get_CorrectiveAction, get_Replacement ---- */

typedef struct { Obj h; uint32_t start, length; } SpellingError;

static HRESULT Err_StartIndex(SpellingError *e, uint32_t *v) { if (!v) return E_POINTER; *v = e->start; return S_OK; }
static HRESULT Err_Length(SpellingError *e, uint32_t *v) { if (!v) return E_POINTER; *v = e->length; return S_OK; }
static HRESULT Err_Action(SpellingError *e, int32_t *v) { (void)e; if (!v) return E_POINTER; *v = CORRECTIVE_ACTION_GET_SUGGESTIONS; return S_OK; }
static HRESULT Err_Replacement(SpellingError *e, WCHAR **v)
{
    static const WCHAR empty[] = {0};
    (void)e;
    if (!v) return E_POINTER;
    *v = wcsdup16(empty);
    return *v ? S_OK : E_OUTOFMEMORY;
}

static const void *const ErrVtbl[] = {
    (void *)QueryInterface, (void *)AddRef, (void *)Release,
    (void *)Err_StartIndex, (void *)Err_Length, (void *)Err_Action, (void *)Err_Replacement,
};

/* ---- IEnumSpellingError: Next ---- */

typedef struct { Obj h; uint32_t *pairs; size_t count, pos; } EnumErrors;

static void Enum_destroy(Obj *o) { free(((EnumErrors *)o)->pairs); }

static HRESULT Enum_Next(EnumErrors *en, void **value)
{
    if (!value) return E_POINTER;
    *value = NULL;
    if (en->pos >= en->count) return S_FALSE;
    SpellingError *e = new_obj(sizeof *e, ErrVtbl, &IID_ISpellingError, NULL);
    if (!e) return E_OUTOFMEMORY;
    e->start = en->pairs[2 * en->pos];
    e->length = en->pairs[2 * en->pos + 1];
    en->pos++;
    *value = e;
    return S_OK;
}

static const void *const EnumVtbl[] = {
    (void *)QueryInterface, (void *)AddRef, (void *)Release, (void *)Enum_Next,
};

/* ---- ISpellChecker: get_LanguageTag, Check ---- */

typedef struct { Obj h; Hunhandle *hun; iconv_t conv; WCHAR *tag; } SpellChecker;

static void Checker_destroy(Obj *o)
{
    SpellChecker *c = (SpellChecker *)o;
    if (c->conv != (iconv_t)-1) iconv_close(c->conv);
    if (c->hun) Hunspell_destroy(c->hun);
    free(c->tag);
}

static HRESULT Checker_LanguageTag(SpellChecker *c, WCHAR **v)
{
    if (!v) return E_POINTER;
    *v = wcsdup16(c->tag);
    return *v ? S_OK : E_OUTOFMEMORY;
}

/* Letters, digits and (inside a word) apostrophes; emoji (surrogates), punctuation and symbols are not. */
static int is_word_char(WCHAR ch)
{
    if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) return 1;
    if (ch < 0xC0 || ch == 0xD7 || ch == 0xF7) return 0;
    if ((ch >= 0x2000 && ch <= 0x2BFF) || (ch >= 0x3000 && ch <= 0x303F)) return 0;
    if ((ch >= 0xD800 && ch <= 0xDFFF) || (ch >= 0xFE00 && ch <= 0xFE0F) || ch == 0xFEFF) return 0;
    return 1;
}
static int is_apostrophe(WCHAR ch) { return ch == '\'' || ch == 0x2019; }

/* Is text[start, start+len) (BMP only, no surrogates) a correct word? */
static int word_ok(SpellChecker *c, const WCHAR *w, size_t len)
{
    char utf8[3 * 256 + 1], conv[4 * 256 + 1];
    size_t n = 0;
    if (len > 256) return 1;
    for (size_t i = 0; i < len; i++) {
        WCHAR ch = w[i];
        if (ch < 0x80) utf8[n++] = (char)ch;
        else if (ch < 0x800) { utf8[n++] = (char)(0xC0 | ch >> 6); utf8[n++] = (char)(0x80 | (ch & 0x3F)); }
        else { utf8[n++] = (char)(0xE0 | ch >> 12); utf8[n++] = (char)(0x80 | ((ch >> 6) & 0x3F)); utf8[n++] = (char)(0x80 | (ch & 0x3F)); }
    }
    utf8[n] = 0;
    if (c->conv == (iconv_t)-1) return Hunspell_spell(c->hun, utf8) != 0;
    char *in = utf8, *out = conv;
    size_t inleft = n, outleft = sizeof conv - 1;
    iconv(c->conv, NULL, NULL, NULL, NULL);
    if (iconv(c->conv, &in, &inleft, &out, &outleft) == (size_t)-1) return 0; /* not in the dictionary's charset */
    *out = 0;
    return Hunspell_spell(c->hun, conv) != 0;
}

static HRESULT Checker_Check(SpellChecker *c, const WCHAR *text, void **value)
{
    if (!value) return E_POINTER;
    *value = NULL;
    if (!text) return E_INVALIDARG;
    EnumErrors *en = new_obj(sizeof *en, EnumVtbl, &IID_IEnumSpellingError, Enum_destroy);
    if (!en) return E_OUTOFMEMORY;
    size_t cap = 0;
    for (size_t i = 0; text[i];) {
        if (!is_word_char(text[i])) { i++; continue; }
        size_t start = i;
        while (text[i] && (is_word_char(text[i]) || (is_apostrophe(text[i]) && is_word_char(text[i + 1])))) i++;
        if (word_ok(c, text + start, i - start)) continue;
        if (en->count == cap) {
            cap = cap ? 2 * cap : 8;
            uint32_t *p = realloc(en->pairs, cap * 2 * sizeof(uint32_t));
            if (!p) { Release(&en->h); return E_OUTOFMEMORY; }
            en->pairs = p;
        }
        en->pairs[2 * en->count] = (uint32_t)start;
        en->pairs[2 * en->count + 1] = (uint32_t)(i - start);
        en->count++;
    }
    *value = en;
    return S_OK;
}

static const void *const CheckerVtbl[] = {
    (void *)QueryInterface, (void *)AddRef, (void *)Release,
    (void *)Checker_LanguageTag, (void *)Checker_Check,
};

/* ---- ISpellCheckerFactory: IsSupported, CreateSpellChecker ---- */

/* "en-US" -> "<dir>/en_US.aff" and ".dic"; 0 if the tag is malformed or has no dictionary. */
static int dict_paths(const WCHAR *tag, char *aff, char *dic, size_t size)
{
    char name[64];
    size_t n = 0;
    if (!tag || !tag[0]) return 0;
    for (; tag[n]; n++) {
        WCHAR ch = tag[n];
        if (n + 1 >= sizeof name) return 0;
        if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) name[n] = (char)ch;
        else if (ch == '-' || ch == '_') name[n] = '_';
        else return 0;
    }
    name[n] = 0;
    const char *dir = getenv("STUB_HUNSPELL_DIR");
    if (!dir || !*dir) dir = "/usr/share/hunspell";
    snprintf(aff, size, "%s/%s.aff", dir, name);
    snprintf(dic, size, "%s/%s.dic", dir, name);
    return access(aff, R_OK) == 0 && access(dic, R_OK) == 0;
}

static HRESULT Factory_IsSupported(Obj *f, const WCHAR *tag, int32_t *value)
{
    char aff[4096], dic[4096];
    (void)f;
    if (!value) return E_POINTER;
    *value = dict_paths(tag, aff, dic, sizeof aff);
    return S_OK;
}

static HRESULT Factory_CreateSpellChecker(Obj *f, const WCHAR *tag, void **value)
{
    char aff[4096], dic[4096];
    (void)f;
    if (!value) return E_POINTER;
    *value = NULL;
    if (!dict_paths(tag, aff, dic, sizeof aff)) return E_INVALIDARG;
    SpellChecker *c = new_obj(sizeof *c, CheckerVtbl, &IID_ISpellChecker, Checker_destroy);
    if (!c) return E_OUTOFMEMORY;
    c->conv = (iconv_t)-1;
    c->tag = wcsdup16(tag);
    c->hun = Hunspell_create(aff, dic);
    if (!c->tag || !c->hun) { Release(&c->h); return E_OUTOFMEMORY; }
    const char *enc = Hunspell_get_dic_encoding(c->hun);
    if (enc && strcasecmp(enc, "UTF-8") != 0) c->conv = iconv_open(enc, "UTF-8");
    *value = c;
    return S_OK;
}

/* get_SupportedLanguages: the program never asks for the list; the slot keeps the layout. */
static HRESULT Factory_SupportedLanguages(Obj *f, void **value)
{
    (void)f;
    if (!value) return E_POINTER;
    *value = NULL;
    return E_NOTIMPL;
}

static const void *const FactoryVtbl[] = {
    (void *)QueryInterface, (void *)AddRef, (void *)Release,
    (void *)Factory_SupportedLanguages, (void *)Factory_IsSupported, (void *)Factory_CreateSpellChecker,
};

/* ---- ole32 exports ---- */

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *iid, void **ppv)
{
    (void)ctx;
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (!clsid || memcmp(clsid, &CLSID_SpellCheckerFactory, sizeof(GUID)) != 0) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    Obj *f = new_obj(sizeof(Obj), FactoryVtbl, &IID_ISpellCheckerFactory, NULL);
    if (!f) return E_OUTOFMEMORY;
    HRESULT hr = QueryInterface(f, iid ? iid : &IID_IUnknown, ppv);
    Release(f);
    return hr;
}

void *CoTaskMemAlloc(size_t size) { return malloc(size); }
void *CoTaskMemRealloc(void *p, size_t size) { return realloc(p, size); }
void CoTaskMemFree(void *p) { free(p); }
HRESULT CoInitialize(void *reserved) { (void)reserved; return S_FALSE; }
HRESULT CoInitializeEx(void *reserved, uint32_t flags) { (void)reserved; (void)flags; return S_FALSE; }
void CoUninitialize(void) {}
