// Stands in for the Excel interop assembly (Microsoft.Office.Interop.Excel): a worksheet is an
// NPOI sheet; cells are read and written through it.
using System;
using System.Globalization;
using System.Reflection;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Microsoft.Office.Interop.Excel
{
    public interface _Worksheet
    {
        Range Cells { get; }
    }

    public class Worksheet : _Worksheet
    {
        // The limits of an .xls sheet.
        internal const int MaxRows = 65536;
        internal const int MaxColumns = 256;

        internal Worksheet(Workbook workbook, ISheet sheet)
        {
            Workbook = workbook;
            Sheet = sheet;
        }

        internal Workbook Workbook { get; }

        internal ISheet Sheet { get; }

        public Range Cells { get { return new Range(this, 1, 1, MaxRows, MaxColumns, false); } }

        public Range Rows { get { return new Range(this, 1, 1, MaxRows, MaxColumns, true); } }

        /// <summary>From the first to the last row and column that hold a cell.</summary>
        public Range UsedRange
        {
            get
            {
                int firstRow = -1, lastRow = 0, firstColumn = MaxColumns, lastColumn = 0;
                for (int r = Sheet.FirstRowNum; r <= Sheet.LastRowNum; r++)
                {
                    var row = Sheet.GetRow(r);
                    if (row == null || row.FirstCellNum < 0)
                        continue;
                    if (firstRow < 0)
                        firstRow = r;
                    lastRow = r;
                    firstColumn = Math.Min(firstColumn, row.FirstCellNum);
                    lastColumn = Math.Max(lastColumn, row.LastCellNum - 1);
                }
                if (firstRow < 0)
                    return new Range(this, 1, 1, 1, 1, false);
                return new Range(this, firstRow + 1, firstColumn + 1, lastRow + 1, lastColumn + 1, false);
            }
        }

        /// <summary>Range["B2", "B2"]: the range between two addresses.</summary>
        public RangeIndexer Range { get { return new RangeIndexer(this); } }

        /// <summary>The range between two addresses such as "A1" and "C11".</summary>
        public Range get_Range(object Cell1, object Cell2)
        {
            var first = CellRangeAddress.ValueOf((string)Cell1);
            var second = Cell2 == null || Cell2 is Missing ? first : CellRangeAddress.ValueOf((string)Cell2);
            return new Range(this,
                Math.Min(first.FirstRow, second.FirstRow) + 1, Math.Min(first.FirstColumn, second.FirstColumn) + 1,
                Math.Max(first.LastRow, second.LastRow) + 1, Math.Max(first.LastColumn, second.LastColumn) + 1, false);
        }

        public class RangeIndexer
        {
            private readonly Worksheet _worksheet;

            internal RangeIndexer(Worksheet worksheet)
            {
                _worksheet = worksheet;
            }

            public Range this[object Cell1, object Cell2] { get { return _worksheet.get_Range(Cell1, Cell2); } }
        }

        /// <summary>A cell's value as Value2 gives it: double, string, bool, or null when empty.</summary>
        internal object GetValue(int row, int column)
        {
            return ValueOf(Sheet.GetRow(row - 1)?.GetCell(column - 1));
        }

        /// <summary>A cell's value shown as the cell's format shows it.</summary>
        internal string GetText(int row, int column)
        {
            var cell = Sheet.GetRow(row - 1)?.GetCell(column - 1);
            if (cell == null)
                return "";
            var formatter = new DataFormatter(CultureInfo.CurrentCulture);
            if (cell.CellType != CellType.Formula)
                return formatter.FormatCellValue(cell);
            switch (cell.CachedFormulaResultType)
            {
                case CellType.Numeric:
                    return formatter.FormatRawCellContents(cell.NumericCellValue, cell.CellStyle.DataFormat, cell.CellStyle.GetDataFormatString());
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue ? "TRUE" : "FALSE";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Sets a cell as Excel does: numbers, text, true/false and dates; null clears it. A value
        /// equal to the one the cell shows leaves the cell (and any formula in it) as it is.
        /// </summary>
        internal void SetValue(int row, int column, object value)
        {
            value = Stored(value);
            var cell = Sheet.GetRow(row - 1)?.GetCell(column - 1);
            if (value == null)
            {
                if (cell != null && cell.CellType != CellType.Blank)
                    cell.SetBlank();
                return;
            }
            if (cell != null && !(value is DateTime) && value.Equals(ValueOf(cell)))
                return;
            if (cell == null)
                cell = (Sheet.GetRow(row - 1) ?? Sheet.CreateRow(row - 1)).CreateCell(column - 1);
            else if (cell.CellType == CellType.Formula)
                cell.SetBlank();

            if (value is string)
                cell.SetCellValue((string)value);
            else if (value is double)
                cell.SetCellValue((double)value);
            else if (value is bool)
                cell.SetCellValue((bool)value);
            else
            {
                cell.SetCellValue((DateTime)value);
                // A date put into a General cell is shown as a date, in the short date format.
                if (cell.CellStyle.DataFormat == 0)
                    cell.CellStyle = DateStyle(cell.CellStyle);
            }
        }

        private static object ValueOf(ICell cell)
        {
            if (cell == null)
                return null;
            switch (cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType)
            {
                case CellType.Numeric:
                    return cell.NumericCellValue;
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                default:
                    return null;
            }
        }

        private static object Stored(object value)
        {
            if (value == null || value is DBNull || value is Missing)
                return null;
            if (value is string || value is bool || value is DateTime)
                return value;
            var code = Type.GetTypeCode(value.GetType());
            if (code >= TypeCode.SByte && code <= TypeCode.Decimal)
                return Convert.ToDouble(value);
            return value.ToString();
        }

        private ICellStyle DateStyle(ICellStyle style)
        {
            HSSFCellStyle date;
            if (!Workbook.DateStyles.TryGetValue(style.Index, out date))
            {
                date = (HSSFCellStyle)Workbook.Book.CreateCellStyle();
                date.CloneStyleFrom(style);
                date.DataFormat = 14;
                Workbook.DateStyles.Add(style.Index, date);
            }
            return date;
        }
    }
}
