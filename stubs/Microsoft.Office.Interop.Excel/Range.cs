// Stands in for the Excel interop assembly (Microsoft.Office.Interop.Excel): a range is a
// rectangle of an NPOI sheet, read and written through it.
using System;
using System.Linq;
using System.Reflection;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Microsoft.Office.Interop.Excel
{
    public class Range
    {
        private readonly Worksheet _worksheet;
        // A sheet's Rows: one index picks a whole row.
        private readonly bool _rows;
        // 1-based, inclusive.
        private readonly int _firstRow, _firstColumn, _lastRow, _lastColumn;

        internal Range(Worksheet worksheet, int firstRow, int firstColumn, int lastRow, int lastColumn, bool rows)
        {
            _worksheet = worksheet;
            _firstRow = firstRow;
            _firstColumn = firstColumn;
            _lastRow = lastRow;
            _lastColumn = lastColumn;
            _rows = rows;
        }

        /// <summary>
        /// The cell at row and column counted from this range's top left corner (both 1-based);
        /// with one index, the row of Rows or the n-th cell. Setting it sets that cell's value.
        /// </summary>
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get { return ItemAt(RowIndex, ColumnIndex); }
            set { ItemAt(RowIndex, ColumnIndex).Value2 = value; }
        }

        public Range Cells { get { return new Range(_worksheet, _firstRow, _firstColumn, _lastRow, _lastColumn, false); } }

        /// <summary>One cell's value, or a 1-based two-dimensional array for several cells.</summary>
        public object Value2
        {
            get
            {
                if (_firstRow == _lastRow && _firstColumn == _lastColumn)
                    return _worksheet.GetValue(_firstRow, _firstColumn);
                var values = (object[,])Array.CreateInstance(typeof(object),
                    new[] { _lastRow - _firstRow + 1, _lastColumn - _firstColumn + 1 }, new[] { 1, 1 });
                for (int r = _firstRow; r <= _lastRow; r++)
                    for (int c = _firstColumn; c <= _lastColumn; c++)
                        values[r - _firstRow + 1, c - _firstColumn + 1] = _worksheet.GetValue(r, c);
                return values;
            }
            set
            {
                var array = value as Array;
                if (array != null && array.Rank == 2)
                {
                    // When the array is smaller than the range, the leftover cells keep their old
                    // values, unlike Excel, which fills them with #N/A.
                    int rows = Math.Min(_lastRow - _firstRow + 1, array.GetLength(0));
                    int columns = Math.Min(_lastColumn - _firstColumn + 1, array.GetLength(1));
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < columns; c++)
                            _worksheet.SetValue(_firstRow + r, _firstColumn + c,
                                array.GetValue(array.GetLowerBound(0) + r, array.GetLowerBound(1) + c));
                }
                else
                {
                    for (int r = _firstRow; r <= _lastRow; r++)
                        for (int c = _firstColumn; c <= _lastColumn; c++)
                            _worksheet.SetValue(r, c, value);
                }
                _worksheet.Workbook.Changed();
            }
        }

        /// <summary>The top left cell's value as its format shows it.</summary>
        public object Text { get { return _worksheet.GetText(_firstRow, _firstColumn); } }

        /// <summary>Removes the cells of the range with their values, formats and merges.</summary>
        public object Clear()
        {
            var sheet = _worksheet.Sheet;
            for (int i = sheet.NumMergedRegions - 1; i >= 0; i--)
            {
                var region = sheet.GetMergedRegion(i);
                if (region.FirstRow >= _firstRow - 1 && region.LastRow <= _lastRow - 1
                    && region.FirstColumn >= _firstColumn - 1 && region.LastColumn <= _lastColumn - 1)
                    sheet.RemoveMergedRegion(i);
            }
            bool wholeRows = _firstColumn == 1 && _lastColumn == Worksheet.MaxColumns;
            for (int r = Math.Max(_firstRow - 1, sheet.FirstRowNum); r <= Math.Min(_lastRow - 1, sheet.LastRowNum); r++)
            {
                var row = sheet.GetRow(r);
                if (row == null)
                    continue;
                if (wholeRows)
                    sheet.RemoveRow(row);
                else
                    foreach (var cell in row.Cells.Where(c => c.ColumnIndex >= _firstColumn - 1 && c.ColumnIndex <= _lastColumn - 1).ToList())
                        row.RemoveCell(cell);
            }
            _worksheet.Workbook.Changed();
            return true;
        }

        /// <summary>Keeps the range for the next Insert.</summary>
        public object Copy()
        {
            _worksheet.Workbook.Application.Clipboard = this;
            return true;
        }

        /// <summary>
        /// Inserts whole rows here, moving the rows below down: the copied rows if there are
        /// any (with values, formats, heights and merges), otherwise as many empty rows.
        /// </summary>
        public object Insert()
        {
            var application = _worksheet.Workbook.Application;
            var copied = application.Clipboard;
            application.Clipboard = null;
            var sheet = _worksheet.Sheet;
            // Whole sheet rows are always inserted at the range's first row, whatever its columns,
            // unlike Excel's Insert without a Shift argument, which shifts only the range's own
            // cells, down or right according to its shape.
            int start = _firstRow - 1;
            int count = copied != null ? copied._lastRow - copied._firstRow + 1 : _lastRow - _firstRow + 1;
            if (sheet.PhysicalNumberOfRows > 0 && start <= sheet.LastRowNum)
                sheet.ShiftRows(start, sheet.LastRowNum, count, true, false);
            if (copied != null)
            {
                int source = copied._firstRow - 1;
                if (copied._worksheet == _worksheet && source >= start)
                    source += count;
                for (int i = 0; i < count; i++)
                    CopyRow(copied._worksheet.Sheet, source + i, sheet, start + i);
            }
            _worksheet.Workbook.Changed();
            return true;
        }

        private Range ItemAt(object rowIndex, object columnIndex)
        {
            int index = Convert.ToInt32(rowIndex);
            if (columnIndex == null || columnIndex is Missing)
            {
                if (_rows)
                    return new Range(_worksheet, _firstRow + index - 1, _firstColumn, _firstRow + index - 1, _lastColumn, true);
                int width = _lastColumn - _firstColumn + 1;
                return Cell(_firstRow + (index - 1) / width, _firstColumn + (index - 1) % width);
            }
            return Cell(_firstRow + index - 1, _firstColumn + Convert.ToInt32(columnIndex) - 1);
        }

        private Range Cell(int row, int column)
        {
            return new Range(_worksheet, row, column, row, column, false);
        }

        private static void CopyRow(ISheet fromSheet, int from, ISheet toSheet, int to)
        {
            var source = fromSheet.GetRow(from);
            if (source == null)
                return;
            var target = toSheet.GetRow(to) ?? toSheet.CreateRow(to);
            target.Height = source.Height;
            bool sameBook = fromSheet.Workbook == toSheet.Workbook;
            if (sameBook && source.RowStyle != null)
                target.RowStyle = source.RowStyle;
            foreach (var cell in source.Cells)
            {
                var copy = target.CreateCell(cell.ColumnIndex);
                // Cell and row styles are copied only within one book, and error cells get no
                // value, whereas an Excel paste carries formats and error values into another book
                // too.
                if (sameBook)
                    copy.CellStyle = cell.CellStyle;
                switch (cell.CellType)
                {
                    case CellType.Numeric:
                        copy.SetCellValue(cell.NumericCellValue);
                        break;
                    case CellType.String:
                        copy.SetCellValue(cell.StringCellValue);
                        break;
                    case CellType.Boolean:
                        copy.SetCellValue(cell.BooleanCellValue);
                        break;
                    case CellType.Formula:
                        copy.SetCellFormula(cell.CellFormula);
                        break;
                }
            }
            // Merged regions are copied only when source and target are the same sheet; Excel
            // carries merges to other sheets as well.
            if (fromSheet != toSheet)
                return;
            for (int i = toSheet.NumMergedRegions - 1; i >= 0; i--)
            {
                var region = toSheet.GetMergedRegion(i);
                if (region.FirstRow == from && region.LastRow == from)
                    toSheet.AddMergedRegion(new CellRangeAddress(to, to, region.FirstColumn, region.LastColumn));
            }
        }
    }
}
