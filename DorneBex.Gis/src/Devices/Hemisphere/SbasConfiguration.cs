/*
 * Shows and changes which SBAS network a Hemisphere receiver uses, through the single
 * SbasParameter this configuration owns. Refresh copies the receiver's current mode into that
 * parameter, and Save writes the chosen mode back. Both methods cast the receiver to
 * HemisphereReceiver, so any other receiver type throws InvalidCastException.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Ublox;
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// The SBAS network the receiver tracks, read from and written to the receiver through
/// <see cref="HemisphereReceiver.SbasCorrectionMode"/> and <see cref="HemisphereReceiver.ConfigureSbasCorrectionMode"/>.
/// </summary>
internal class SbasConfiguration : ReceiverConfiguration
{
    public SbasConfiguration() : base(HemisphereConfigurations.SBAS)
    {
        DisplayName = Resources.SBAS;
        Description = Resources.SBASDescription;
        Parameter = new SbasParameter(this);
        Parameters.Add(Parameter);
    }

    public SbasParameter Parameter { get; }

    public override Task Refresh(IGnssReceiver receiver)
    {
        // Selects the receiver's current SBAS mode in the parameter; the value is read
        // synchronously, so the task is already complete.
        Parameter.Select(((HemisphereReceiver)receiver).SbasCorrectionMode);
        return Task.CompletedTask;
    }

    public override async Task Save(IGnssReceiver receiver)
    {
        // Nothing is sent when no item is chosen or the chosen item is not an SBAS value.
        if (Parameter.SelectedItem?.Item is SBAS mode)
        {
            await ((HemisphereReceiver)receiver).ConfigureSbasCorrectionMode(mode).ConfigureAwait(false);
        }
    }
}
