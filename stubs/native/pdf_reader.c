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
    stub_set_callbacks16((void *)percent, (void *)message, theId, 0);
}

STUB_EXPORT int ConvertPdfFile(const u16char *in, const u16char *outDir, const u16char *licenseId,
                               const u16char *appNameVersion, int loResMode, int linkLoRes)
{
    return stub_convert_pdf16(in, outDir, ".idml");
}
