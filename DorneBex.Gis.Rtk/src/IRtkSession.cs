namespace DorneBex.Gis.Rtk;

/// <summary>
/// A connection to the RTK correction service whose NTRIP state changes are reported through
/// <see cref="RtkSessionStateChangedEventArgs"/>.
/// </summary>
public interface IRtkSession
{
}
