/*
 * Exports a map to a file path asynchronously; Cancel stops it and ProgressChanged reports
 * progress.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Map;

public interface IMapExporter
{
    void Cancel();

    Task Export(string filepath);

    event EventHandler<ProgressChangedEventArgs>? ProgressChanged;
}
