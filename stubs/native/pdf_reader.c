/* Stand-in for the maker's native PdfReader.dll (not the real converter).
 * Recognises "%PDF-" files, refuses encrypted ones (-2) and writes a placeholder
 * <outDir>/<base>.idml; see README.md "Stand-ins (stubs/)". Strings arrive as UTF-16; the
 * progress callbacks get char* strings. */
#include "stub_common.h"

#include <stdlib.h>

STUB_EXPORT int IsValidPdfFile(const u16char *inputPathFile)
{
    char *p = stub_utf8(inputPathFile);
    int v = p ? stub_pdf_version(p) : 0;
    free(p);
    return v;
}

STUB_EXPORT void SetProgressCallbacks(stub_percent_cb percent, stub_message_cb message,
                                      const u16char *theId)
{
    char *id = stub_utf8(theId);
    stub_set_callbacks((void *)percent, (void *)message, id, 0);
    free(id);
}

STUB_EXPORT int ConvertPdfFile(const u16char *in, const u16char *outDir, const u16char *licenseId,
                               const u16char *appNameVersion, int loResMode, int linkLoRes)
{
    char *p = stub_utf8(in);
    int locked = p && stub_check_pdf(p) && stub_pdf_encrypted(p);
    free(p);
    if (locked) {
        stub_progress(100, "This PDF document is password protected");
        return STUB_PASSWORD_PDF;
    }
    return stub_convert16(in, outDir, stub_check_pdf, "pdf", ".idml", 1);
}
