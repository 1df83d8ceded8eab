namespace ELBELIA.Devices;

/// <summary>
/// Describes behavior for devices which support Weight and Trip
/// </summary>
public interface IWeightTripDevice : IHMGrainGage
{
	/// <summary>
	/// Gets the current configured grain weight trip threshold
	/// </summary>
	double TripWeightThreshold { get; }
}
