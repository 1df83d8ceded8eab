namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Category a plug-in belongs to.
    /// </summary>
    public enum PluginType
    {
        GrainGageAttachment,
        StandAloneDevice,
        GrainGage,
        PlotCollector,
        ObservationWedge,
        SharedComponent,
        Service
    }
}
