/*
 * Keeps one application reference in a static field shared by every instance. The constructor and
 * ForceApplicationUpdate overwrite it freely, while the Current setter refuses a second non-null
 * value.
 */
using System;

namespace DorneBex.Mvvm;

public class Mvvm
{
    private static IApplication? _application;

    public Mvvm(IApplication application)
    {
        _application = application;
    }

    public static IApplication Current
    {
        get => _application!;
        set
        {
            if (_application is not null && value is not null)
            {
                throw new InvalidOperationException("Application has been set previously");
            }
            _application = value;
        }
    }

    /// <summary>
    /// Reads the shared static field, so it throws if no application has been set yet.
    /// </summary>
    public bool IsMainThread => _application!.IsMainThread;

    public static void ForceApplicationUpdate(IApplication current)
    {
        _application = current;
    }
}
