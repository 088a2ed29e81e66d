/* Stand-in for the maker's native reader libraries (not the real converters).
 * Shared helpers of the stand-ins in stubs/native: file recognition by leading bytes, progress
 * callbacks, and the placeholder outputs (<outDir>/<base>.idml as a minimal IDML zip, or
 * <outDir>/<base>.mzjson as a small JSON object). The recognition rules are listed in README.md,
 * "Stand-ins (stubs/)". */
#ifndef STUB_COMMON_H
#define STUB_COMMON_H

#include <stdint.h>

#define STUB_EXPORT __attribute__((visibility("default")))

/* Result codes the callers read (README.md, "Stand-ins (stubs/)"). */
#define STUB_OK 0
#define STUB_PASSWORD_PDF (-2)
#define STUB_NOT_RECOGNISED (-1)
#define STUB_CANNOT_CREATE_OUTPUT (-7)

typedef uint16_t u16char; /* UTF-16 code unit (char16_t), as StringToHGlobalUni writes it */

/* Progress callbacks: narrow (char*) strings, or UTF-16 strings (QuarkReader). */
typedef void (*stub_percent_cb)(int percentComplete, const char *fileTrackingId);
typedef void (*stub_message_cb)(const char *statusMessage, const char *fileTrackingId);
typedef void (*stub_percent_cb16)(int percentComplete, const u16char *fileTrackingId);
typedef void (*stub_message_cb16)(const u16char *statusMessage, const u16char *fileTrackingId);

/* The id is copied, so the caller may free its buffer after registering. */
void stub_set_callbacks(void *percent, void *message, const char *id, int wideStrings);
/* The same, for an id that arrives as UTF-16. */
void stub_set_callbacks16(void *percent, void *message, const u16char *id, int wideStrings);
void stub_progress(int percent, const char *message);

/* UTF-16 to a malloc'd UTF-8 string (NULL for NULL). */
char *stub_utf8(const u16char *s);

/* Recognition; each returns 0 when the file is not of that kind (or cannot be read). */
double stub_indesign_version(const char *path);
int stub_pdf_version(const char *path);      /* version x100, e.g. 170 for %PDF-1.7 */
int stub_pdf_encrypted(const char *path);    /* the file holds an /Encrypt entry */
double stub_quark_version(const char *path);
int stub_quark_layouts(const char *path);    /* >= 1 for a Quark file */
int stub_is_ole2(const char *path);
int stub_is_affinity(const char *path);
int stub_is_mzjson(const char *path);

/* Writes <outDir>/<base><suffix><ext> for input path `in`; ext is ".idml" or ".mzjson".
 * Returns STUB_OK or STUB_CANNOT_CREATE_OUTPUT. */
int stub_write_output(const char *in, const char *outDir, const char *suffix, const char *ext,
                      const char *sourceFormat);

/* One whole conversion: recognise (check != 0), report progress, write `layouts` outputs
 * (<base>.ext, then <base>[2].ext ... <base>[n].ext). */
typedef int (*stub_check)(const char *path);
int stub_convert(const char *in, const char *outDir, stub_check check, const char *sourceFormat,
                 const char *ext, int layouts);
int stub_convert16(const u16char *in, const u16char *outDir, stub_check check,
                   const char *sourceFormat, const char *ext, int layouts);

/* PDF: an encrypted file is refused with STUB_PASSWORD_PDF. Quark: with allLayouts != 0 every
 * layout the file holds is written, else only the first. */
int stub_convert_pdf16(const u16char *in, const u16char *outDir, const char *ext);
int stub_convert_quark16(const u16char *in, const u16char *outDir, const char *ext,
                         int allLayouts);

/* Adapters so the version checks fit stub_check. */
int stub_check_indesign(const char *path);
int stub_check_pdf(const char *path);
int stub_check_quark(const char *path);

#endif
