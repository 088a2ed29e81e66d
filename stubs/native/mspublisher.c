/* Stand-in for the maker's native MsPublisher.dll (not the real converter).
 * Recognises OLE2 compound files (D0 CF 11 E0 A1 B1 1A E1) and writes a placeholder
 * <outDir>/<base>.idml; see README.md "Stand-ins (stubs/)". Strings arrive as UTF-16; the
 * progress callbacks get char* strings. */
#include "stub_common.h"

#include <stdlib.h>

/* 0 for a Publisher (OLE2) file, -1 otherwise: the callers accept >= 0. */
STUB_EXPORT int IsValidMsPublisherFile(const u16char *inputPathFile)
{
    char *p = stub_utf8(inputPathFile);
    int ok = p && stub_is_ole2(p);
    free(p);
    return ok ? 0 : STUB_NOT_RECOGNISED;
}

STUB_EXPORT void SetProgressCallbacks(stub_percent_cb percent, stub_message_cb message,
                                      const u16char *theId)
{
    stub_set_callbacks16((void *)percent, (void *)message, theId, 0);
}

STUB_EXPORT int ConvertMsPublisherFile(const u16char *in, const u16char *outDir,
                                       const u16char *licenseId, const u16char *appNameVersion,
                                       int loResMode, int linkLoRes)
{
    return stub_convert16(in, outDir, stub_is_ole2, "pub", ".idml", 1);
}
