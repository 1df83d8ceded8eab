/*
 * Lists module error codes with display names for the user. Zero means no error.
 */
using System.ComponentModel.DataAnnotations;

namespace ELBELIA.Devices.VCG.Commands;

public enum VcgModuleErrors
{
    [Display(Name = "None")]
    None = 0,

    [Display(Name = "Receive Overrun")]
    RXOverrun = 0x01,
}
