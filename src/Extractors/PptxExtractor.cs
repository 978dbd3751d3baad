using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;

namespace OOXML2Txt.Extractors
{
    /// <summary>
    /// PPTX text extraction: each slide's shapes, tables and objects in presentation order.
    /// </summary>
    public class PptxExtractor : OoxmlTextExtractorBase
    {
        /// <summary>
        /// Extracts the text of the slides in presentation order, each under "[Slide N]", or of the
        /// one slide that OOXML2Txt.PptxExtractionOptions names. With /all the document
        /// properties come first, each slide's speaker notes follow its text, and the referenced
        /// object details close the text.
        /// </summary>
        /// <param name="openXmlDocument">The OpenXML document object cast to PresentationDocument.</param>
        /// <returns>A StringBuilder containing the extracted text; empty when no slide has text.</returns>
        public override StringBuilder ExtractAllText(object openXmlDocument)
        {
            var presentationDoc = (PresentationDocument)openXmlDocument;
            var presentationPart = presentationDoc.PresentationPart;
            var output = new StringBuilder();
            var state = new PptxProcessingState();

            if (OOXML2Txt.ExtractAllElements)
            {
                AppendDocumentProperties(output, BuildDocumentPropertiesMap(presentationDoc));
            }

            var slideIds = presentationPart?.Presentation?.SlideIdList?.Elements<SlideId>().ToList() ?? new List<SlideId>();
            int? slideNumber = OOXML2Txt.PptxExtractionOptions?.SlideNumber;
            if (slideNumber.HasValue && (slideNumber < 1 || slideNumber > slideIds.Count))
            {
                throw new Exception($"Invalid slide number: {slideNumber}. The presentation has slides 1 to {slideIds.Count}.");
            }

            for (int i = 0; i < slideIds.Count; i++)
            {
                if (slideNumber.HasValue && slideNumber != i + 1) { continue; }
                var slidePart = TryGetPartById<SlidePart>(presentationPart, slideIds[i].RelationshipId?.Value);
                if (slidePart?.Slide == null) { continue; }

                var slideText = new StringBuilder();
                ProcessShapes(slidePart.Slide.CommonSlideData?.ShapeTree, slidePart, slideText, state);
                if (OOXML2Txt.ExtractAllElements) { AppendNotes(slidePart, slideText); }
                if (slideText.IsEmptyOrWhiteSpace()) { continue; }

                output.AppendLine($"[Slide {i + 1}]");
                output.Append(slideText);
                output.CollapseTrailingLinebreaks(2);
            }

            if (state.DetailKeysInOrder.Any())
            {
                output.AppendLine("[Referenced Object Details]");
                foreach (var key in state.DetailKeysInOrder)
                {
                    output.Append(state.AllDetails[key]).AppendLine();
                }
            }

            if (output.Length > 0) { output.CollapseTrailingLinebreaks(1); }
            return output;
        }

        /// <summary>
        /// Writes the visible shapes of a shape tree or group in order, each followed by a blank
        /// line.
        /// </summary>
        private void ProcessShapes(OpenXmlElement container, SlidePart slidePart, StringBuilder output, PptxProcessingState state)
        {
            if (container == null) { return; }
            foreach (var element in container.Elements())
            {
                if (IsObjectHidden(element)) { continue; }
                int lengthBefore = output.Length;
                switch (element)
                {
                    case Shape shape:
                        foreach (var paragraph in shape.TextBody?.Elements<A.Paragraph>() ?? Enumerable.Empty<A.Paragraph>())
                        {
                            AppendText(output, ExtractParagraphText(paragraph));
                        }
                        break;
                    case GroupShape group:
                        ProcessShapes(group, slidePart, output, state);
                        break;
                    case GraphicFrame frame:
                        ProcessGraphicFrame(frame, slidePart, output, state);
                        break;
                    case Picture picture:
                        AppendText(output, ProcessImageCommon(picture, "Picture", "Image", ref state.ImageCounter,
                            state.AllDetails, state.DetailKeysInOrder, slidePart, id => TryGetPartById<OpenXmlPart>(slidePart, id)));
                        break;
                }
                if (output.Length > lengthBefore && !output.EndsWithLinebreaks(2)) { output.AppendLine(); }
            }
        }

        /// <summary>
        /// Writes a table as a text grid, or a chart, SmartArt or picture as its label or text.
        /// </summary>
        private void ProcessGraphicFrame(GraphicFrame frame, SlidePart slidePart, StringBuilder output, PptxProcessingState state)
        {
            var graphicData = frame.Graphic?.GraphicData;
            var table = graphicData?.GetFirstChild<A.Table>();
            if (table != null)
            {
                // The paragraphs of a DrawingML cell stand in its text body.
                ProcessTableCommon(table, slidePart, output, state.AllDetails, state.DetailKeysInOrder, false,
                    (cell, tbl, part, args, st) => ExtractCellTextCommon<object>((OpenXmlElement)((A.TableCell)cell).TextBody ?? cell, tbl, part,
                        state.AllDetails, state.DetailKeysInOrder, true, null, null, null, null, null),
                    null, state);
                output.AppendLine();
                return;
            }

            Func<string, OpenXmlPart> getPartById = id => TryGetPartById<OpenXmlPart>(slidePart, id);
            var objectType = ProcessGraphicFrameCommon(frame, graphicData?.Uri?.Value);
            switch (objectType)
            {
                case "Chart":
                    var chartId = GetAttributeValue(frame.Descendants().FirstOrDefault(e => e.LocalName == "chart"), "id");
                    AppendText(output, ProcessChartCommon(frame, ref state.ChartCounter,
                        state.AllDetails, state.DetailKeysInOrder, getPartById(chartId)));
                    break;
                case "SmartArt":
                    AppendText(output, ProcessSmartArtCommon(frame, slidePart, getPartById, "SmartArt", ref state.SmartArtCounter,
                        state.AllDetails, state.DetailKeysInOrder));
                    break;
                default:
                    AppendText(output, ProcessImageCommon(frame, objectType ?? "Graphic Frame", "Image", ref state.ImageCounter,
                        state.AllDetails, state.DetailKeysInOrder, slidePart, getPartById));
                    break;
            }
        }

        /// <summary>
        /// Appends text that is not blank, wrapped at the wrap length.
        /// </summary>
        private static void AppendText(StringBuilder output, string text)
        {
            if (!string.IsNullOrWhiteSpace(text)) { output.AppendWrappedLines(text); }
        }

        /// <summary>
        /// Writes the text of the slide's speaker notes under "[Notes]", followed by a blank line.
        /// </summary>
        private void AppendNotes(SlidePart slidePart, StringBuilder output)
        {
            var bodyShapes = slidePart.NotesSlidePart?.NotesSlide?.CommonSlideData?.ShapeTree?.Elements<Shape>()
                .Where(s => s.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape?.Type?.Value == PlaceholderValues.Body)
                ?? Enumerable.Empty<Shape>();
            var lines = bodyShapes.SelectMany(s => s.TextBody?.Elements<A.Paragraph>() ?? Enumerable.Empty<A.Paragraph>())
                .Select(ExtractParagraphText)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToList();
            if (!lines.Any()) { return; }

            output.AppendLine("[Notes]");
            foreach (var line in lines)
            {
                AppendDetailLine(output, "", line);
            }
            output.AppendLine();
        }

        protected override bool IsTableRow(OpenXmlElement element) => element is A.TableRow;

        /// <summary>
        /// A cell covered by the grid span of the cell before it (hMerge) is not a cell of its own.
        /// </summary>
        protected override bool IsTableCell(OpenXmlElement element) => element is A.TableCell cell && cell.HorizontalMerge?.Value != true;
        protected override int? GetGridSpan(OpenXmlElement cell) => (cell as A.TableCell)?.GridSpan?.Value;
        protected override bool IsVerticalMergeContinue(OpenXmlElement cell) => (cell as A.TableCell)?.VerticalMerge?.Value == true;
        protected override bool IsVerticalMergeRestart(OpenXmlElement cell) => ((cell as A.TableCell)?.RowSpan?.Value ?? 1) > 1;
        protected override bool HasVerticalMerge(OpenXmlElement cell) => IsVerticalMergeContinue(cell) || IsVerticalMergeRestart(cell);
        protected override bool HasNestedTable(OpenXmlElement cell) => false;

        /// <summary>
        /// The alignment of the cell's first paragraph.
        /// </summary>
        protected override object GetCellContentAlignment(OpenXmlElement cell, OpenXmlElement table, OpenXmlPartContainer mainPart)
            => (cell as A.TableCell)?.TextBody?.Elements<A.Paragraph>().FirstOrDefault()?.ParagraphProperties?.Alignment?.Value;

        protected override bool IsCenterAlignment(object alignment) => alignment is A.TextAlignmentTypeValues a && a == A.TextAlignmentTypeValues.Center;
        protected override bool IsRightAlignment(object alignment) => alignment is A.TextAlignmentTypeValues a && a == A.TextAlignmentTypeValues.Right;
        protected override bool IsParagraph(OpenXmlElement element) => element is A.Paragraph;
        protected override bool IsNestedTable(OpenXmlElement element) => false;

        /// <summary>
        /// The paragraph's runs and fields joined, with a:br as a line break.
        /// </summary>
        protected override string ExtractParagraphText(OpenXmlElement paragraph)
        {
            var sb = new StringBuilder();
            foreach (var child in paragraph.Elements())
            {
                if (child is A.Run run) { sb.Append(run.Text?.Text); }
                else if (child is A.Field field) { sb.Append(field.Text?.Text); }
                else if (child is A.Break) { sb.Append('\n'); }
            }
            return sb.ToString();
        }

        protected override bool IsHeaderRow(OpenXmlElement row) => false;

        /// <summary>
        /// The table's firstRow flag marks its first row as the header row.
        /// </summary>
        protected override bool HasFirstRowConditionalFormatting(OpenXmlElement row) => (row.Parent as A.Table)?.TableProperties?.FirstRow?.Value == true;

        protected override bool IsCellRotated(OpenXmlElement cell)
        {
            var vertical = (cell as A.TableCell)?.TableCellProperties?.Vertical?.Value;
            return vertical != null && vertical != A.TextVerticalValues.Horizontal;
        }

        /// <summary>
        /// Object counters and detail entries of one extraction; the counters start at 1 so labels
        /// read [Image 1], [Chart 1] and so on.
        /// </summary>
        private class PptxProcessingState
        {
            public int ImageCounter = 1;
            public int ChartCounter = 1;
            public int SmartArtCounter = 1;
            public Dictionary<string, StringBuilder> AllDetails = new Dictionary<string, StringBuilder>();
            public List<string> DetailKeysInOrder = new List<string>();
        }
    }
}
