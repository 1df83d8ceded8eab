/*
 * Exception deriving directly from Exception that also exposes, read-only, the signed-in email
 * given at construction.
 */
using System;

namespace DorneBex.Licensing.Exceptions
{
    public class LicenseAccountMismatchException : Exception
    {
        public string SignedInEmail { get; }

        public LicenseAccountMismatchException(string signedInEmail, string message) : base(message)
        {
            SignedInEmail = signedInEmail;
        }
    }
}
