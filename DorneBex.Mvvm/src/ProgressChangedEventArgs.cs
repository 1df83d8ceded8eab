/*
 * Event payload carrying one Progress value, fixed at construction.
 */
using System;

namespace DorneBex.Mvvm;

public class ProgressChangedEventArgs : EventArgs
{
    public ProgressChangedEventArgs(Progress progress)
    {
        Progress = progress;
    }

    public Progress Progress { get; }
}
