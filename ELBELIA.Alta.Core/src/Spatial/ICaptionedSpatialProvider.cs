/*
 * A spatial provider that can also return a caption string.
 */
namespace ELBELIA.Alta.Spatial
{
    public interface ICaptionedSpatialProvider : ISpatialProvider
    {
        string GetCaption();
    }

}
