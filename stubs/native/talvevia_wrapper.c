/* Stand-in for the maker's native TalveviaDLLWrapper.dll (not the real converter), used by
 * 001_CydaRex's TalveviaIdReader. Strings arrive as ANSI char* (UTF-8 here), callback strings
 * are char*. Recognises InDesign files by their header and writes a placeholder
 * <outDir>/<base>.idml; see README.md "Stand-ins (stubs/)". */
#include "stub_common.h"

STUB_EXPORT void SetProgressCallbacks(stub_percent_cb percent, stub_message_cb message,
                                      const char *theId)
{
    stub_set_callbacks((void *)percent, (void *)message, theId, 0);
}

STUB_EXPORT int ConvertInDesignFile(const char *inputPathFile, const char *outputPath)
{
    return stub_convert(inputPathFile, outputPath, stub_check_indesign, "indd", ".idml", 1);
}
