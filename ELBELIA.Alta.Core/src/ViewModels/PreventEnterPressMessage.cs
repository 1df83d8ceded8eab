/*
 * Message object carrying one settable flag, PreventEnter, which defaults to false.
 */
namespace ELBELIA.Alta.ViewModels;

public class PreventEnterPressMessage
{
    public bool PreventEnter { get; set; }
}
