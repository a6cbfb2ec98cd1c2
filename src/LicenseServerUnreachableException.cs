using System;

namespace DW2WIN
{
    /// <summary>
    /// Raised when the license server cannot be reached. Distinct from a
    /// license-key <i>denial</i>: the key may well be valid; the validation
    /// could simply not be completed. The message is that of the innermost
    /// exception.
    /// </summary>
    public class LicenseServerUnreachableException : Exception
    {
        /// <summary>
        /// Uses the innermost exception's message; with a null inner exception the base Exception
        /// message is used.
        /// </summary>
        public LicenseServerUnreachableException(Exception innerException)
            : base(innerException?.GetBaseException().Message, innerException) { }
    }
}
