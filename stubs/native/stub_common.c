/* Stand-in for the maker's native reader libraries (not the real converters).
 * Shared helpers; see stub_common.h. The IDML written here is a real zip (stored entries) with
 * the `mimetype` entry first, META-INF/container.xml and a placeholder designmap.xml: a minimal
 * package, not a converted document. */
#include "stub_common.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* ---- progress callbacks ---- */

static void *g_percent;
static void *g_message;
static char *g_id;
static u16char *g_id16;
static int g_wide;

static u16char *utf16_of(const char *s)
{
    /* UTF-8 to UTF-16 (BMP and surrogate pairs). */
    size_t n = strlen(s), k = 0;
    u16char *out = malloc((n + 1) * sizeof(u16char));
    const unsigned char *p = (const unsigned char *)s;
    if (!out) return NULL;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) {
            c = ((c & 0x07) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F);
            p += 3;
        } else if (c >= 0xE0 && p[0] && p[1]) {
            c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F);
            p += 2;
        } else if (c >= 0xC0 && p[0]) {
            c = ((c & 0x1F) << 6) | (p[0] & 0x3F);
            p += 1;
        }
        if (c >= 0x10000) {
            c -= 0x10000;
            out[k++] = (u16char)(0xD800 | (c >> 10));
            out[k++] = (u16char)(0xDC00 | (c & 0x3FF));
        } else {
            out[k++] = (u16char)c;
        }
    }
    out[k] = 0;
    return out;
}

char *stub_utf8(const u16char *s)
{
    size_t n = 0, k = 0;
    char *out;
    if (!s) return NULL;
    while (s[n]) n++;
    out = malloc(n * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) {
            out[k++] = (char)c;
        } else if (c < 0x800) {
            out[k++] = (char)(0xC0 | (c >> 6));
            out[k++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[k++] = (char)(0xE0 | (c >> 12));
            out[k++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[k++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[k++] = (char)(0xF0 | (c >> 18));
            out[k++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[k++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[k++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[k] = 0;
    return out;
}

void stub_set_callbacks(void *percent, void *message, const char *id, int wideStrings)
{
    free(g_id);
    free(g_id16);
    g_percent = percent;
    g_message = message;
    g_wide = wideStrings;
    if (!id) id = "";
    g_id = malloc(strlen(id) + 1);
    if (g_id) strcpy(g_id, id);
    g_id16 = g_id ? utf16_of(g_id) : NULL;
}

void stub_set_callbacks16(void *percent, void *message, const u16char *id, int wideStrings)
{
    char *id8 = stub_utf8(id);
    stub_set_callbacks(percent, message, id8, wideStrings);
    free(id8);
}

void stub_progress(int percent, const char *message)
{
    if (g_wide) {
        u16char *msg = utf16_of(message);
        if (g_percent) ((stub_percent_cb16)g_percent)(percent, g_id16);
        if (g_message && msg) ((stub_message_cb16)g_message)(msg, g_id16);
        free(msg);
    } else {
        if (g_percent) ((stub_percent_cb)g_percent)(percent, g_id);
        if (g_message) ((stub_message_cb)g_message)(message, g_id);
    }
}

/* ---- recognition ---- */

static int read_head(const char *path, unsigned char *buf, int n)
{
    FILE *f;
    int got;
    if (!path || !*path) return -1;
    f = fopen(path, "rb");
    if (!f) return -1;
    got = (int)fread(buf, 1, (size_t)n, f);
    fclose(f);
    return got;
}

static const unsigned char INDESIGN_GUID[16] = {
    0x06, 0x06, 0xED, 0xF5, 0xD8, 0x1D, 0x46, 0xE5, 0xBD, 0x31, 0xEF, 0xE7, 0xFE, 0x74, 0xB7, 0x1D};

double stub_indesign_version(const char *path)
{
    unsigned char h[25];
    int n = read_head(path, h, sizeof h);
    if (n < 24 || memcmp(h, INDESIGN_GUID, 16) != 0 || memcmp(h + 16, "DOCUMENT", 8) != 0)
        return 0;
    /* Stand-in rule: the byte after "DOCUMENT" is the major version; absent or 0 means 1. */
    return (n > 24 && h[24] > 0) ? (double)h[24] : 1.0;
}

int stub_pdf_version(const char *path)
{
    unsigned char h[16];
    int n = read_head(path, h, sizeof h), v = 100;
    if (n < 5 || memcmp(h, "%PDF-", 5) != 0) return 0;
    /* "%PDF-1.7" gives 170, "%PDF-2.0" 200; an unreadable number counts as 1.0. */
    if (n >= 8 && h[5] >= '0' && h[5] <= '9' && h[6] == '.' && h[7] >= '0' && h[7] <= '9') {
        v = (h[5] - '0') * 100 + (h[7] - '0') * 10;
        if (n >= 9 && h[8] >= '0' && h[8] <= '9') v += h[8] - '0';
        if (v == 0) v = 100;
    }
    return v;
}

int stub_pdf_encrypted(const char *path)
{
    static const char key[] = "/Encrypt";
    size_t k = 0;
    int c, found = 0;
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    while (!found && (c = fgetc(f)) != EOF) {
        if (c == key[k]) {
            if (++k == sizeof key - 1) found = 1;
        } else {
            k = (c == key[0]) ? 1 : 0;
        }
    }
    fclose(f);
    return found;
}

/* QuarkXPress: 2 bytes, then "MMXPR" or "IIXPR" (byte order) and one more format byte.
 * Stand-in rules: byte 8 is the major version (absent or 0 means 1), byte 9 the layout count
 * (absent or 0 means 1, at most 9). */
static int quark_head(const char *path, unsigned char *h)
{
    int n = read_head(path, h, 10);
    if (n < 8 || (memcmp(h + 2, "MMXPR", 5) != 0 && memcmp(h + 2, "IIXPR", 5) != 0)) return 0;
    return n;
}

double stub_quark_version(const char *path)
{
    unsigned char h[10];
    int n = quark_head(path, h);
    if (!n) return 0;
    return (n > 8 && h[8] > 0) ? (double)h[8] : 1.0;
}

int stub_quark_layouts(const char *path)
{
    unsigned char h[10];
    int n = quark_head(path, h);
    if (!n) return 0;
    if (n < 10 || h[9] == 0) return 1;
    return h[9] > 9 ? 9 : h[9];
}

int stub_is_ole2(const char *path)
{
    static const unsigned char ole2[8] = {0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1};
    unsigned char h[8];
    return read_head(path, h, 8) == 8 && memcmp(h, ole2, 8) == 0;
}

int stub_is_affinity(const char *path)
{
    static const unsigned char magic[4] = {0x00, 0xFF, 0x4B, 0x41};
    unsigned char h[4];
    return read_head(path, h, 4) == 4 && memcmp(h, magic, 4) == 0;
}

/* A JSON object: after an optional UTF-8 BOM and white space the file starts with '{', and its
 * last non-blank byte is '}'. */
int stub_is_mzjson(const char *path)
{
    FILE *f;
    int c, first = 0, last = 0;
    long pos = 0;
    if (!path || !*path || !(f = fopen(path, "rb"))) return 0;
    while ((c = fgetc(f)) != EOF) {
        if (pos++ < 3 && (c == 0xEF || c == 0xBB || c == 0xBF) && !first) continue;
        if (c == ' ' || c == '\t' || c == '\r' || c == '\n') continue;
        if (!first) first = c;
        last = c;
    }
    fclose(f);
    return first == '{' && last == '}';
}

int stub_check_indesign(const char *path) { return stub_indesign_version(path) >= 1; }
int stub_check_pdf(const char *path) { return stub_pdf_version(path) > 0; }
int stub_check_quark(const char *path) { return stub_quark_version(path) >= 1; }

/* ---- outputs ---- */

static uint32_t crc32_of(const unsigned char *p, size_t n)
{
    uint32_t c = 0xFFFFFFFFu;
    for (size_t i = 0; i < n; i++) {
        c ^= p[i];
        for (int b = 0; b < 8; b++) c = (c >> 1) ^ (0xEDB88320u & (0u - (c & 1u)));
    }
    return ~c;
}

static void put16(FILE *f, unsigned v) { fputc(v & 0xFF, f); fputc((v >> 8) & 0xFF, f); }
static void put32(FILE *f, uint32_t v) { put16(f, v & 0xFFFF); put16(f, v >> 16); }

struct zip_entry { const char *name; const char *data; uint32_t crc, size, offset; };

/* A zip of stored (uncompressed) entries, dated 1980-01-01. */
static int write_zip(FILE *f, struct zip_entry *e, int count)
{
    long cd;
    uint32_t cdSize;
    for (int i = 0; i < count; i++) {
        e[i].size = (uint32_t)strlen(e[i].data);
        e[i].crc = crc32_of((const unsigned char *)e[i].data, e[i].size);
        e[i].offset = (uint32_t)ftell(f);
        put32(f, 0x04034b50); put16(f, 10); put16(f, 0); put16(f, 0); put16(f, 0); put16(f, 0x21);
        put32(f, e[i].crc); put32(f, e[i].size); put32(f, e[i].size);
        put16(f, (unsigned)strlen(e[i].name)); put16(f, 0);
        fputs(e[i].name, f);
        fwrite(e[i].data, 1, e[i].size, f);
    }
    cd = ftell(f);
    for (int i = 0; i < count; i++) {
        put32(f, 0x02014b50); put16(f, 20); put16(f, 10); put16(f, 0); put16(f, 0); put16(f, 0);
        put16(f, 0x21); put32(f, e[i].crc); put32(f, e[i].size); put32(f, e[i].size);
        put16(f, (unsigned)strlen(e[i].name)); put16(f, 0); put16(f, 0); put16(f, 0); put16(f, 0);
        put32(f, 0); put32(f, e[i].offset);
        fputs(e[i].name, f);
    }
    cdSize = (uint32_t)(ftell(f) - cd);
    put32(f, 0x06054b50); put16(f, 0); put16(f, 0); put16(f, (unsigned)count);
    put16(f, (unsigned)count); put32(f, cdSize); put32(f, (uint32_t)cd); put16(f, 0);
    return ferror(f) ? -1 : 0;
}

/* Copies s escaped for XML attributes (xml != 0) or JSON strings. */
static char *escaped(const char *s, int xml)
{
    size_t n = strlen(s), k = 0;
    char *out = malloc(n * 6 + 1);
    if (!out) return NULL;
    for (const unsigned char *p = (const unsigned char *)s; *p; p++) {
        const char *rep = NULL;
        char buf[8];
        if (xml) {
            if (*p == '&') rep = "&amp;";
            else if (*p == '<') rep = "&lt;";
            else if (*p == '>') rep = "&gt;";
            else if (*p == '"') rep = "&quot;";
        } else if (*p == '"' || *p == '\\') {
            buf[0] = '\\'; buf[1] = (char)*p; buf[2] = 0; rep = buf;
        } else if (*p < 0x20) {
            snprintf(buf, sizeof buf, "\\u%04x", *p); rep = buf;
        }
        if (rep) { size_t r = strlen(rep); memcpy(out + k, rep, r); k += r; }
        else out[k++] = (char)*p;
    }
    out[k] = 0;
    return out;
}

static const char CONTAINER_XML[] =
    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n"
    "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">\n"
    "<rootfiles><rootfile full-path=\"designmap.xml\" media-type=\"text/xml\"/></rootfiles>\n"
    "</container>\n";

int stub_write_output(const char *in, const char *outDir, const char *suffix, const char *ext,
                      const char *sourceFormat)
{
    const char *name = strrchr(in, '/');
    const char *dot;
    char *base, *path, *esc, *body;
    size_t baseLen, dirLen;
    FILE *f;
    int rc = STUB_OK;

    if (!outDir || !*outDir) return STUB_CANNOT_CREATE_OUTPUT;
    name = name ? name + 1 : in;
    dot = strrchr(name, '.');
    baseLen = (dot && dot != name) ? (size_t)(dot - name) : strlen(name);
    base = malloc(baseLen + strlen(suffix) + 1);
    dirLen = strlen(outDir);
    path = malloc(dirLen + baseLen + strlen(suffix) + strlen(ext) + 2);
    if (!base || !path) { free(base); free(path); return STUB_CANNOT_CREATE_OUTPUT; }
    memcpy(base, name, baseLen);
    strcpy(base + baseLen, suffix);
    sprintf(path, "%s%s%s%s", outDir, outDir[dirLen - 1] == '/' ? "" : "/", base, ext);

    f = fopen(path, "wb");
    esc = escaped(base, strcmp(ext, ".idml") == 0);
    body = esc ? malloc(strlen(esc) + strlen(sourceFormat) + 512) : NULL;
    if (!f || !body) {
        rc = STUB_CANNOT_CREATE_OUTPUT;
    } else if (strcmp(ext, ".idml") == 0) {
        struct zip_entry e[3] = {
            {"mimetype", "application/vnd.adobe.indesign-idml-package", 0, 0, 0},
            {"META-INF/container.xml", CONTAINER_XML, 0, 0, 0},
            {"designmap.xml", body, 0, 0, 0}};
        sprintf(body,
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n"
                "<!-- Placeholder written by a native reader stand-in; source format: %s -->\n"
                "<Document xmlns:idPkg=\"http://ns.adobe.com/AdobeInDesign/idml/1.0/packaging\""
                " DOMVersion=\"8.0\" Self=\"d\" Name=\"%s.idml\"/>\n",
                sourceFormat, esc);
        if (write_zip(f, e, 3) != 0) rc = STUB_CANNOT_CREATE_OUTPUT;
    } else {
        sprintf(body, "{\"placeholder\":true,\"sourceFormat\":\"%s\",\"name\":\"%s\"}\n",
                sourceFormat, esc);
        if (fputs(body, f) < 0) rc = STUB_CANNOT_CREATE_OUTPUT;
    }
    if (f && fclose(f) != 0) rc = STUB_CANNOT_CREATE_OUTPUT;
    if (rc != STUB_OK && f) remove(path);
    free(body);
    free(esc);
    free(base);
    free(path);
    return rc;
}

int stub_convert(const char *in, const char *outDir, stub_check check, const char *sourceFormat,
                 const char *ext, int layouts)
{
    char msg[64];
    int rc;
    stub_progress(0, "Opening document");
    if (!in || !check(in)) {
        stub_progress(100, "Not a recognised document");
        return STUB_NOT_RECOGNISED;
    }
    stub_progress(30, "Reading document");
    for (int i = 1; i <= layouts; i++) {
        char suffix[16] = "";
        if (i > 1) snprintf(suffix, sizeof suffix, "[%d]", i);
        snprintf(msg, sizeof msg, "Writing layout %d of %d", i, layouts);
        stub_progress(30 + 60 * i / layouts, msg);
        rc = stub_write_output(in, outDir, suffix, ext, sourceFormat);
        if (rc != STUB_OK) {
            stub_progress(100, "Cannot create the output file");
            return rc;
        }
    }
    stub_progress(100, "Conversion complete");
    return STUB_OK;
}

int stub_convert16(const u16char *in, const u16char *outDir, stub_check check,
                   const char *sourceFormat, const char *ext, int layouts)
{
    char *a = stub_utf8(in), *b = stub_utf8(outDir);
    int rc = stub_convert(a, b, check, sourceFormat, ext, layouts);
    free(a);
    free(b);
    return rc;
}

int stub_convert_pdf16(const u16char *in, const u16char *outDir, const char *ext)
{
    char *p = stub_utf8(in);
    int locked = p && stub_check_pdf(p) && stub_pdf_encrypted(p);
    free(p);
    if (locked) {
        stub_progress(100, "This PDF document is password protected");
        return STUB_PASSWORD_PDF;
    }
    return stub_convert16(in, outDir, stub_check_pdf, "pdf", ext, 1);
}

int stub_convert_quark16(const u16char *in, const u16char *outDir, const char *ext,
                         int allLayouts)
{
    char *p = stub_utf8(in);
    int layouts = (p && allLayouts) ? stub_quark_layouts(p) : 1;
    free(p);
    return stub_convert16(in, outDir, stub_check_quark, "qxp", ext, layouts > 0 ? layouts : 1);
}
