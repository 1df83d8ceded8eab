/*
 * NTRIP configuration exposing one event for a preview button press.
 */
namespace DorneBex.Gis.Ntrip;

public interface INtripConfiguration
{
    event EventHandler<AsyncHandledEventArgs>? PreviewButtonClick;
}
