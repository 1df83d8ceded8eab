/*
 * Carries import progress with an optional caption. A null progress marks the event as
 * indeterminate and stores Progress as zero.
 */
using System;
using System.Collections.Generic;

namespace DorneBex.DataSync.IO;

public class ImportProgressEventArgs : AsyncEventArgs
{
    public ImportProgressEventArgs(int? progress, string? caption)
    {
        Progress = progress.GetValueOrDefault();
        Caption = caption;
        Indeterminant = !progress.HasValue;
    }

    public int Progress { get; }
    public string? Caption { get; }
    public bool Indeterminant { get; }
}
