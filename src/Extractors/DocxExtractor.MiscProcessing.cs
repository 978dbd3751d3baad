/*
 * Handles the pieces a paragraph or a part can contain. ProcessParagraphChildren turns a
 * paragraph's children into (text, RunPropertiesEx) segments, sending runs to ProcessRun and
 * handling hyperlinks, bookmarks, simple fields, content controls and equations itself; drawings
 * reach ProcessGraphicFrame, which routes them to the image, chart, SmartArt, 3D model, WordArt or
 * text box handlers. CoalesceAndFormatSegments then merges segments by formatting signature and
 * renders strike-through, small caps and scripts through ApplyRunFormatting. In ExtractAllElements
 * mode the link, bookmark, text box and VML picture handlers register a numbered entry in
 * AllDetails and DetailKeysInOrder and return its label. ProcessWatermarks must scan a header or
 * footer part before its paragraphs are rendered, since the shapes it records in
 * DocxProcessingState are then skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A14 = DocumentFormat.OpenXml.Office2010.Word;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;
using ImageData = DocumentFormat.OpenXml.Vml.ImageData;
using Rectangle = DocumentFormat.OpenXml.Vml.Rectangle;
using SdtContentCheckBox = DocumentFormat.OpenXml.Office2010.Word.SdtContentCheckBox;
using Shape = DocumentFormat.OpenXml.Vml.Shape;
using TextBox = DocumentFormat.OpenXml.Vml.TextBox;
using TextPath = DocumentFormat.OpenXml.Vml.TextPath;

namespace OOXML2Txt.Extractors
{
    /// <summary>
    /// DOCX notes, numbering, fields, graphics and misc processing helpers.
    /// </summary>
    public partial class DocxExtractor
    {
        /// <summary>
        /// Prints the referenced notes: each id in noteIds is looked up in the footnotes or
        /// endnotes part, its content rendered through ExtractBlockContent, and the results written
        /// under one label, sorted by the display number given at first reference. A note without
        /// text is left out, so the printed numbers can have gaps, e.g. [F1] and [F3].
        /// </summary>
        private void AppendNotes(MainDocumentPart mainPart, StringBuilder output, Dictionary<long, int> noteIds, bool isFootnote, DocxProcessArgs args, DocxProcessingState state)
        {
            if (noteIds == null || !noteIds.Any()) return;

            var noteList = new List<Tuple<int, string>>();
            void ProcessFoundNote(OpenXmlCompositeElement note, int displayIndex, long noteId)
            {
                if (note == null) { return; }

                string noteText = ExtractBlockContent(note.Elements(), mainPart, args, state);
                if (!string.IsNullOrEmpty(noteText)) { noteList.Add(Tuple.Create(displayIndex, noteText)); }
            }

            if (isFootnote)
            {
                if (mainPart.FootnotesPart?.Footnotes == null) return;
                foreach (var idPair in noteIds)
                {
                    // Linear search for each id; an id missing from the part yields null, which
                    // ProcessFoundNote ignores.
                    var footnote = mainPart.FootnotesPart.Footnotes.Elements<Footnote>().FirstOrDefault(f => f.Id?.Value == idPair.Key);
                    ProcessFoundNote(footnote, idPair.Value, idPair.Key);
                }
            }
            else
            {
                if (mainPart.EndnotesPart?.Endnotes == null) return;
                foreach (var idPair in noteIds)
                {
                    var endnote = mainPart.EndnotesPart.Endnotes.Elements<Endnote>().FirstOrDefault(e => e.Id?.Value == idPair.Key);
                    ProcessFoundNote(endnote, idPair.Value, idPair.Key);
                }
            }

            if (noteList.Count > 0)
            {
                var label = isFootnote ? "[Footnotes]" : "[Endnotes]";
                output.AppendLine(label);
                foreach (var noteTuple in noteList.OrderBy(n => n.Item1))
                {
                    // Determine label and prefix with padding
                    string labelStr = isFootnote ? $"[F{noteTuple.Item1}] " : $"[E{noteTuple.Item1}] ";
                    // The continuation indent equals the label width: "[F12] " is six characters,
                    // so wrapped lines start six spaces in and line up with the note text.
                    string hangingPrefix = new string(' ', labelStr.Length);
                    output.AppendWrappedLinesWithPrefix(noteTuple.Item2, labelStr, hangingPrefix);
                    output.AppendLine();
                }
            }
        }

        /// <summary>
        /// Hands a DrawingML image to ProcessImageCommon together with state.ImageCounter, the same
        /// counter ProcessVmlPicture advances, so both kinds of picture share one numbering.
        /// </summary>
        private string ProcessImageInGraphicFrame(Drawing drawing, string objectType, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state)
        {
            if (drawing == null || mainPart == null) { return (OOXML2Txt.ExtractAllElements ? "[Image: Invalid data]" : ""); }

            // A drawing not attached to any part root element falls back to resolving its
            // relationship ids against mainPart.
            return ProcessImageCommon(drawing, objectType, "Image",
                ref state.ImageCounter,
                args.AllDetails, args.DetailKeysInOrder,
                mainPart,
                // The image belongs to the part holding the drawing, such as a header.
                id => (drawing.Ancestors<OpenXmlPartRootElement>().FirstOrDefault()?.OpenXmlPart ?? mainPart).GetPartById(id));
        }

        /// <summary>
        /// Renders a hyperlink as bracketed text. With ExtractAllElements the link is numbered,
        /// e.g. "[Link 3: Read more]", and a "[Link 3]" detail entry records its target; otherwise
        /// it reads "[Read more (target)]", with the target left out when it equals the visible
        /// text. Only runs directly inside the hyperlink are read.
        /// </summary>
        private void ProcessHyperlink(Hyperlink hyperlink, List<Tuple<string, RunPropertiesEx>> segments, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state)
        {
            // The counter advances on every call, in both modes.
            int currentLinkNum = state.LinkCounter++;
            var name = $"Link {currentLinkNum}";

            var detailKey = $"[{name}]";

            // Used when there is no relationship id or anchor; a relationship id that does not
            // resolve, in the part holding the link such as a footnotes part, also keeps "#".
            var url = "#";
            // A relationship id takes precedence; the anchor is used only when no id is set,
            // giving "#" followed by the anchor name.
            if (hyperlink.Id != null && !string.IsNullOrEmpty(hyperlink.Id.Value))
            {
                var rel = (hyperlink.Ancestors<OpenXmlPartRootElement>().FirstOrDefault()?.OpenXmlPart ?? mainPart)?.HyperlinkRelationships.FirstOrDefault(r => r.Id == hyperlink.Id.Value);
                // The relationship URI is percent-decoded, so an escaped space shows as a plain
                // space.
                if (rel != null) { url = Uri.UnescapeDataString(rel.Uri.ToString()); }
            }
            else if (hyperlink.Anchor != null) { url = $"#{hyperlink.Anchor.Value}"; }

            if (OOXML2Txt.ExtractAllElements)
            {
                var sb = new StringBuilder();
                sb.AppendLine(detailKey);
                AppendDetailLine(sb, "Target", url);
                args.AllDetails[detailKey] = sb;
                args.DetailKeysInOrder.Add(detailKey);

                segments.Add(Tuple.Create($"[{name}: ", new RunPropertiesEx(typeof(Hyperlink))));
            }
            else
            {
                segments.Add(Tuple.Create("[", new RunPropertiesEx(typeof(Hyperlink))));
            }

            var innerSegments = new List<Tuple<string, RunPropertiesEx>>();
            foreach (var run in hyperlink.Elements<Run>())
            {
                ProcessRun(run, innerSegments, mainPart, args, state);
            }
            segments.AddRange(innerSegments);

            if (!OOXML2Txt.ExtractAllElements)
            {
                // The visible text compared is the joined text of the link's segments before any
                // formatting is applied.
                if (url != string.Concat(innerSegments.Select(s => s.Item1))) { segments.Add(Tuple.Create($" ({url})", new RunPropertiesEx(typeof(Hyperlink)))); }
            }

            segments.Add(Tuple.Create("]", new RunPropertiesEx(typeof(Hyperlink))));
        }

        /// <summary>
        /// Decides whether a paragraph is code by three tests in turn: a style id in CodeStyles, an
        /// explicit Kinsoku setting of false, or more than 75% of its run characters set in a font
        /// from MonospacedFonts.
        /// </summary>
        private bool IsPreformattedParagraph(Paragraph para)
        {
            var pPr = para.ParagraphProperties;
            if (pPr != null)
            {
                string styleId = pPr.ParagraphStyleId?.Val?.Value;
                if (!string.IsNullOrEmpty(styleId) && CodeStyles.Contains(styleId))
                {
                    return true;
                }

                if (pPr.Kinsoku != null && pPr.Kinsoku.Val == false)
                {
                    return true;
                }
            }

            long totalChars = 0;
            long monospacedChars = 0;

            // Only direct Run children count, so text inside hyperlinks or other wrappers enters
            // neither total. A run's font is its Ascii font, else its HighAnsi font; a run with
            // neither counts as not monospaced.
            foreach (var run in para.Elements<Run>())
            {
                string text = run.InnerText;
                if (!string.IsNullOrEmpty(text))
                {
                    totalChars += text.Length;
                    string font = run.RunProperties?.RunFonts?.Ascii?.Value ?? run.RunProperties?.RunFonts?.HighAnsi?.Value;
                    if (!string.IsNullOrEmpty(font) && MonospacedFonts.Contains(font))
                    {
                        monospacedChars += text.Length;
                    }
                }
            }

            // The threshold is strict: 61 of 80 characters (76%) qualifies, 60 of 80 (exactly 75%)
            // does not; a paragraph with no run text never qualifies this way.
            if (totalChars > 0 && ((double)monospacedChars / totalChars) > 0.75)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes a block of consecutive preformatted paragraphs, every line prefixed with
        /// StandardIndent, and moves i past the block for the caller.
        /// </summary>
        private void ProcessPreformattedParagraph(StringBuilder output, List<OpenXmlElement> bodyElements, ref int i)
        {
            // Ensures a blank line separates the block from what precedes it.
            if (output.Length > 0 && !output.ToString().EndsWith(Environment.NewLine + Environment.NewLine))
            {
                output.AppendLine();
            }

            while (i < bodyElements.Count && bodyElements[i] is Paragraph para && IsPreformattedParagraph(para))
            {
                var paraRunsWithFormatting = new List<Tuple<string, RunPropertiesEx>>();
                // Runs are read here directly and only their text, breaks and tabs are kept,
                // bypassing ProcessRun; drawings, fields and note references in code paragraphs
                // therefore add nothing and take no counter number.
                foreach (var run in para.Elements<Run>())
                {
                    var sb = new StringBuilder();
                    foreach (OpenXmlElement child in run.ChildElements)
                    {
                        if (child is Text text) { sb.Append(text.Text); }
                        else if (child is Break) { sb.Append('\n'); }
                        else if (child is TabChar) { sb.Append('\t'); }
                    }
                    paraRunsWithFormatting.Add(Tuple.Create(sb.ToString(), new RunPropertiesEx(typeof(Text), run.RunProperties)));
                }

                // A paragraph without runs writes an empty line, which keeps blank lines inside
                // the block.
                if (!paraRunsWithFormatting.Any())
                {
                    output.AppendLine();
                }
                else
                {
                    string paraText = CoalesceAndFormatSegments(paraRunsWithFormatting);
                    // A break inside a run becomes its own indented line.
                    var formattedLines = paraText.Split(new[] { '\n' });
                    foreach (var line in formattedLines)
                    {
                        output.AppendLine($"{StandardIndent}{line}");
                    }
                }

                i++;
            }
            // A blank line closes the block.
            output.AppendLine();
        }

        /// <summary>
        /// True for a framed paragraph whose drop cap sits in the text or in the margin; a frame
        /// with no drop cap, or with DropCap set to none, is an ordinary paragraph.
        /// </summary>
        private bool IsDropCapFrame(Paragraph para)
        {
            var frameProps = para.ParagraphProperties?.GetFirstChild<FrameProperties>();
            return frameProps?.DropCap?.HasValue == true &&
                   (frameProps.DropCap.Value == DropCapLocationValues.Drop ||
                    frameProps.DropCap.Value == DropCapLocationValues.Margin);
        }

        /// <summary>
        /// Maps each numbering instance id to the lowest level index defined for it in
        /// NumberingMap; a definition with levels 0 to 8 gives 0, and an instance with no levels
        /// gets no entry.
        /// </summary>
        private Dictionary<string, int> BuildNumberingMinLevelMap(Dictionary<string, Dictionary<int, NumberingLevelInfo>> numberingMap)
        {
            var result = new Dictionary<string, int>();
            foreach (var kvp in numberingMap)
            {
                if (kvp.Value.Keys.Any()) { result[kvp.Key] = kvp.Value.Keys.Min(); }
            }
            return result;
        }

        /// <summary>
        /// Describes an OLE object through ProcessEmbeddedObjectCommon with three callbacks: alt
        /// text and dimensions from the first VML shape, the OLE program id and relationship id,
        /// and a part lookup against mainPart.
        /// </summary>
        private string ProcessEmbeddedObject(EmbeddedObject embeddedObject, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state)
        {
            return ProcessEmbeddedObjectCommon(embeddedObject, ref state.EmbeddedObjectCounter,
                args.AllDetails, args.DetailKeysInOrder,
                el =>
                {
                    string alt = NoDescription; string dims = "";
                    var shape = el.Descendants<Shape>().FirstOrDefault();
                    if (shape != null) { GetVmlAltTextAndDimensions(shape, ref alt, ref dims); }
                    return (alt, dims);
                },
                el =>
                {
                    var ole = el.Descendants<DocumentFormat.OpenXml.Vml.Office.OleObject>().FirstOrDefault();
                    // Without an OLE element the callback returns only an explanatory message and
                    // no ids.
                    if (ole == null) return (null, null, null, "Could not read OLE properties to identify file type.");
                    return (ole.ProgId?.Value, ole.Id?.Value, "Embedded Object", null);
                },
                id => TryGetPartById<OpenXmlPart>(mainPart, id));
        }

        /// <summary>
        /// Renders a VML pict: a text box becomes a numbered detail entry or its plain content, and
        /// any other shape becomes an image description. When imagePart is given it is used instead
        /// of resolving the image relationship against mainPart; ProcessWatermarks passes the image
        /// part of the header holding the shape.
        /// </summary>
        private string ProcessVmlPicture(Picture pict, MainDocumentPart mainPart, ImagePart imagePart, DocxProcessArgs args, DocxProcessingState state)
        {
            // The first VML shape is used, else the first rectangle.
            var shapeOrRect = (OpenXmlElement)pict.Descendants<Shape>().FirstOrDefault() ?? pict.Descendants<Rectangle>().FirstOrDefault();
            if (shapeOrRect == null) { return OOXML2Txt.ExtractAllElements ? "[VML Object: Shape data not found]" : ""; }
            // Shapes already recorded as watermarks, and hidden objects, return empty text so a
            // watermark is not repeated in the header text.
            if (state.HandledWatermarkShapes.Contains(shapeOrRect) || IsObjectHidden(pict)) { return ""; }

            var textBox = shapeOrRect.Descendants<TextBox>().FirstOrDefault();
            if (textBox != null) // It's a VML Textbox
            {
                var sb = new StringBuilder();
                var txbxContent = textBox.GetFirstChild<TextBoxContent>();
                if (txbxContent != null)
                {
                    foreach (var p in txbxContent.Elements<Paragraph>())
                    {
                        ProcessParagraph(p, mainPart, sb, args, state);
                    }
                }
                var content = sb.ToString().Trim();

                // Get alt text
                var alt = (shapeOrRect as Shape)?.Alternate?.Value ?? (shapeOrRect as Rectangle)?.Alternate?.Value ?? NoDescription;

                // A text box with neither content nor alt text produces nothing and consumes no
                // number.
                if (!string.IsNullOrEmpty(content) || alt != NoDescription)
                {
                    string textboxLabel;
                    if (OOXML2Txt.ExtractAllElements)
                    {
                        textboxLabel = $"[Textbox {state.TextBoxCounter}]";
                        var details = new StringBuilder();
                        details.AppendLine($"{textboxLabel}:");
                        if (alt != NoDescription) { AppendDetailLine(details, "Alt Text", alt); }
                        if (!string.IsNullOrEmpty(content)) { AppendDetailLine(details, "Content", content); }
                        args.AllDetails[textboxLabel] = details;
                        args.DetailKeysInOrder.Add(textboxLabel);

                        // The number advances only when an entry is registered; the counter is
                        // shared with DrawingML text boxes in ProcessTextBoxShape.
                        state.TextBoxCounter++;
                    }
                    else
                    {
                        textboxLabel = content;
                    }
                    return textboxLabel;
                }
                return "";
            }

            // Not a textbox, just a picture
            var altText = NoDescription;
            var dims = "";
            var objectType = "VML";
            string placeholderText = null;

            GetVmlAltTextAndDimensions(shapeOrRect, ref altText, ref dims);
            ImageData imageData = shapeOrRect.Descendants<ImageData>().FirstOrDefault();

            // The object type comes from the image part's content subtype, so image/png gives
            // "PNG"; a relationship that does not resolve gives "Missing" with a note, and a shape
            // with no image data keeps "VML" with its own note.
            if (imageData?.RelationshipId != null)
            {
                var currentImagePart = imagePart ?? TryGetPartById<ImagePart>(mainPart, imageData.RelationshipId);
                if (currentImagePart == null) { placeholderText = "(Image data is missing or corrupt)"; objectType = "Missing"; }
                else { objectType = currentImagePart.ContentType.Split('/').LastOrDefault()?.ToUpper() ?? "Data"; }
            }
            else { placeholderText = "(No linked image data found)"; }

            var label = $"[Image {state.ImageCounter}]";
            if (OOXML2Txt.ExtractAllElements)
            {
                var sb = new StringBuilder();
                sb.AppendLine($"{label}: {objectType}");
                if (!string.IsNullOrWhiteSpace(altText) && altText != NoDescription) { AppendDetailLine(sb, "Alt Text", altText); }
                if (!string.IsNullOrEmpty(dims)) { AppendDetailLine(sb, "Dimensions", dims); }
                if (placeholderText != null) { AppendDetailLine(sb, "Note", placeholderText); }
                args.AllDetails[label] = sb;
                args.DetailKeysInOrder.Add(label);

                // The image number advances only in ExtractAllElements mode; in the other mode the
                // picture yields "[alt text]", or nothing when it has no alt text.
                state.ImageCounter++;
            }
            else
            {
                label = "";
                if (!string.IsNullOrWhiteSpace(altText) && altText != NoDescription) { label = $"[{altText}]"; }
            }
            return label;
        }

        /// <summary>
        /// Renders the formatting that survives in plain text. Leading and trailing whitespace is
        /// set aside so markers wrap only the core: " old " struck through becomes " ~~old~~ ".
        /// Small caps upper-case the core first, strike-through wraps it next, and scripts apply
        /// last, so a struck superscript "2" contains '~' and becomes "^(~~2~~)".
        /// </summary>
        private string ApplyRunFormatting(string text, RunProperties rPr)
        {
            if (rPr == null || string.IsNullOrEmpty(text)) { return text; }

            string leadingWhitespace = "";
            string trailingWhitespace = "";

            if (char.IsWhiteSpace(text[0]))
            {
                leadingWhitespace = text.Substring(0, text.Length - text.TrimStart().Length);
            }
            if (char.IsWhiteSpace(text[text.Length - 1]))
            {
                trailingWhitespace = text.Substring(text.TrimEnd().Length);
            }

            string core = text.Trim();

            // Whitespace-only text is returned unchanged, without markers.
            if (string.IsNullOrEmpty(core)) { return text; }

            if (rPr.SmallCaps != null)
            {
                // A toggle present without a value counts as on; only an explicit false leaves the
                // text alone.
                if (rPr.SmallCaps.Val?.Value ?? true)
                {
                    core = core.ToUpper();
                }
            }

            if (rPr.Strike != null)
            {
                if (rPr.Strike.Val?.Value ?? true)
                {
                    core = $"~~{core}~~";
                }
            }

            if (rPr.VerticalTextAlignment?.Val != null)
            {
                var valEnum = rPr.VerticalTextAlignment.Val;
                if (valEnum.Value == VerticalPositionValues.Superscript)
                {
                    // Only text made of digits, '+' and '-' is converted to script characters,
                    // e.g. "2" or "-1"; anything else is bracketed, so a superscript "th" becomes
                    // "^(th)" and a subscript "max" becomes "_(max)".
                    if (CanBeTranslatedToScript(core))
                    {
                        core = ToSuperscript(core);
                    }
                    else { core = $"^({core})"; }
                }
                else if (valEnum.Value == VerticalPositionValues.Subscript)
                {
                    if (CanBeTranslatedToScript(core))
                    {
                        core = ToSubscript(core);
                    }
                    else { core = $"_({core})"; }
                }
            }

            return leadingWhitespace + core + trailingWhitespace;
        }

        /// <summary>
        /// Builds the key deciding whether neighbouring segments merge. Only strike-through, small
        /// caps and vertical alignment count, the same properties ApplyRunFormatting renders, so
        /// runs differing only in bold or font match. A struck superscript run gives
        /// "strike;superscript;", and missing properties give "".
        /// </summary>
        private string GetFormattingSignature(RunPropertiesEx runPropertiesEx)
        {
            var rPr = runPropertiesEx?.RunProperties;
            if (rPr == null) { return ""; }
            var sb = new StringBuilder();
            if (rPr.Strike != null)
            {
                if (rPr.Strike.Val?.Value ?? true)
                {
                    sb.Append("strike;");
                }
            }
            if (rPr.SmallCaps != null)
            {
                if (rPr.SmallCaps.Val?.Value ?? true)
                {
                    sb.Append("smallcaps;");
                }
            }
            if (rPr.VerticalTextAlignment?.Val != null)
            {
                var valEnum = rPr.VerticalTextAlignment.Val;
                if (valEnum.Value == VerticalPositionValues.Superscript)
                {
                    sb.Append("superscript;");
                }
                else if (valEnum.Value == VerticalPositionValues.Subscript)
                {
                    sb.Append("subscript;");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Passes the drawing to ProcessSmartArtCommon, resolving related parts against mainPart
        /// and numbering with the SmartArt counter.
        /// </summary>
        private string ProcessSmartArt(Drawing drawing, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state)
        {
            return ProcessSmartArtCommon(drawing, mainPart,
                id => TryGetPartById<OpenXmlPart>(mainPart, id),
                "SmartArt", ref state.SmartArtCounter,
                args.AllDetails, args.DetailKeysInOrder);
        }

        /// <summary>
        /// Finds the first descendant named "chart", reads its relationship id and resolves it
        /// against mainPart to a classic chart part, else to an extended chart part. An unresolved
        /// id leaves chartPart null, and the drawing is still passed to ProcessChartCommon.
        /// </summary>
        private string ProcessChart(Drawing chart, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state)
        {
            var chartNode = chart.Descendants().FirstOrDefault(e => e.LocalName == "chart");
            string chartId = null;
            if (chartNode != null)
            {
                chartId = chartNode.GetAttribute("id", NS_RELATIONSHIPS).Value;
            }

            OpenXmlPart chartPart = null;
            if (!string.IsNullOrEmpty(chartId))
            {
                // GetPartById throws for an unknown id; the exception is swallowed so the chart is
                // still described without its part.
                try
                {
                    chartPart = mainPart.GetPartById(chartId) as ChartPart;
                    if (chartPart == null)
                    {
                        chartPart = mainPart.GetPartById(chartId) as ExtendedChartPart;
                    }
                }
                catch (Exception)
                {
                    /* Relationship missing */
                }
            }

            return ProcessChartCommon(chart, ref state.ChartCounter,
                args.AllDetails, args.DetailKeysInOrder,
                chartPart);
        }

        private string Process3DModel(OpenXmlElement drawing, DocxProcessArgs args, DocxProcessingState state)
        {
            return Process3DModelCommon(drawing, ref state.Model3DCounter,
                args.AllDetails, args.DetailKeysInOrder);
        }

        /// <summary>
        /// Describes a DrawingML shape that carries text. Content comes from the first
        /// TextBoxContent, else from the first txBody element, by rendering its WordprocessingML
        /// paragraph, table and block content-control children into a private builder. With
        /// ExtractAllElements a numbered "[Textbox n]" entry is registered and its label returned;
        /// otherwise the content itself is returned. A shape with neither content nor alt text
        /// returns an empty string.
        /// </summary>
        private string ProcessTextBoxShape(Drawing drawing, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state)
        {
            // 1. Get Properties
            var altText = NoDescription;
            var dims = "";
            GetAltTextAndDimensions(drawing, ref altText, ref dims);

            // 2. Extract Text
            var sb = new StringBuilder();
            // Standard Textbox path
            OpenXmlElement txContent = drawing.Descendants<TextBoxContent>().FirstOrDefault();
            // DrawingML text body path
            if (txContent == null)
                txContent = drawing.Descendants().FirstOrDefault(e => e.LocalName == "txBody");

            if (txContent != null)
            {
                foreach (OpenXmlElement block in txContent.ChildElements)
                {
                    if (block is Paragraph para) { ProcessParagraph(para, mainPart, sb, args, state); }
                    else if (block is Table table) { ProcessTable(table, mainPart, sb, args, state); }
                    else if (block is SdtBlock sdt) { foreach (var p in sdt.Descendants<Paragraph>()) { ProcessParagraph(p, mainPart, sb, args, state); } }
                }
            }

            var content = sb.ToString().Trim();

            // 3. Format
            if (!string.IsNullOrEmpty(content) || altText != NoDescription)
            {
                string label;
                if (OOXML2Txt.ExtractAllElements)
                {
                    label = $"[Textbox {state.TextBoxCounter}]";
                    var details = new StringBuilder();
                    details.AppendLine(label);
                    if (altText != NoDescription) { AppendDetailLine(details, "Alt Text", altText); }
                    if (!string.IsNullOrEmpty(dims)) { AppendDetailLine(details, "Dimensions", dims); }
                    if (!string.IsNullOrEmpty(content)) { AppendDetailLine(details, "Content", content); }
                    args.AllDetails[label] = details;
                    args.DetailKeysInOrder.Add(label);

                    state.TextBoxCounter++;
                }
                else
                {
                    label = content;
                }
                return label;
            }
            return "";
        }

        /// <summary>
        /// Routes a drawing by the kind ProcessGraphicFrameCommon returns for it and its graphic
        /// data URI, compared case-insensitively. Other drawings with text go to ProcessWordArt
        /// when any run properties inside hold a child outside the WordprocessingML main namespace,
        /// else to ProcessTextBoxShape; drawings without text are described as an image of type
        /// "Shape/Unknown".
        /// </summary>
        private string ProcessGraphicFrame(Drawing drawing, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state)
        {
            // Watermark and hidden drawings produce no text and touch no counter.
            if (state.HandledWatermarkShapes.Contains(drawing) || IsObjectHidden(drawing)) { return ""; }
            var graphicData = drawing.Descendants<DocumentFormat.OpenXml.Drawing.GraphicData>().FirstOrDefault();
            var uri = graphicData?.Uri?.Value ?? "";

            var objectDetail = ProcessGraphicFrameCommon(drawing, uri);

            switch (objectDetail?.ToLower())
            {
                case "smartart":
                    return ProcessSmartArt(drawing, mainPart, args, state);
                case "chart":
                    return ProcessChart(drawing, mainPart, args, state);
                case "3d model":
                    return Process3DModel(drawing, args, state);
                case "picture":
                case "ink drawing":
                case "canvas":
                    return ProcessImageInGraphicFrame(drawing, objectDetail, mainPart, args, state);
                default:
                    if (drawing.Descendants<DocumentFormat.OpenXml.Drawing.Text>().Any() || drawing.Descendants<Text>().Any())
                    {
                        if (drawing.Descendants<RunProperties>().Any(rPr => rPr.ChildElements.Any(child => !child.NamespaceUri.Equals("http://schemas.openxmlformats.org/wordprocessingml/2006/main")))) { return ProcessWordArt(drawing, mainPart, args, state); }
                        return ProcessTextBoxShape(drawing, mainPart, args, state);
                    }
                    return ProcessImageInGraphicFrame(drawing, "Shape/Unknown", mainPart, args, state);
            }
        }

        /// <summary>
        /// Walks the BasedOn chain from styleId and returns the Indentation element of the first
        /// style that has one. The element is taken whole, so a derived style setting only a
        /// hanging value hides its base style's left value.
        /// </summary>
        private Indentation GetIndentationFromStyleHierarchy(string styleId, Styles styles)
        {
            if (string.IsNullOrEmpty(styleId) || styles == null) { return null; }
            var style = styles.Elements<Style>().FirstOrDefault(s => s.StyleId == styleId);
            while (style != null)
            {
                var indentation = style.StyleParagraphProperties?.Indentation;
                if (indentation != null) { return indentation; }
                var basedOnId = style.BasedOn?.Val?.Value;
                style = !string.IsNullOrEmpty(basedOnId) ? styles.Elements<Style>().FirstOrDefault(s => s.StyleId == basedOnId) : null;
            }
            return null;
        }
        /// <summary>
        /// Maps bookmark ids to their name and enclosed text for the bookmarks
        /// ProcessParagraphChildren will mark. Names starting with an underscore or one of the
        /// listed prefixes are skipped, as are bookmarks whose start and end lie in two different
        /// paragraphs.
        /// </summary>
        private Dictionary<string, Tuple<string, string>> BuildBookmarkMap(MainDocumentPart mainPart)
        {
            var bookmarkMap = new Dictionary<string, Tuple<string, string>>();
            if (mainPart.Document.Body == null) { return bookmarkMap; }

            var prefixes = new List<string>
            {
                "TOC",
                "TableOf",
                "OLE_",
                "_GoBack",
                "anchor-"
            };

            // Only body bookmarks are mapped, so bookmark starts in headers, notes or comments
            // produce no markers.
            foreach (var start in mainPart.Document.Body.Descendants<BookmarkStart>().Where(b => b.Name != null && !b.Name.Value.StartsWith("_")).ToList())
            {
                var name = start.Name.Value;
                var id = start.Id?.Value;
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name) && !prefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                {
                    // The matching end is the first BookmarkEnd in the body with the same id.
                    var end = mainPart.Document.Body.Descendants<BookmarkEnd>().FirstOrDefault(e => e.Id?.Value == id);
                    if (end != null)
                    {
                        var commonParaStart = start.Ancestors<Paragraph>().FirstOrDefault();
                        var commonParaEnd = end.Ancestors<Paragraph>().FirstOrDefault();

                        if (commonParaStart == null || commonParaEnd == null || commonParaStart == commonParaEnd)
                        {
                            var contentSb = new StringBuilder();
                            // The enclosed text is gathered from the siblings following the start;
                            // when the end is not a sibling, e.g. it sits inside a later
                            // hyperlink, collection runs on to the parent's last child.
                            var current = (OpenXmlElement)start;
                            while ((current = current.NextSibling()) != null)
                            {
                                if (current == end) { break; }
                                contentSb.Append(string.Concat(current.Descendants<Text>().Select(t => t.Text)));
                            }
                            bookmarkMap[id] = Tuple.Create(name, contentSb.ToString().Trim());
                        }
                    }
                }
            }
            return bookmarkMap;
        }
        /// <summary>
        /// Lists header and footer relationship ids in order of first appearance across every
        /// section properties element in the body, each once; sections referencing header ids A, B,
        /// A give [A, B].
        /// </summary>
        private Tuple<List<string>, List<string>> GetHeaderFooterOrder(MainDocumentPart mainPart)
        {
            var headerIds = new List<string>();
            var footerIds = new List<string>();
            if (mainPart.Document.Body == null) { return Tuple.Create(headerIds, footerIds); }
            foreach (var sectionProps in mainPart.Document.Body.Descendants<SectionProperties>().ToList())
            {
                foreach (var hr in sectionProps.Elements<HeaderReference>())
                {
                    if (hr.Id != null && !headerIds.Contains(hr.Id.Value)) { headerIds.Add(hr.Id.Value); }
                }
                foreach (var fr in sectionProps.Elements<FooterReference>())
                {
                    if (fr.Id != null && !footerIds.Contains(fr.Id.Value)) { footerIds.Add(fr.Id.Value); }
                }
            }
            return Tuple.Create(headerIds, footerIds);
        }
        /// <summary>
        /// Returns the paragraph's direct justification, else the first one found along its style's
        /// BasedOn chain, else null; a null paragraph also yields null.
        /// </summary>
        private JustificationValues? GetParagraphAlignment(Paragraph p, MainDocumentPart mainPart)
        {
            if (p?.ParagraphProperties?.Justification?.Val != null) { return p.ParagraphProperties.Justification.Val.Value; }
            var styleId = p?.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            if (string.IsNullOrEmpty(styleId) || mainPart?.StyleDefinitionsPart?.Styles == null) { return null; }
            var style = mainPart.StyleDefinitionsPart.Styles.Elements<Style>().FirstOrDefault(s => s.StyleId == styleId);
            while (style != null)
            {
                var justification = style.StyleParagraphProperties?.Justification?.Val?.Value;
                if (justification != null) { return justification; }
                var basedOnId = style.BasedOn?.Val?.Value;
                style = !string.IsNullOrEmpty(basedOnId) ? mainPart.StyleDefinitionsPart.Styles.Elements<Style>().FirstOrDefault(s => s.StyleId == basedOnId) : null;
            }
            return null;
        }
        /// <summary>
        /// Converts a paragraph's children into segments in document order. Deleted runs are
        /// dropped and inserted or moved-to content is kept, so tracked changes read as if
        /// accepted; moved-from runs fall to the default branch and add nothing.
        /// </summary>
        private void ProcessParagraphChildren(IEnumerable<OpenXmlElement> elements, List<Tuple<string, RunPropertiesEx>> segments, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state)
        {
            foreach (var element in elements)
            {
                if (element is DeletedRun || element is DeletedMathControl) { continue; }
                switch (element)
                {
                    case Run run:
                        ProcessRun(run, segments, mainPart, args, state);
                        break;
                    case InsertedRun ins:
                        foreach (var child in ins.ChildElements)
                        {
                            if (child is Run run) { ProcessRun(run, segments, mainPart, args, state); }
                            else if (child is Hyperlink hyperlink) { ProcessHyperlink(hyperlink, segments, mainPart, args, state); }
                        }
                        break;
                    case MoveTo moveTo:
                        foreach (var run in moveTo.Elements<Run>())
                        {
                            ProcessRun(run, segments, mainPart, args, state);
                        }
                        break;
                    case MoveToRun moveToRun:
                        foreach (var run in moveToRun.Elements<Run>())
                        {
                            ProcessRun(run, segments, mainPart, args, state);
                        }
                        break;
                    default:
                        // A smart tag's text is joined into one segment with no run properties, so
                        // formatting of its runs is not rendered.
                        if (element.LocalName == "smartTag")
                        {
                            var texts = element.Descendants().Where(d => d.LocalName == "t").Select(t => t.InnerText);
                            segments.Add(Tuple.Create(string.Concat(texts), new RunPropertiesEx(element.GetType())));
                        }
                        else if (element is Hyperlink hyperlink) { ProcessHyperlink(hyperlink, segments, mainPart, args, state); }
                        else if (element is BookmarkStart bookmarkStart && bookmarkStart.Id != null)
                        {
                            // A bookmark is marked only in ExtractAllElements mode and only if
                            // BuildBookmarkMap kept it. The inline marker "[B1]" is also the
                            // detail key, while the entry's heading reads "[B(ookmark)1]"; the
                            // number is stored so the matching end can write "[/B1]".
                            if (OOXML2Txt.ExtractAllElements && args.BookmarkMapById.TryGetValue(bookmarkStart.Id.Value, out var info))
                            {

                                int bmkNum = state.BookmarkCounter++;
                                var name = info.Item1;
                                var content = info.Item2;
                                var detailKey = $"[B{bmkNum}]";
                                var label = $"[B(ookmark){bmkNum}]";

                                var sb = new StringBuilder();
                                sb.AppendLine(label);
                                if (!string.IsNullOrEmpty(name))
                                {
                                    AppendDetailLine(sb, "Name", name);
                                }
                                if (!string.IsNullOrEmpty(content))
                                {
                                    AppendDetailLine(sb, "Content", content);
                                }
                                args.AllDetails[detailKey] = sb;
                                args.DetailKeysInOrder.Add(detailKey);

                                state.ProcessedBookmarkIds[bookmarkStart.Id.Value] = bmkNum;
                                segments.Add(Tuple.Create(detailKey, new RunPropertiesEx(element.GetType())));
                            }
                        }
                        else if (element is BookmarkEnd bookmarkEnd && bookmarkEnd.Id != null)
                        {
                            // An end whose start was never marked writes nothing.
                            if (state.ProcessedBookmarkIds.TryGetValue(bookmarkEnd.Id.Value, out var bmkNum))
                            {
                                var detailKey = $"[/B{bmkNum}]";
                                segments.Add(Tuple.Create(detailKey, new RunPropertiesEx(element.GetType())));
                            }
                        }
                        else if (element is SimpleField simpleField)
                        {
                            // A recognised simple field is replaced by its placeholder; any other
                            // keeps its cached result through its child runs.
                            var instruction = simpleField.Instruction?.Value?.Trim();
                            var placeholder = GetFieldPlaceholder(instruction);
                            if (placeholder != null)
                            {
                                segments.Add(Tuple.Create($"[Field: {placeholder}]", new RunPropertiesEx(element.GetType())));
                            }
                            else
                            {
                                foreach (var run in simpleField.ChildElements.OfType<Run>())
                                {
                                    ProcessRun(run, segments, mainPart, args, state);
                                }
                            }
                        }
                        else if (element is SdtElement sdtElement) { ProcessSdtElement(sdtElement, segments, mainPart, args, state); }
                        else if (element is DocumentFormat.OpenXml.Math.Paragraph mathPara)
                        {
                            // Only the first equation of a math paragraph is read, and only its
                            // text elements, so structure is lost: a fraction a over b reads
                            // "[Equation: ab]".
                            var mathElement = mathPara.GetFirstChild<DocumentFormat.OpenXml.Math.OfficeMath>();
                            if (mathElement != null)
                            {
                                var mathText = string.Concat(mathElement.Descendants<DocumentFormat.OpenXml.Math.Text>().Select(t => t.Text));
                                if (!string.IsNullOrEmpty(mathText))
                                {
                                    var label = $"[Equation: {mathText}]";
                                    segments.Add(Tuple.Create(label, new RunPropertiesEx(element.GetType())));
                                }
                            }
                        }
                        else if (element is DocumentFormat.OpenXml.Math.OfficeMath officeMath)
                        {
                            var mathText = string.Concat(officeMath.Descendants<DocumentFormat.OpenXml.Math.Text>().Select(t => t.Text));
                            if (!string.IsNullOrEmpty(mathText))
                            {
                                segments.Add(Tuple.Create($"[Equation: {mathText}]", new RunPropertiesEx(element.GetType())));
                            }
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Merges consecutive segments sharing a formatting signature and renders each group once
        /// with ApplyRunFormatting, using the properties of the group's first segment. Because
        /// currentProps changes only when formatting changes, the element-type tests for paragraph
        /// breaks also compare against that first segment's type.
        /// </summary>
        private string CoalesceAndFormatSegments(List<Tuple<string, RunPropertiesEx>> segments)
        {
            if (segments == null || !segments.Any()) { return string.Empty; }

            var finalFormattedBuilder = new StringBuilder();
            var currentRun = new StringBuilder(segments[0].Item1);
            var currentProps = segments[0].Item2;

            for (int i = 1; i < segments.Count; i++)
            {
                var nextText = segments[i].Item1;
                var nextProps = segments[i].Item2;

                // Parsed as (next type differs and is floating) or (current group is floating and
                // does not already end in two line breaks). Segments "[Image 1]" from a Picture
                // and then "Caption" from Text give "[Image 1]", a blank line, then "Caption".
                if (nextProps?.ElementType != currentProps?.ElementType && IsFloatingElement(nextProps?.ElementType) ||
                    IsFloatingElement(currentProps?.ElementType) && !currentRun.EndsWithLinebreaks(2)
                )
                {
                    currentRun.Append("\n\n");
                    currentRun.CollapseTrailingLinebreaks(2);
                }

                if (HaveSameFormatting(currentProps, nextProps)) { currentRun.Append(nextText); }
                else
                {
                    finalFormattedBuilder.Append(ApplyRunFormatting(currentRun.ToString(), currentProps?.RunProperties));
                    currentRun.Clear().Append(nextText);
                    currentProps = nextProps;
                }
            }

            finalFormattedBuilder.Append(ApplyRunFormatting(currentRun.ToString(), currentProps?.RunProperties));
            return finalFormattedBuilder.ToString();
        }

        /// <summary>
        /// Element types set off from surrounding text by a blank line in
        /// CoalesceAndFormatSegments; Drawing is not listed, so inline DrawingML objects stay in
        /// the line.
        /// </summary>
        private static readonly HashSet<Type> FloatingElementTypes = new HashSet<Type>
        {
            typeof(Picture),
            typeof(AlternateContent),
        };

        private bool IsFloatingElement(Type elementType)
        {
            return FloatingElementTypes.Contains(elementType);
        }

        /// <summary>
        /// Adapts this class to ExtractCellTextCommon: the object arguments are cast back to
        /// DocxProcessArgs and DocxProcessingState, and callbacks supply list prefixes, paragraph
        /// segments, the coalescer, paragraph indents and nested-table text. A nested table is
        /// rendered by ProcessTable into its own builder, trimmed at the end and passed to
        /// IndentTextBlock with a one-space indent.
        /// </summary>
        private string[] ExtractDocxTableCellText(OpenXmlElement cell, OpenXmlElement table, OpenXmlPartContainer mainPart, object args, object state)
        {
            var docxArgs = (DocxProcessArgs)args;
            var docxState = (DocxProcessingState)state;

            return ExtractCellTextCommon<RunPropertiesEx>(cell, table, mainPart,
                docxArgs.AllDetails, docxArgs.DetailKeysInOrder, docxArgs.IsInTable,
                para =>
                {
                    var result = TryGetListPrefix((Paragraph)para, (MainDocumentPart)mainPart, docxArgs, docxState, out var fullPrefix, out var subsequentIndent);
                    return (result, fullPrefix, subsequentIndent);
                },
                para =>
                {
                    var paraRunsWithFormatting = new List<Tuple<string, RunPropertiesEx>>();
                    ProcessParagraphChildren(para.ChildElements, paraRunsWithFormatting, (MainDocumentPart)mainPart, docxArgs, docxState);
                    return paraRunsWithFormatting;
                },
                CoalesceAndFormatSegments,
                para =>
                {
                    // The bibliography flag is read as it stands when the cell is reached, so
                    // indents are zeroed while a bibliography is in progress.
                    var indents = GetEffectiveIndents((Paragraph)para, (MainDocumentPart)mainPart, docxState.InBibliographySection);
                    return (indents.Item1, indents.Item2);
                },
                nestedTable =>
                {
                    var sb = new StringBuilder();
                    ProcessTable((Table)nestedTable, (MainDocumentPart)mainPart, sb, docxArgs, docxState);
                    return IndentTextBlock(sb.ToString().TrimEnd(), " ");
                });
        }

        /// <summary>
        /// Renders the paragraphs and tables among the given blocks into a new builder and trims
        /// the result; other block types, such as content controls, are ignored. Notes and comments
        /// use it, so their objects take numbers from the same counters as the body.
        /// </summary>
        private string ExtractBlockContent(IEnumerable<OpenXmlElement> blocks, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state)
        {
            var sb = new StringBuilder();
            foreach (var block in blocks)
            {
                if (block is Paragraph p) { ProcessParagraph(p, mainPart, sb, args, state); }
                else if (block is Table t) { ProcessTable(t, mainPart, sb, args, state); }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Writes a descriptive label for a content control when ExtractAllElements is set and the
        /// control is outside a table, then processes every run in the control. Later type matches
        /// overwrite earlier ones, so a control that also has plain-text properties is labelled
        /// "Text". A label appears only with at least one detail, so an unnamed rich-text control
        /// gets none; a checked box titled Agree gives "[Checkbox (Title: 'Agree', Value: Checked)]
        /// ".
        /// </summary>
        private void ProcessSdtElement(SdtElement sdtElement, List<Tuple<string, RunPropertiesEx>> segments, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state)
        {
            if (OOXML2Txt.ExtractAllElements && !args.IsInTable)
            {
                var sdtProperties = sdtElement.GetFirstChild<SdtProperties>();
                if (sdtProperties != null)
                {
                    var controlInfo = new List<string>();
                    var controlType = "Rich Text";

                    var alias = sdtProperties.GetFirstChild<SdtAlias>()?.Val?.Value;
                    if (!string.IsNullOrEmpty(alias)) controlInfo.Add($"Title: '{alias}'");
                    var tag = sdtProperties.GetFirstChild<Tag>()?.Val?.Value;
                    if (!string.IsNullOrEmpty(tag)) controlInfo.Add($"Tag: '{tag}'");

                    var checkBox = sdtProperties.GetFirstChild<SdtContentCheckBox>();
                    if (checkBox != null)
                    {
                        controlType = "Checkbox";
                        // Either the true or the one value counts as checked; any other or missing
                        // value reads as unchecked.
                        bool isChecked = checkBox.Checked?.Val?.Value == A14.OnOffValues.True || checkBox.Checked?.Val?.Value == A14.OnOffValues.One;
                        controlInfo.Add(isChecked ? "Value: Checked" : "Value: Unchecked");
                    }

                    var dropDownList = sdtProperties.GetFirstChild<SdtContentDropDownList>();
                    if (dropDownList != null)
                    {
                        controlType = "DropDown List";
                        var options = dropDownList.Elements<ListItem>().Select(i => i.DisplayText?.Value);
                        // Options without display text are left out of the list.
                        controlInfo.Add($"Options: '{string.Join(", ", options.Where(o => !string.IsNullOrEmpty(o)))}'");
                    }

                    var comboBox = sdtProperties.GetFirstChild<SdtContentComboBox>();
                    if (comboBox != null)
                    {
                        controlType = "Combobox";
                        var options = comboBox.Elements<ListItem>().Select(i => i.DisplayText?.Value);
                        controlInfo.Add($"Options: '{string.Join(", ", options.Where(o => !string.IsNullOrEmpty(o)))}'");
                    }

                    var datePicker = sdtProperties.GetFirstChild<SdtContentDate>();
                    if (datePicker != null)
                    {
                        controlType = "Date Picker";
                        var dateFormat = datePicker.DateFormat?.Val?.Value;
                        if (!string.IsNullOrEmpty(dateFormat)) controlInfo.Add($"Format: '{dateFormat}'");
                    }

                    if (sdtProperties.GetFirstChild<SdtContentText>() != null) controlType = "Text";

                    if (controlInfo.Any())
                    {
                        var label = $"[{controlType} ({string.Join(", ", controlInfo)})]";
                        segments.Add(Tuple.Create(label + " ", new RunPropertiesEx(typeof(SdtElement))));
                    }
                }
            }

            // Descendants are used, so runs nested in hyperlinks or other wrappers inside the
            // control are processed as plain runs, without link brackets.
            foreach (var run in sdtElement.Descendants<Run>())
            {
                ProcessRun(run, segments, mainPart, args, state);
            }
        }

        /// <summary>
        /// Finds a cell's alignment in falling precedence: the first paragraph's direct or style
        /// justification, a justification in the cell properties, the row's table justification,
        /// the table style's table justification, then the table style's paragraph justification;
        /// null when none is set.
        /// </summary>
        private JustificationValues? GetCellContentAlignment(TableCell cell, Table table, MainDocumentPart mainPart)
        {
            var paraAlign = GetParagraphAlignment(cell.Elements<Paragraph>().FirstOrDefault(), mainPart);
            if (paraAlign != null) { return paraAlign; }

            var cellAlign = cell.TableCellProperties?.GetFirstChild<Justification>()?.Val;
            if (cellAlign != null) { return cellAlign.Value; }

            // Rows and table styles hold a table justification, whose values are paragraph ones too.
            var rowAlign = (cell.Parent as TableRow)?.TableRowProperties?.GetFirstChild<TableJustification>()?.Val;
            // The table value is converted through its XML string, e.g. "center", into the
            // paragraph value of the same name.
            if (rowAlign != null) { return new JustificationValues(rowAlign.InnerText); }

            var tableStyleId = table.GetFirstChild<TableProperties>()?.TableStyle?.Val?.Value;
            if (!string.IsNullOrEmpty(tableStyleId))
            {
                if (mainPart.StyleDefinitionsPart?.Styles != null)
                {
                    var style = mainPart.StyleDefinitionsPart.Styles.Elements<Style>().FirstOrDefault(s => s.StyleId == tableStyleId && s.Type == StyleValues.Table);
                    var stylePropsAlign = style?.StyleTableProperties?.GetFirstChild<TableJustification>()?.Val;
                    if (stylePropsAlign != null) { return new JustificationValues(stylePropsAlign.InnerText); }

                    var stylePropsParaAlign = style?.StyleParagraphProperties?.GetFirstChild<Justification>()?.Val;
                    if (stylePropsParaAlign != null) { return stylePropsParaAlign.Value; }
                }
            }
            return null;
        }

        private string ProcessWordArt(Drawing drawing, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state)
        {
            return ProcessWordArtCommon(drawing,
                ref state.WordArtCounter,
                args.AllDetails, args.DetailKeysInOrder);
        }

        /// <summary>
        /// Finds watermarks in one header or footer part, in ExtractAllElements mode only. A
        /// drawing anchored behind the text counts, as does a VML shape whose style centres it
        /// horizontally. Its text, or else a description of its picture, goes to
        /// FoundWatermarkTexts and the element to HandledWatermarkShapes, so later rendering of the
        /// part skips it.
        /// </summary>
        private void ProcessWatermarks(OpenXmlPart headerOrFooterPart, DocxProcessArgs args, DocxProcessingState state)
        {
            if (!OOXML2Txt.ExtractAllElements) { return; }
            // The main part is reached through the header's package, since the image description
            // helpers take it.
            var mainPart = ((WordprocessingDocument)headerOrFooterPart.OpenXmlPackage).MainDocumentPart;

            // ToList takes a snapshot of all descendants before the walk.
            foreach (var element in headerOrFooterPart.RootElement.Descendants().ToList())
            {
                if (IsObjectHidden(element)) { continue; }

                if (element is Drawing drawing)
                {
                    var anchor = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor>().FirstOrDefault();
                    if (anchor?.BehindDoc?.Value == true)
                    {
                        var text = string.Concat(drawing.Descendants().Where(e => e is DocumentFormat.OpenXml.Drawing.Text || e is Text).Select(e => e.InnerText)).Trim();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            state.FoundWatermarkTexts.Add(text);
                        }
                        else // Picture watermark
                        {
                            var blip = drawing.Descendants<Blip>().FirstOrDefault();
                            var imagePart = TryGetPartById<ImagePart>(headerOrFooterPart, blip?.Embed?.Value);
                            // Pictures are deduplicated by a hash of their bytes, so the same
                            // image behind several headers is described once; without a hash a new
                            // GUID makes the key unique, so such a picture is always described.
                            var imageHash = GetImageHash(imagePart) ?? Guid.NewGuid().ToString();
                            if (state.HandledPictureWatermarkHashes.Add(imageHash))
                            {
                                // Describing the picture registers an image detail entry and takes
                                // the next image number, as any body image would.
                                var imageDesc = ProcessImageInGraphicFrame(drawing, "Picture Watermark", mainPart, args, state);
                                if (!string.IsNullOrEmpty(imageDesc)) { state.FoundWatermarkTexts.Add(imageDesc); }
                            }
                        }
                        state.HandledWatermarkShapes.Add(drawing);
                    }
                }
                else if (element is Shape shape)
                {
                    // Legacy VML watermarks are centered shapes
                    var style = shape.Style?.Value;
                    if (style?.Contains("mso-position-horizontal:center") == true)
                    {
                        string watermarkText = null;
                        var textBox = shape.Descendants<TextBox>().FirstOrDefault();
                        if (textBox != null)
                        {
                            // Text is sought in the text box first, then in the alt text, then in
                            // the text path string.
                            watermarkText = string.Concat(textBox.Descendants<Text>().Select(t => t.Text));
                        }
                        if (string.IsNullOrWhiteSpace(watermarkText) && shape.Alternate != null) { watermarkText = shape.Alternate.Value; }

                        // Fallback to TextPath for VML watermarks which store text there
                        if (string.IsNullOrWhiteSpace(watermarkText))
                        {
                            var textPath = shape.Descendants<TextPath>().FirstOrDefault();
                            if (textPath != null) { watermarkText = textPath.String?.Value; }
                        }

                        if (!string.IsNullOrWhiteSpace(watermarkText))
                        {
                            state.FoundWatermarkTexts.Add(watermarkText.Trim());
                        }
                        else // Check for picture watermark in legacy shape
                        {
                            var imageData = shape.Descendants<ImageData>().FirstOrDefault();
                            var imagePart = TryGetPartById<ImagePart>(headerOrFooterPart, imageData?.RelationshipId?.Value);
                            var imageHash = GetImageHash(imagePart) ?? Guid.NewGuid().ToString();
                            if (state.HandledPictureWatermarkHashes.Add(imageHash))
                            {
                                var picture = shape.Ancestors<Picture>().FirstOrDefault();
                                if (picture != null)
                                {
                                    // Called before the shape is added to HandledWatermarkShapes
                                    // below, so ProcessVmlPicture does not skip it; the header's
                                    // image part is passed because the image relationship belongs
                                    // to that part.
                                    var imageDesc = ProcessVmlPicture(picture, mainPart, imagePart, args, state);
                                    if (!string.IsNullOrEmpty(imageDesc)) { state.FoundWatermarkTexts.Add(imageDesc); }
                                }
                            }
                        }
                        state.HandledWatermarkShapes.Add(shape);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the Base64 SHA-256 digest of the image bytes, or null for a missing part, an
        /// empty stream or any exception while reading.
        /// </summary>
        private string GetImageHash(ImagePart imagePart)
        {
            if (imagePart == null) return null;
            try
            {
                using (var stream = imagePart.GetStream())
                {
                    if (stream == null || stream.Length == 0) return null;
                    using (var sha256 = System.Security.Cryptography.SHA256.Create())
                    {
                        return Convert.ToBase64String(sha256.ComputeHash(stream));
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first-line and continuation indents in spaces from GetParagraphIndentation,
        /// both forced to zero inside a bibliography so entries start at the margin.
        /// </summary>
        private Tuple<int, int> GetEffectiveIndents(Paragraph para, MainDocumentPart mainPart, bool inBibliography)
        {
            var indents = GetParagraphIndentation(para, mainPart);
            int paragraphIndentSpaces = indents.Item1;
            int wrapIndentSpaces = indents.Item2;

            if (inBibliography)
            {
                paragraphIndentSpaces = 0;
                wrapIndentSpaces = 0;
            }

            return Tuple.Create(paragraphIndentSpaces, wrapIndentSpaces);
        }

        /// <summary>
        /// Turns a field instruction into the label used inside "[Field: ...]", or returns null so
        /// the field keeps its cached result: outside ExtractAllElements mode, for an empty
        /// instruction, or for a type not in FieldPlaceholderMap. A \@ switch adds its format: DATE
        /// \@ "d MMMM yyyy" splits into five words, the quoted words are rejoined up to the one
        /// ending in a quote and the quotes trimmed, giving "Date (Format: 'd MMMM yyyy')".
        /// </summary>
        private string GetFieldPlaceholder(string instruction)
        {
            if (string.IsNullOrWhiteSpace(instruction) || !OOXML2Txt.ExtractAllElements)
            {
                return null;
            }

            // Splitting only on spaces leaves tabs inside words.
            var parts = instruction.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return null;
            }

            var fieldType = parts[0].ToUpperInvariant();
            string format = null;

            for (int i = 1; i < parts.Length; i++)
            {
                // Only the first \@ switch is read; other switches are ignored.
                if (parts[i] == "\\@" && i + 1 < parts.Length)
                {
                    // Format string could be quoted with spaces, so we join until the next quote.
                    if (parts[i + 1].StartsWith("\""))
                    {
                        var formatParts = new List<string>();
                        for (int j = i + 1; j < parts.Length; j++)
                        {
                            formatParts.Add(parts[j]);
                            if (parts[j].EndsWith("\""))
                            {
                                break;
                            }
                        }
                        format = string.Join(" ", formatParts).Trim('\"');
                    }
                    else
                    {
                        format = parts[i + 1].Trim('\"');
                    }
                    break;
                }
            }

            if (!FieldPlaceholderMap.TryGetValue(fieldType, out var baseLabel))
            {
                return null;
            }

            // The map's brackets are removed because callers add their own, so "[Page #]" becomes
            // "Page #".
            string label = baseLabel.Trim('[', ']');
            if (!string.IsNullOrEmpty(format))
            {
                return $"{label} (Format: '{format}')";
            }

            return label;
        }
    }
}
