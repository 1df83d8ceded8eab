/*
 * Serializable exception for missing settings; its constructors pass message and inner exception
 * straight to Exception.
 */
using System;

namespace ELBELIA.Devices;

[Serializable]
public class MissingSettingsException : Exception
{
    public MissingSettingsException()
    {
    }

    public MissingSettingsException(string message) : base(message)
    {
    }

    public MissingSettingsException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
