using System.Globalization;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

namespace OOXML2Txt.Extractors
{
    /// <summary>
    /// XLSX text extraction: each worksheet's used rows as comma-separated values.
    /// </summary>
    public static class XslxExtractor
    {
        /// <summary>
        /// Writes each worksheet that has a used cell under "[Sheet: name]", one line per used row
        /// from column A to the row's last used cell, and a blank line after each sheet. Values
        /// follow OOXML2Txt.ExcelExtractionOptions.
        /// </summary>
        /// <param name="workbook">The opened workbook.</param>
        /// <returns>A StringBuilder containing the extracted text; empty when no cell has a value.</returns>
        public static StringBuilder ExtractAllText(XLWorkbook workbook)
        {
            var options = OOXML2Txt.ExcelExtractionOptions ?? new ExcelExtractionOptions();
            var output = new StringBuilder();

            foreach (var worksheet in workbook.Worksheets)
            {
                var rows = worksheet.RowsUsed().ToList();
                if (!rows.Any()) { continue; }

                output.AppendLine($"[Sheet: {worksheet.Name}]");
                foreach (var row in rows)
                {
                    int lastColumn = row.LastCellUsed().Address.ColumnNumber;
                    var values = Enumerable.Range(1, lastColumn).Select(c => GetCellText(row.Cell(c), options).QuoteIfNeeded());
                    output.AppendLine(string.Join(",", values));
                }
                output.AppendLine();
            }
            return output;
        }

        /// <summary>
        /// The cell's value as text: a formula cell gives its cached result, an error its code or
        /// nothing.
        /// </summary>
        private static string GetCellText(IXLCell cell, ExcelExtractionOptions options)
        {
            var value = cell.HasFormula ? cell.CachedValue : cell.Value;
            if (value.IsError)
            {
                return options.ErrorHandlingMode == ExcelErrorHandlingMode.Blank ? "" : value.ToString(CultureInfo.InvariantCulture);
            }
            if (options.ValueExtractionMode == ExcelValueExtractionMode.Formatted)
            {
                return cell.GetFormattedString(CultureInfo.InvariantCulture);
            }
            if (value.IsUnifiedNumber)
            {
                return value.GetUnifiedNumber().ToString(CultureInfo.InvariantCulture);
            }
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
