// Stand-in for Microsoft.Datasync.Client (not served): how a DatasyncClient reaches its service and keeps its offline tables.
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Serialization;

namespace Microsoft.Datasync.Client;

public class DatasyncClientOptions
{
    /// <summary>
    /// Where offline tables are kept.
    /// </summary>
    public AbstractOfflineStore? OfflineStore { get; set; }

    /// <summary>
    /// HTTP handlers in the order requests pass through them; each delegating handler is chained to the next.
    /// </summary>
    public IEnumerable<HttpMessageHandler>? HttpPipeline { get; set; }

    public DatasyncSerializerSettings? SerializerSettings { get; set; }

    /// <summary>
    /// Identifies this installation of the app; kept with the options.
    /// </summary>
    public string? InstallationId { get; set; }
}
