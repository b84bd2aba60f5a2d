using OfficeOpenXml;
using System;
using System.Linq;

namespace UiPath.Workflow.Utilities
{
    /// <summary>
    /// Provides utility methods for handling Excel files.
    /// </summary>
    public static class ExcelDocumentHelper
    {
        /// <summary>
        /// Sets a value in the specified <see cref="ExcelWorksheet"/> at the given row and column indexes.
        /// </summary>
        /// <param name="sheet">The <see cref="ExcelWorksheet"/> containing the data to be extracted.</param>
        /// <param name="row">The one-based row index of the cell.</param>
        /// <param name="column">The one-based column index of the cell.</param>
        /// <param name="value">Value to be set in the Excel sheet.</param>
        public static void SetValue(ExcelWorksheet sheet, int row, int column, string value)
        {
            // Both row and column are one-based; passing zero for the column yields an empty
            // column name and a range like "5".
            sheet.Cells[GetRange(row, column)].Value = value;
        }

        /// <summary>
        /// Sets a value in a new row of the specified <see cref="ExcelWorksheet"/>  at the given column index.
        /// </summary>
        /// <param name="sheet">The <see cref="ExcelWorksheet"/> containing the data to be extracted.</param>
        /// <param name="column">The one-based column index of the cell.</param>
        /// <param name="value">Value to be set in the Excel sheet.</param>
        public static void SetValue(ExcelWorksheet sheet, int column, string value)
        {
            // Computed per call, so each call writes to a fresh row after the current data rather
            // than filling one row across columns.
            var row = GetNewRowIndex(sheet);
            sheet.Cells[GetRange(row, column)].Value = value;
        }

        /// <summary>
        /// Returns a range string based on the row and column indexes.
        /// Eg. given the arguments 1 and 1, the returned value will be "A1".
        /// </summary>
        /// <param name="row">The one-based row index of the cell.</param>
        /// <param name="column">The one-based column index of the cell.</param>
        /// <returns>The Excel range.</returns>
        public static string GetRange(int row, int column)
        {
            // Example: row 3, column 28 gives "AB3".
            return GetExcelColumnName(column) + row;
        }

        /// <summary>
        /// Converts the given column index to string.
        /// Eg. given the argument 1, the returned value will be "A".
        /// </summary>
        /// <param name="columnNumber">The one-based column index.</param>
        /// <returns>The name of the column.</returns>
        public static string GetExcelColumnName(int columnNumber)
        {
            var dividend = columnNumber;
            var columnName = string.Empty;

            // Bijective base-26: there is no zero digit, so 26 maps to "Z" and 27 to "AA". Zero or
            // negative input returns an empty string.
            while (dividend > 0)
            {
                // Subtracting one first makes 1..26 map to 0..25, so modulo lands on 'A'..'Z' (65
                // is 'A').
                var modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo) + columnName;
                // Example for 28: modulo is 1 ('B'), dividend becomes 27/26 = 1, then modulo 0
                // ('A'), giving "AB".
                dividend = (dividend - modulo) / 26;
            }

            return columnName;
        }

        /// <summary>
        /// Returns the row value after the last one that has data for the given <see cref="ExcelWorksheet"/>.
        /// </summary>
        /// <param name="sheet">The <see cref="ExcelWorksheet"/> that will contain the data.</param>
        /// <returns>The <see cref="ExcelWorksheet"/> row number to append the data.</returns>
        public static int GetNewRowIndex(ExcelWorksheet sheet)
        {
            // Row 1 is the fallback when the sheet has no data.
            var newRow = 1;

            // Dimension is null on an empty worksheet, so the exception is swallowed and row 1 is
            // used.
            try
            {
                newRow = sheet.Dimension.End.Row + 1;
            }
            catch {}

            return newRow;
        }

        /// <summary>
        /// Replaces any sheet whose name matches case-insensitively, so the returned sheet is
        /// always new and empty.
        /// </summary>
        public static ExcelWorksheet AddSheet(this ExcelWorkbook workbook, string sheetName)
        {
            var existingSheet = workbook.Worksheets.Where(sheet => sheet.Name.ToLowerInvariant() == sheetName.ToLowerInvariant()).FirstOrDefault();
            if (existingSheet != null)
            {
                workbook.Worksheets.Delete(existingSheet);
            }
            return workbook.Worksheets.Add(sheetName);
        }
    }
}
