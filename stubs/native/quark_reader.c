/* Stand-in for the maker's native QuarkReader.dll (not the real converter).
 * Recognises QuarkXPress files ("MMXPR"/"IIXPR" at offset 2) and writes a placeholder
 * <outDir>/<base>.idml. Stand-in test format: byte 8 is the major version, byte 9 the layout
 * count (0 or absent = 1, at most 9). With allLayouts != 0 and n > 1 layouts it writes
 * <base>.idml (layout 1) plus <base>[2].idml ... <base>[n].idml; with allLayouts == 0 only
 * <base>.idml. Strings arrive as UTF-16, and, as the callers' callback delegates declare
 * CharSet.Unicode, the progress callbacks get UTF-16 strings too. See README.md. */
#include "stub_common.h"

#include <stdlib.h>

STUB_EXPORT double IsValidQuarkFile(const u16char *inputPathFile)
{
    char *p = stub_utf8(inputPathFile);
    double v = p ? stub_quark_version(p) : 0;
    free(p);
    return v;
}

/* The document's version (0 when the file is not a QuarkXPress file). */
STUB_EXPORT double FileVersion(const u16char *inputPathFile)
{
    return IsValidQuarkFile(inputPathFile);
}

STUB_EXPORT void SetProgressCallbacks(stub_percent_cb16 percent, stub_message_cb16 message,
                                      const u16char *theId)
{
    stub_set_callbacks16((void *)percent, (void *)message, theId, 1);
}

STUB_EXPORT int ConvertQuarkFile(const u16char *in, const u16char *outDir,
                                 const u16char *licenseId, const u16char *appNameVersion,
                                 int loResMode, int linkLoRes, int allLayouts)
{
    return stub_convert_quark16(in, outDir, ".idml", allLayouts);
}
