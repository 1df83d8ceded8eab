/*
 * Message-only exception thrown when the account has no RTK assignments at all.
 */
using System;

namespace DorneBex.Gis.Rtk;

public class NoLicenseAssignmentsException : Exception
{
    public NoLicenseAssignmentsException(string message) : base(message)
    {
    }
}
