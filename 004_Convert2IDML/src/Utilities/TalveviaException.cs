/*
 * An exception type with Exception's three usual constructors and no added data or behaviour.
 */
using System;

namespace Convert2IDML.Utilities
{
    public class TalveviaException : Exception
    {
        public TalveviaException()
        {
        }

        public TalveviaException(string message)
      : base(message)
        {
        }

        public TalveviaException(string message, Exception inner)
        : base(message, inner)
        {
        }
    }
}
