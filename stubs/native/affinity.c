/* Stand-in for the maker's native Affinity.dll (not the real converter).
 * Recognises files starting 00 FF 4B 41 and writes a placeholder <outDir>/<base>.idml; see
 * README.md "Stand-ins (stubs/)". Strings arrive as UTF-16; the progress callbacks get char*
 * strings. */
#include "stub_common.h"

#include <stdlib.h>

/* 0 for an Affinity file, -1 otherwise: the callers accept >= 0. */
STUB_EXPORT int IsValidAffinityFile(const u16char *inputPathFile)
{
    char *p = stub_utf8(inputPathFile);
    int ok = p && stub_is_affinity(p);
    free(p);
    return ok ? 0 : STUB_NOT_RECOGNISED;
}

STUB_EXPORT void SetProgressCallbacks(stub_percent_cb percent, stub_message_cb message,
                                      const u16char *theId)
{
    stub_set_callbacks16((void *)percent, (void *)message, theId, 0);
}

STUB_EXPORT int ConvertAffinityFile(const u16char *in, const u16char *outDir,
                                    const u16char *licenseId, const u16char *appNameVersion,
                                    int loResMode, int linkLoRes)
{
    return stub_convert16(in, outDir, stub_is_affinity, "affinity", ".idml", 1);
}
