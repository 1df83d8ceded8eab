/*
 * One worksheet row; its only member is a settable height.
 */
using System.Collections.Immutable;

namespace ELBELIA.Alta.Map.Excel;

public interface IWorksheetRow
{
    double Height { get; set; }
}
