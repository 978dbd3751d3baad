namespace OOXML2Txt.Extractors
{
    /// <summary>
    /// How a cell's value is written: as Excel shows it under its number format, or as stored.
    /// </summary>
    public enum ExcelValueExtractionMode
    {
        Raw,
        Formatted
    }

    /// <summary>
    /// How error values such as #DIV/0! are written: as their code, or as an empty cell.
    /// </summary>
    public enum ExcelErrorHandlingMode
    {
        Preserve,
        Blank
    }

    /// <summary>
    /// The options of the .xlsx extraction, set from /mode and /err.
    /// </summary>
    public class ExcelExtractionOptions
    {
        /// <summary>
        /// Defaults to Formatted.
        /// </summary>
        public ExcelValueExtractionMode ValueExtractionMode { get; set; } = ExcelValueExtractionMode.Formatted;

        /// <summary>
        /// Defaults to Preserve.
        /// </summary>
        public ExcelErrorHandlingMode ErrorHandlingMode { get; set; } = ExcelErrorHandlingMode.Preserve;
    }
}
