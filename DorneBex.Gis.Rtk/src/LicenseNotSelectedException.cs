/*
 * Message-only exception thrown when activation fails or when refreshing finds no active license.
 */
using System;

namespace DorneBex.Gis.Rtk;

public class LicenseNotSelectedException: Exception
{
    public LicenseNotSelectedException(string message) : base(message)
    {
    }
}
