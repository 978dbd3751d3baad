/*
 * Turns a WordprocessingDocument into one plain-text StringBuilder in a fixed order. With
 * OOXML2Txt.ExtractAllElements set, document properties, deduplicated header and footer lines and
 * watermark texts come first, closed by a divider when anything was written. The body follows
 * element by element, then a details block listing the objects registered during the walk, then
 * footnotes and endnotes. One DocxProcessArgs holds lookup maps built up front plus collections
 * the walk fills, and one DocxProcessingState holds counters and flags; both go to every helper,
 * so image, link and note numbers run across the whole document. Multi-column sections are marked
 * by writing a numbered placeholder token and replacing it once the section's properties are met.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace OOXML2Txt.Extractors
{
    /// <summary>
    /// DOCX document-level text extraction helpers.
    /// </summary>
    public partial class DocxExtractor : OoxmlTextExtractorBase
    {
        /// <summary>
        /// Each nesting level above the list's lowest defined level adds this many spaces on top of
        /// the level's own indent; see TryGetNumberingProperties.
        /// </summary>
        private const int ListLevelIndentSpaces = 4;
        /// <summary>
        /// Width that a numbered label plus its space is padded to, so "1." becomes "1.  " and the
        /// text of items 1 to 9 starts in the same column.
        /// </summary>
        private const int ListLabelPadding = 4;
        /// <summary>
        /// Twips become spaces by integer division by this value, so a 720-twip indent gives 5
        /// spaces and 1000 twips gives 6.
        /// </summary>
        private const int TwipsPerSpace = 144;
        private const string DefaultBulletChar = "-";
        /// <summary>
        /// Prefix of the section placeholder tokens; the index and a closing "__" are appended, so
        /// the token for index 1 never matches inside the token for index 10 when
        /// StringBuilder.Replace searches for it.
        /// </summary>
        private const string SectionStart = "__SECTION_START_";

        /// <summary>
        /// Paragraph style ids, matched case-insensitively, that make IsPreformattedParagraph treat
        /// a paragraph as code.
        /// </summary>
        private static readonly HashSet<string> CodeStyles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Code", "Preformatted", "NoSpacing", "SourceCode", "CodeBlock", "Code Text"
        };

        /// <summary>
        /// Style ids that TryGetNumberingProperties turns into a synthetic bullet list when a
        /// paragraph has no usable numbering properties. This set is tested before NumberedStyles,
        /// so "ListItem", which is in both, yields bullets.
        /// </summary>
        private static readonly HashSet<string> BulletStyles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AufzhlungStrich", "Aufzählung", "ListBullet", "Bullet", "Bullet1", "Bullet2", "Bullet3", "BulletDefault",
            "BulletList", "UnorderedList", "ListBullet1", "ListBullet2", "ListBullet3", "PunktListe", "Punkt", "ListePunkt",
            "BulletStyle", "BulletPoint", "CustomBullet", "StandardBullet", "DefaultBullet", "SimpleBullet", "EnumBullet",
            "ItemBullet", "ListItem"
        };

        /// <summary>
        /// Style ids that make such a paragraph a synthetic decimal list labelled "%1.".
        /// </summary>
        private static readonly HashSet<string> NumberedStyles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Listenabsatz", "ListNumber", "Numbered", "Numbered1", "Numbered2", "NumberedList", "OrderedList",
            "Listen-Absatz", "ListContinue", "OL", "ListItem"
        };

        /// <summary>
        /// Field types, keyed by the first word of a field instruction, that GetFieldPlaceholder
        /// replaces with a label instead of the field's cached result; the brackets are stripped
        /// there, so a PAGE field reads "[Field: Page #]".
        /// </summary>
        protected static readonly Dictionary<string, string> FieldPlaceholderMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "PAGE", "[Page #]" },
            { "NUMPAGES", "[Num Pages]" },
            { "SECTION", "[Section #]" },
            { "SECTIONPAGES", "[Section Pages]" },
            { "DATE", "[Date]" },
            { "TIME", "[Time]" },
            { "CREATEDATE", "[Creation Date]" },
            { "SAVEDATE", "[Save Date]" },
            { "PRINTDATE", "[Print Date]" },
            { "FILENAME", "[File Name]" },
            { "FILEPATH", "[File Path]" },
            { "FILESIZE", "[File Size]" },
            { "AUTHOR", "[Author]" },
            { "LASTSAVEDBY", "[Last Saved By]" },
            { "REVNUM", "[Revision #]" },
            { "DOCPROPERTY", "[Doc Property]" }
        };

        /// <summary>
        /// Extracts all text content from a WordProcessing document, including headers, footers, body text,
        /// tables, hyperlinks, footnotes, and endnotes. The output mimics a logical read-through of the document.
        /// Maintains the original document order and applies basic formatting (lists, links, etc).
        /// </summary>
        /// <param name="openXmlDocument">The OpenXML document object cast to WordprocessingDocument.</param>
        /// <returns>A StringBuilder containing the extracted text.</returns>
        public override StringBuilder ExtractAllText(object openXmlDocument)
        {
            // The cast throws InvalidCastException for any other object.
            var wordDoc = (WordprocessingDocument)openXmlDocument;
            var output = new StringBuilder();
            var mainPart = wordDoc.MainDocumentPart;

            // This object will hold the mutable state for the duration of the extraction process.
            var state = new DocxProcessingState();

            // Lookup maps are built once from the numbering, styles and body; the other
            // collections start empty and fill while the body is walked, so the details and note
            // sections at the end list only what the processed text referenced.
            var args = new DocxProcessArgs
            {
                NumberingMap = BuildNumberingMap(mainPart),
                NumberingStartMap = BuildNumberingStartMap(mainPart),
                NumberingSequence = new Dictionary<long, Dictionary<int, int>>(),
                NumberingMinLevelMap = new Dictionary<string, int>(),
                NumberingInstanceToAbstractMap = new Dictionary<string, long>(),
                FootnoteIds = new Dictionary<long, int>(),
                EndnoteIds = new Dictionary<long, int>(),
                AllDetails = new Dictionary<string, StringBuilder>(),
                DetailKeysInOrder = new List<string>(),
                BookmarkMapById = BuildBookmarkMap(mainPart),
                IsInTable = false
            };
            // Derived from the finished NumberingMap, so it can only be set after the initializer.
            args.NumberingMinLevelMap = BuildNumberingMinLevelMap(args.NumberingMap);

            // AppendWatermarks must follow both AppendSection calls, because watermark texts are
            // collected while those parts are scanned.
            if (OOXML2Txt.ExtractAllElements)
            {
                var docProps = BuildDocumentPropertiesMap(wordDoc);
                AppendDocumentProperties(output, docProps);

                var hfOrder = GetHeaderFooterOrder(mainPart);

                // The label is plural when more than one distinct part is referenced, e.g. two
                // header parts give "[Headers]".
                AppendSection(mainPart, output, hfOrder.Item1, hfOrder.Item1.Count > 1 ? "Headers" : "Header", p => ((HeaderPart)p).Header.Elements<Paragraph>(), args, state);
                AppendSection(mainPart, output, hfOrder.Item2, hfOrder.Item2.Count > 1 ? "Footers" : "Footer", p => ((FooterPart)p).Footer.Elements<Paragraph>(), args, state);

                AppendWatermarks(output, state);
            }

            // Lets GenerateListLabel key its counters by abstract definition, so numbering
            // instances built on the same abstract definition continue one count; instances
            // lacking either id are left out and are later keyed by a hash of their own id.
            if (mainPart.NumberingDefinitionsPart?.Numbering != null)
            {
                foreach (var numInst in mainPart.NumberingDefinitionsPart.Numbering.Elements<NumberingInstance>())
                {
                    if (numInst.NumberID?.Value != null && numInst.AbstractNumId?.Val?.Value != null)
                    {
                        args.NumberingInstanceToAbstractMap[numInst.NumberID.Value.ToString()] = numInst.AbstractNumId.Val.Value;
                    }
                }
            }

            // Trim trailing line break sequence and add a divider before appending the body
            if (output.Length > 0)
            {
                output.ReplaceLastLineBreak($"--------{Environment.NewLine}{Environment.NewLine}");
            }

            // Add a placeholder for section properties which might appear later
            string sectionPlaceholder = "";
            if (OOXML2Txt.ExtractAllElements)
            {
                // A section's extent is known only when its closing section properties appear, so
                // a token is written now and replaced later; the first token carries index 0.
                sectionPlaceholder = $"{SectionStart}{state.SectionMarkerIndex}__";
                output.Append(sectionPlaceholder);
            }

            // Body text extraction
            var bodyElements = mainPart.Document.Body.Elements().ToList();
            int i = 0;
            while (i < bodyElements.Count)
            {
                // A paragraph carrying section properties closes a section. With two or more
                // columns the open token becomes a begin marker and an end marker goes at the last
                // line break written so far; with one column, or no column count set, the token is
                // removed. A new token is then appended for the next section. This runs before the
                // paragraph's own content is processed.
                if (OOXML2Txt.ExtractAllElements && bodyElements[i] is Paragraph paraWithSectionProperties)
                {
                    var sectionProps = paraWithSectionProperties.ParagraphProperties?.GetFirstChild<SectionProperties>();
                    if (sectionProps != null)
                    {
                        int? colCount = sectionProps.GetFirstChild<Columns>()?.ColumnCount?.Value;
                        int columns = colCount ?? 1;

                        var replacementStart = $"[Begin {columns}-column section]{Environment.NewLine}";
                        var replacementEnd = $"[End {columns}-column section]{Environment.NewLine}{Environment.NewLine}";

                        if (columns > 1)
                        {
                            output.Replace(sectionPlaceholder, replacementStart);
                            output.ReplaceLastLineBreak(replacementEnd);
                        }
                        else { output.Replace(sectionPlaceholder, ""); }
                        state.SectionMarkerIndex++;
                        sectionPlaceholder = $"{SectionStart}{state.SectionMarkerIndex}__";
                        output.Append(sectionPlaceholder);
                    }
                }

                // ProcessPreformattedParagraph consumes the whole run of consecutive preformatted
                // paragraphs and leaves i on the first element after them, hence the continue
                // without i++.
                if (bodyElements[i] is Paragraph para && IsPreformattedParagraph(para))
                {
                    ProcessPreformattedParagraph(output, bodyElements, ref i);
                    continue; // The inner method advances the index over the preformatted paragraphs.
                }

                // Manually handle drop caps
                if (bodyElements[i] is Paragraph dropCapPara && IsDropCapFrame(dropCapPara))
                {
                    // The frame's letters are joined to the next paragraph's text in a new
                    // paragraph with one plain run, e.g. "T" and "he story" become "The story";
                    // that paragraph has no properties, so the following paragraph's list label,
                    // indentation and run formatting are not applied.
                    string dropCapLetter = string.Concat(dropCapPara.Descendants<Text>().Select(t => t.Text));
                    i++;
                    if (i < bodyElements.Count && bodyElements[i] is Paragraph nextPara)
                    {
                        string textAfterDropCap = string.Concat(nextPara.Descendants<Text>().Select(t => t.Text));
                        if (!string.IsNullOrEmpty(textAfterDropCap))
                        {
                            var mergedPara = new Paragraph();
                            mergedPara.Append(new Run(new Text(dropCapLetter + textAfterDropCap)));
                            ProcessParagraph(mergedPara, mainPart, output, args, state);
                            i++;
                            continue;
                        }
                    }
                    // Reached when no paragraph follows, or the next one has no text: the drop-cap
                    // letter is dropped and only the frame, already passed above, is skipped.
                    continue;
                }

                // Only paragraphs, tables and block content controls produce text; other body
                // children, such as the body's own section properties, are passed over. In a block
                // content control every descendant paragraph is processed on its own, including
                // paragraphs inside its tables, so such tables are flattened into lines.
                if (bodyElements[i] is Paragraph p) { ProcessParagraph(p, mainPart, output, args, state); }
                else if (bodyElements[i] is Table t) { ProcessTable(t, mainPart, output, args, state); }
                else if (bodyElements[i] is SdtBlock sdt) { foreach (var sdtParagraph in sdt.Descendants<Paragraph>()) { ProcessParagraph(sdtParagraph, mainPart, output, args, state); } }
                i++;
            }

            if (OOXML2Txt.ExtractAllElements)
            {
                // FindLastIndex yields -1 when no paragraph carries section properties, and
                // Skip(0) then tests the whole body.
                int finalSectionParaIndex = bodyElements.FindLastIndex(e => e is Paragraph p && p.ParagraphProperties?.GetFirstChild<SectionProperties>() != null);
                // Only when real content follows the last section break, or the start of a body
                // without one, is the final section wrapped; otherwise its marker is just removed.
                if (bodyElements.Skip(finalSectionParaIndex + 1).Any(e => !(e is SectionProperties) && !(e is OpenXmlMiscNode)))
                {
                    // The last section's column count comes from the section properties placed
                    // directly in the body.
                    int? colCount = mainPart.Document.Body.GetFirstChild<SectionProperties>()?.GetFirstChild<Columns>()?.ColumnCount?.Value;
                    int columns = colCount ?? 1;
                    // Unlike the markers set inside the loop, this begin marker is preceded by a
                    // line break and the end marker is appended after all body text.
                    string replacementStart = columns > 1 ? $"{Environment.NewLine}[Begin {columns}-column section]{Environment.NewLine}" : "";
                    output.Replace(sectionPlaceholder, replacementStart);
                    if (columns > 1) { output.AppendLine($"[End {columns}-column section]"); }
                }
                else
                {
                    output.Replace(sectionPlaceholder, "");
                }
            }

            // Entries are printed in the order their keys were registered; a key with no entry in
            // AllDetails is skipped.
            if (args.DetailKeysInOrder.Any())
            {
                output.CollapseTrailingLinebreaks(3);
                output.AppendLine("[Referenced Object Details]");
                foreach (var key in args.DetailKeysInOrder)
                {
                    if (args.AllDetails.TryGetValue(key, out var detailSb))
                    {
                        output.Append(detailSb.ToString());
                        output.AppendLine();
                    }
                }
            }

            // Append footnotes and endnotes to the end of the document text.
            AppendNotes(mainPart, output, args.FootnoteIds, true, args, state);
            // Only notes referenced from text already processed are printed, because FootnoteIds
            // and EndnoteIds are filled by ProcessRun as references are met.
            AppendNotes(mainPart, output, args.EndnoteIds, false, args, state);

            output.CollapseTrailingLinebreaks(1);

            return output;
        }

        /// <summary>
        /// Renders the given header or footer parts, in the given order, into a temporary builder,
        /// then writes each distinct non-blank line once under a bracketed label, so a header
        /// repeated across sections appears once.
        /// </summary>
        private void AppendSection(MainDocumentPart mainPart, StringBuilder output, List<string> orderedPartIds, string sectionLabel, Func<OpenXmlPart, IEnumerable<Paragraph>> getParagraphs, DocxProcessArgs args, DocxProcessingState state)
        {
            if (orderedPartIds == null || !orderedPartIds.Any()) { return; }

            var tempSb = new StringBuilder();
            var originalOutput = output;
            try
            {
                // Only the local parameter is redirected to the temporary builder and restored in
                // finally; the caller's builder is untouched until the labelled lines are written.
                output = tempSb;
                foreach (var partId in orderedPartIds)
                {
                    try
                    {
                        // GetPartById throws KeyNotFoundException for an id with no relationship,
                        // which skips only that part.
                        var part = mainPart.GetPartById(partId);
                        // Watermarks are scanned before the part's paragraphs so their shapes are
                        // already in HandledWatermarkShapes when ProcessParagraph reaches them,
                        // and they render as empty text.
                        ProcessWatermarks(part, args, state);

                        // The delegates passed from ExtractAllText return only direct paragraph
                        // children, so tables in headers and footers are not read.
                        var paragraphs = getParagraphs(part);
                        if (paragraphs == null) { continue; }

                        foreach (var para in paragraphs)
                        {
                            ProcessParagraph(para, mainPart, output, args, state);
                        }
                    }
                    catch (KeyNotFoundException) { /* skip corrupt parts */ }
                }
            }
            finally { output = originalOutput; }

            // Trimming removes the blank line each paragraph ends with, and also any leading
            // indentation of the first line.
            string sectionContent = tempSb.ToString().Trim();
            if (!string.IsNullOrEmpty(sectionContent))
            {
                output.AppendLine($"[{sectionLabel}]");
                // Splitting on both characters with RemoveEmptyEntries drops blank lines;
                // HashSet.Add returns false for a repeat, so the lines "Title", "Page 1", "Title"
                // produce only the first two.
                var lines = sectionContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                var emittedLines = new HashSet<string>();
                foreach (var line in lines)
                {
                    if (emittedLines.Add(line))
                    {
                        AppendDetailLine(output, "", line);
                    }
                }
                output.AppendLine();
            }
        }

        /// <summary>
        /// Writes the texts gathered by ProcessWatermarks under one label; the set already holds
        /// each text once.
        /// </summary>
        private void AppendWatermarks(StringBuilder output, DocxProcessingState state)
        {
            if (state.FoundWatermarkTexts.Any())
            {
                output.AppendLine("[Watermark]");
                foreach (var text in state.FoundWatermarkTexts)
                {
                    AppendDetailLine(output, "", text);
                }
                output.AppendLine();
            }
        }
    }
}
