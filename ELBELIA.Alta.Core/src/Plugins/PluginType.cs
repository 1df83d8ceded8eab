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
        Service,
        // Names the plugin host (ELBELIA.Plugins) reads the values above under; manifests carry the names above.
        Device = GrainGageAttachment,
        Attachment = GrainGageAttachment,
        Printer = StandAloneDevice,
        Scanner = GrainGage,
        Python = SharedComponent,
        Core = SharedComponent
    }
}
