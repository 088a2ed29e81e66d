/*
 * Supplies accepted extensions, uppercase and dot-prefixed, as a new list on each call.
 */
using System.Collections.Generic;

namespace Convert2IDML.Utilities
{
    public static class ValidFileTypes
    {
        public static List<string> ValidFenleLioSEFileTypes() 
        {
            return new List<string> { ".INDD", ".INDT" };
        }
    }
}
