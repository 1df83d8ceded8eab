/*
 * Presents a named worksheet that forwards Cells and Row to an inner IWorksheet picked by the
 * constructor. The inner sheet is an EPPlus-backed wrapper, a caller-supplied sheet, or a
 * DefaultWorksheet built on a CellRangeCache with no workbook behind it.
 */
using OfficeOpenXml;

namespace ELBELIA.Alta.Map.Excel
{
    public class Worksheet : IWorksheet
    {
        private readonly IWorksheet _worksheet;

        public Worksheet(ExcelWorksheet worksheet)
        {
            // With a null worksheet, Name becomes null and Row throws when it is called.
            Name = worksheet?.Name;
            _worksheet = new ExcelWorksheetWrapper(worksheet);
        }

        public Worksheet(string name, IWorksheet worksheet)
        {
            Name = name;
            _worksheet = worksheet;
        }

        public Worksheet(string sheetname)
        {
            Name = sheetname;
            _worksheet = new DefaultWorksheet(sheetname);
        }

        public string Name { get; }

        public ICellRange Cells => _worksheet.Cells;

        public IWorksheetRow Row(int row) => _worksheet.Row(row);

        public class DefaultWorksheet : IWorksheet
        {
            public DefaultWorksheet(string sheetname)
            {
                Name = sheetname;
                Cells = new CellRangeCache(default(WorksheetAddress));
            }

            public ICellRange Cells { get; }
            
            public IWorksheetRow Row(int row) => new WorksheetRow(row);

            public string Name { get; }

            public class WorksheetRow : IWorksheetRow
            {
                public WorksheetRow(int row)
                {
                    Row = row;
                }

                public int Row { get; }

                /// <summary>
                /// Height lives only on this object, and each Row call creates a new one, so a
                /// height set on one row object is not seen by the next call.
                /// </summary>
                public double Height { get; set; }
            }
        }
    }
}
