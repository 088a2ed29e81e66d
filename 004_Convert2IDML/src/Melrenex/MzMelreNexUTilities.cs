/*
 * Declares an empty utility class with only a parameterless constructor.
 */
namespace Convert2IDML.Melrenex
{
    public class MzMelreNexUtilities
    {
        public MzMelreNexUtilities()
        {
        }
    }
}
