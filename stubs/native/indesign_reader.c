/* Stand-in for the maker's native IndesignReader.dll (not the real converter).
 * Recognises InDesign and mzjson files by their leading bytes and writes a placeholder
 * <outDir>/<base>.idml or <outDir>/<base>.mzjson; see README.md "Stand-ins (stubs/)".
 * Strings arrive as UTF-16; the progress callbacks get char* strings. */
#include "stub_common.h"

#include <stdlib.h>

STUB_EXPORT double IsValidInDesignFile(const u16char *inputPathFile)
{
    char *p = stub_utf8(inputPathFile);
    double v = p ? stub_indesign_version(p) : 0;
    free(p);
    return v;
}

STUB_EXPORT int IsValidMzjsonFile(const u16char *inputPathFile)
{
    char *p = stub_utf8(inputPathFile);
    int v = p ? stub_is_mzjson(p) : 0;
    free(p);
    return v;
}

STUB_EXPORT void SetProgressCallbacks(stub_percent_cb percent, stub_message_cb message,
                                      const u16char *theId)
{
    stub_set_callbacks16((void *)percent, (void *)message, theId, 0);
}

STUB_EXPORT int ConvertInDesignFile(const u16char *in, const u16char *outDir,
                                    const u16char *licenseId, const u16char *appNameVersion,
                                    int loResMode, int linkLoRes)
{
    return stub_convert16(in, outDir, stub_check_indesign, "indd", ".idml", 1);
}

STUB_EXPORT int ConvertMzjsonFile(const u16char *in, const u16char *outDir,
                                  const u16char *licenseId, const u16char *appNameVersion,
                                  int loResMode, int linkLoRes)
{
    return stub_convert16(in, outDir, stub_is_mzjson, "mzjson", ".idml", 1);
}

STUB_EXPORT int ConvertInDesignFileToMzjson(const u16char *in, const u16char *outDir,
                                            const u16char *licenseId,
                                            const u16char *appNameVersion, int loResMode,
                                            int linkLoRes)
{
    return stub_convert16(in, outDir, stub_check_indesign, "indd", ".mzjson", 1);
}

STUB_EXPORT int ConvertPdfFileToMzjson(const u16char *in, const u16char *outDir,
                                       const u16char *licenseId, const u16char *appNameVersion,
                                       int loResMode, int linkLoRes)
{
    return stub_convert_pdf16(in, outDir, ".mzjson");
}

STUB_EXPORT int ConvertQuarkFileToMzjson(const u16char *in, const u16char *outDir,
                                         const u16char *licenseId,
                                         const u16char *appNameVersion, int loResMode,
                                         int linkLoRes, int allLayouts)
{
    return stub_convert_quark16(in, outDir, ".mzjson", allLayouts);
}

STUB_EXPORT int ConvertMsPublisherFileToMzjson(const u16char *in, const u16char *outDir,
                                               const u16char *licenseId,
                                               const u16char *appNameVersion, int loResMode,
                                               int linkLoRes)
{
    return stub_convert16(in, outDir, stub_is_ole2, "pub", ".mzjson", 1);
}

STUB_EXPORT int ConvertAffinityFileToMzjson(const u16char *in, const u16char *outDir,
                                            const u16char *licenseId,
                                            const u16char *appNameVersion, int loResMode,
                                            int linkLoRes)
{
    return stub_convert16(in, outDir, stub_is_affinity, "affinity", ".mzjson", 1);
}
