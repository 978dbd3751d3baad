/*
 * Supplies the WordprocessingML details that the table routine of OoxmlTextExtractorBase asks for.
 * ProcessTable hands a table to ProcessTableCommon with ExtractDocxTableCellText as the cell
 * callback, and the overrides answer questions about rows, cells, spans, merges, header rows,
 * rotation and alignment. ProcessTable sets args.IsInTable for its duration and restores the
 * previous value in a finally block, so nested tables and exceptions leave the flag as it was.
 */
using System;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace OOXML2Txt.Extractors
{
    /// <summary>
    /// DOCX table extraction and table-cell helpers.
    /// </summary>
    public partial class DocxExtractor
    {
        private void ProcessTable(Table table, MainDocumentPart mainPart, StringBuilder output, DocxProcessArgs args, DocxProcessingState state)
        {
            if (table == null) { return; }
            // Restoring the earlier value rather than false keeps the flag set for the outer table
            // after a nested one finishes.
            bool wasInTable = args.IsInTable;
            args.IsInTable = true;
            try
            {
                // IsInTable was just set, so true is always passed here.
                ProcessTableCommon(table, mainPart, output, args.AllDetails, args.DetailKeysInOrder,
                    args.IsInTable,
                    ExtractDocxTableCellText,
                    args, state);
                output.AppendLine();
            }
            finally
            {
                args.IsInTable = wasInTable;
            }
        }

        protected override bool IsTableRow(OpenXmlElement element) => element is TableRow;
        protected override bool IsTableCell(OpenXmlElement element) => element is TableCell;

        protected override int? GetGridSpan(OpenXmlElement cell)
        {
            var tableCell = cell as TableCell;
            return tableCell?.TableCellProperties?.GridSpan?.Val?.Value;
        }

        protected override bool IsVerticalMergeContinue(OpenXmlElement cell)
        {
            var tableCell = cell as TableCell;
            if (tableCell?.TableCellProperties?.VerticalMerge != null)
            {
                var val = tableCell.TableCellProperties.VerticalMerge.Val?.Value;
                // A vertical merge element without a value continues the merge above, as the
                // format's default.
                return val == MergedCellValues.Continue || val == null;
            }
            return false;
        }

        protected override bool IsVerticalMergeRestart(OpenXmlElement cell)
        {
            var tableCell = cell as TableCell;
            if (tableCell?.TableCellProperties != null)
            {
                var val = tableCell.TableCellProperties.VerticalMerge?.Val?.Value;
                // Only an explicit restart value starts a merged range.
                return val == MergedCellValues.Restart;
            }
            return false;
        }

        protected override bool HasNestedTable(OpenXmlElement cell)
        {
            var tableCell = cell as TableCell;
            // Only tables directly inside the cell count.
            return cell is TableCell && tableCell.Elements<Table>().Any();
        }

        protected override object GetCellContentAlignment(OpenXmlElement cell, OpenXmlElement table, OpenXmlPartContainer mainPart)
            => GetCellContentAlignment((TableCell)cell, (Table)table, (MainDocumentPart)mainPart);

        /// <summary>
        /// Accepts the alignment as a JustificationValues, a string or an enum value; only "center"
        /// matches, so both, distribute and the like are not centred.
        /// </summary>
        protected override bool IsCenterAlignment(object alignment)
        {
            switch (alignment)
            {
                case JustificationValues j: return j == JustificationValues.Center;
                case string s: return s.Equals("center", StringComparison.OrdinalIgnoreCase);
                case Enum e: return e.ToString().Equals("Center", StringComparison.OrdinalIgnoreCase);
                default: return false;
            }
        }

        /// <summary>
        /// Only "right" matches; "end" does not.
        /// </summary>
        protected override bool IsRightAlignment(object alignment)
        {
            switch (alignment)
            {
                case JustificationValues j: return j == JustificationValues.Right;
                case string s: return s.Equals("right", StringComparison.OrdinalIgnoreCase);
                case Enum e: return e.ToString().Equals("Right", StringComparison.OrdinalIgnoreCase);
                default: return false;
            }
        }

        protected override bool IsParagraph(OpenXmlElement element) => element is Paragraph;
        protected override bool IsNestedTable(OpenXmlElement element) => element is Table;
        /// <summary>
        /// InnerText joins all descendant text, including field instruction text.
        /// </summary>
        protected override string ExtractParagraphText(OpenXmlElement paragraph) => paragraph.InnerText ?? "";

        /// <summary>
        /// A header row is one marked to repeat at the top of each page.
        /// </summary>
        protected override bool IsHeaderRow(OpenXmlElement row)
        {
            var tableRow = row as TableRow;
            return tableRow?.TableRowProperties?.GetFirstChild<TableHeader>() != null;
        }

        /// <summary>
        /// True when the row's conditional formatting flags it as the first row.
        /// </summary>
        protected override bool HasFirstRowConditionalFormatting(OpenXmlElement row)
        {
            var tableRow = row as TableRow;
            return tableRow?.TableRowProperties?.GetFirstChild<ConditionalFormatStyle>()?.FirstRow?.Value == true;
        }

        protected override bool HasVerticalMerge(OpenXmlElement cell)
        {
            var tableCell = cell as TableCell;
            return tableCell?.TableCellProperties?.VerticalMerge != null;
        }

        /// <summary>
        /// The five listed directions count as rotated; horizontal text and any other value do not.
        /// </summary>
        protected override bool IsCellRotated(OpenXmlElement cell)
        {
            var tableCell = cell as TableCell;
            var tDir = tableCell?.TableCellProperties?.TextDirection?.Val;
            return tDir != null && (tDir == TextDirectionValues.TopToBottomRightToLeft ||
                                     tDir == TextDirectionValues.BottomToTopLeftToRight ||
                                     tDir == TextDirectionValues.LefttoRightTopToBottomRotated ||
                                     tDir == TextDirectionValues.TopToBottomRightToLeftRotated ||
                                     tDir == TextDirectionValues.TopToBottomLeftToRightRotated);
        }
    }
}
