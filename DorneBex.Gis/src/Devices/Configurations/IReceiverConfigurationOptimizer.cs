using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Configurations;

/// <summary>
/// Facilitates making suggested changes that will alter the way data is collected in some meaningful,
/// if not critical, way.
/// </summary>
public interface IReceiverConfigurationOptimizer
{
	/// <summary>
	/// True when the receiver already matches the suggested settings.
	/// </summary>
	Task<bool> IsOptimallyConfigured(IGnssReceiver receiver);

	/// <summary>
	/// Applies the suggested settings to the receiver.
	/// </summary>
	Task ConfigureOptimally(IGnssReceiver receiver);
}
