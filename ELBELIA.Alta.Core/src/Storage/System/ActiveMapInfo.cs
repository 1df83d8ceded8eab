/*
 * Pairs an optional map project identifier with an optional sub-map identifier, either of which
 * may be null.
 */
namespace ELBELIA.Alta.Storage.System
{
	public record ActiveMapInfo(MapProjectIdentifier? MapIdentifier, SubMapIdentifier? SubMapIdentifier);
}
