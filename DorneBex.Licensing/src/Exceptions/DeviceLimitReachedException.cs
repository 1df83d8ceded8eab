/*
 * An InvalidOperationException that also carries the LicenseAssignment involved, so a handler can
 * read it; the inner exception is null when omitted.
 */
using System;
using DorneBex.Licensing.Model;

namespace DorneBex.Licensing.Exceptions;

public class DeviceLimitReachedException : InvalidOperationException
{
    public DeviceLimitReachedException(string message, LicenseAssignment licenseAssignment, Exception innerException = default) : base(message, innerException)
    {
        LicenseAssignment = licenseAssignment;
    }

    public LicenseAssignment LicenseAssignment { get; }
}
