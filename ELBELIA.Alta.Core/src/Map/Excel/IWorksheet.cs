/*
 * A named worksheet that exposes its cells as one ICellRange and gives access to rows by number.
 */
namespace ELBELIA.Alta.Map.Excel;

public interface IWorksheet
{
    ICellRange Cells { get; }

    string Name { get; }

    IWorksheetRow Row(int row);
}
