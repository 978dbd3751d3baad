/*
 * Renders single paragraphs and works out list labels. ProcessParagraph asks TryGetListPrefix for
 * a prefix, collects segments from its children (ProcessRun covers a run's text, special
 * characters, fields, note and comment references and embedded objects), coalesces them, and wraps
 * the result either under the list prefix or with indents derived from twips. Labels come from
 * maps built once per document by BuildNumberingMap and BuildNumberingStartMap and from the
 * counters in DocxProcessArgs.NumberingSequence, which change as each item is labelled, so
 * paragraphs must be processed in document order. The nested classes at the end carry the
 * per-extraction arguments and mutable state.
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
    /// DOCX paragraph/run-level text extraction and formatting helpers.
    /// </summary>
    public partial class DocxExtractor
    {
        /// <summary>
        /// InnerText includes the instruction text of fields, which is where this marker is found.
        /// </summary>
        private bool IsBibliographyEntry(Paragraph para)
        {
            // Zotero and Mendeley often place a non-text marker field in bibliography paragraphs.
            // Even if the entry is beside a heading, treat the paragraph as bibliography.
            return para.InnerText.Contains("CSL_BIBLIOGRAPHY");
        }

        /// <summary>
        /// Runs that differ only in properties outside the signature, such as bold, compare equal
        /// and are merged.
        /// </summary>
        private bool HaveSameFormatting(RunPropertiesEx p1, RunPropertiesEx p2)
        {
            // Compare formatting using its signature
            return GetFormattingSignature(p1) == GetFormattingSignature(p2);
        }

        /// <summary>
        /// An empty string passes because All is true for no characters; ApplyRunFormatting never
        /// passes one.
        /// </summary>
        private bool CanBeTranslatedToScript(string text)
        {
            // Checks if the text is composed solely of characters that have superscript or subscript equivalents.
            return text.All(c => char.IsDigit(c) || c == '+' || c == '-');
        }

        /// <summary>
        /// Maps each numbering instance id, as a string, to level index and NumberingLevelInfo
        /// taken from its abstract definition; level definitions inside an instance's overrides are
        /// not read. Abstract definitions sharing an id keep the first, and those with no id group
        /// under -1.
        /// </summary>
        private Dictionary<string, Dictionary<int, NumberingLevelInfo>> BuildNumberingMap(MainDocumentPart mainPart)
        {
            var numberingMap = new Dictionary<string, Dictionary<int, NumberingLevelInfo>>();
            var numbering = mainPart.NumberingDefinitionsPart?.Numbering;
            if (numbering == null) { return numberingMap; }

            var styles = mainPart.StyleDefinitionsPart?.Styles;
            var abstractNums = numbering.Elements<AbstractNum>()
                .GroupBy(an => an.AbstractNumberId?.Value ?? -1)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var numInst in numbering.Elements<NumberingInstance>())
            {
                int? abstractId = numInst.AbstractNumId?.Val?.Value;
                if (abstractId.HasValue && abstractNums.TryGetValue(abstractId.Value, out var abstractNum))
                {
                    var levelInfoMap = new Dictionary<int, NumberingLevelInfo>();
                    string styleLink = abstractNum.StyleLink?.Val?.Value;
                    var styleIndent = GetIndentationFromStyleHierarchy(styleLink, styles);

                    foreach (var level in abstractNum.Elements<Level>())
                    {
                        int levelIndex = level.LevelIndex?.Value ?? 0;
                        var levelIndent = level.GetFirstChild<ParagraphProperties>()?.Indentation;

                        // The indent in twips is the linked style's left indent plus the level's
                        // left indent, plus its first-line or minus its hanging value; no style,
                        // left 720 and hanging 360 give 360 twips. Values that do not parse count
                        // as 0.
                        int.TryParse(styleIndent?.Left?.Value ?? styleIndent?.Start?.Value, out int indent);
                        int.TryParse(levelIndent?.Left?.Value ?? levelIndent?.Start?.Value, out int levelLeft);
                        indent += levelLeft;

                        if (int.TryParse(levelIndent?.FirstLine?.Value, out int firstLine))
                        {
                            indent += firstLine;
                        }
                        else if (int.TryParse(levelIndent?.Hanging?.Value, out int hanging))
                        {
                            indent -= hanging;
                        }

                        var numberingFormat = level.Elements<NumberingFormat>().FirstOrDefault();
                        string format = "decimal";
                        if (numberingFormat != null)
                        {
                            // The raw val attribute is lower-cased, so "lowerLetter" is stored as
                            // "lowerletter" to match FormatNumber; a level without a format
                            // element is decimal.
                            var formatAttribute = numberingFormat.GetAttribute("val", numberingFormat.NamespaceUri);
                            if (!string.IsNullOrEmpty(formatAttribute.Value))
                            {
                                format = formatAttribute.Value.ToLowerInvariant();
                            }
                        }

                        // A level without level text gets "%n." for its own position, e.g. level
                        // index 1 gives "%2.".
                        string levelText = level.Elements<LevelText>().FirstOrDefault()?.Val?.Value ?? $"%{levelIndex + 1}.";
                        levelInfoMap[levelIndex] = new NumberingLevelInfo { Format = format, LevelText = levelText, Indent = indent };
                    }

                    if (numInst.NumberID != null)
                    {
                        // A later instance with the same id replaces an earlier one.
                        numberingMap[numInst.NumberID.Value.ToString()] = levelInfoMap;
                    }
                }
            }
            return numberingMap;
        }

        /// <summary>
        /// Builds each level's start value per numbering instance: the abstract level's start, 1 by
        /// default, replaced by a start override in the instance. Of several instances with the
        /// same id only the first is used. GenerateListLabel reads these when a level is first met
        /// and when deeper levels reset.
        /// </summary>
        private Dictionary<string, Dictionary<int, int>> BuildNumberingStartMap(MainDocumentPart mainPart)
        {
            var startMap = new Dictionary<string, Dictionary<int, int>>();
            var numbering = mainPart.NumberingDefinitionsPart?.Numbering;
            if (numbering == null) { return startMap; }

            var abstractNums = numbering.Elements<AbstractNum>()
                .GroupBy(an => an.AbstractNumberId?.Value ?? -1)
                .ToDictionary(g => g.Key, g => g.First());

            var numberingInstances = numbering.Elements<NumberingInstance>()
                .Where(n => n.NumberID != null)
                .GroupBy(n => n.NumberID.Value)
                .Select(g => g.First());

            foreach (var numInst in numberingInstances)
            {
                int? abstractId = numInst.AbstractNumId?.Val?.Value;
                if (abstractId.HasValue && abstractNums.TryGetValue(abstractId.Value, out var abstractNum))
                {
                    var levelStarts = new Dictionary<int, int>();
                    foreach (var level in abstractNum.Elements<Level>())
                    {
                        int levelIndex = level.LevelIndex?.Value ?? 0;
                        levelStarts[levelIndex] = level.StartNumberingValue?.Val?.Value ?? 1;
                    }

                    foreach (var levelOverride in numInst.Elements<LevelOverride>())
                    {
                        int? overrideLevel = levelOverride.LevelIndex?.Value;
                        if (overrideLevel.HasValue)
                        {
                            int? overrideStart = levelOverride.StartOverrideNumberingValue?.Val?.Value;
                            if (overrideStart.HasValue)
                            {
                                levelStarts[overrideLevel.Value] = overrideStart.Value;
                            }
                        }
                    }

                    startMap[numInst.NumberID.Value.ToString()] = levelStarts;
                }
            }
            return startMap;
        }

        /// <summary>
        /// Writes one paragraph followed by a blank line. The list prefix is resolved first, which
        /// advances list counters even if the paragraph then yields no text. List items go to
        /// WrapListText with the prefix; other paragraphs update the bibliography flag, are split
        /// at explicit breaks and each piece wrapped with the paragraph's indents. A paragraph
        /// without visible text writes nothing.
        /// </summary>
        private void ProcessParagraph(Paragraph para, MainDocumentPart mainPart, StringBuilder output, DocxProcessArgs args, DocxProcessingState state)
        {
            bool isListItem = TryGetListPrefix(para, mainPart, args, state, out string fullPrefix, out string subsequentIndent);

            var paraRunsWithFormatting = new List<Tuple<string, RunPropertiesEx>>();
            ProcessParagraphChildren(para.ChildElements, paraRunsWithFormatting, mainPart, args, state);

            string collectiveText = "";
            if (paraRunsWithFormatting.Any())
            {
                collectiveText = CoalesceAndFormatSegments(paraRunsWithFormatting);
            }

            if (!string.IsNullOrWhiteSpace(collectiveText))
            {
                if (isListItem)
                {
                    foreach (var line in WrapListText(collectiveText, fullPrefix, subsequentIndent))
                    {
                        output.AppendLine(line);
                    }
                    state.LastListSubsequentIndent = subsequentIndent;
                }
                else
                {
                    // A bibliography marker turns the mode on; a blank paragraph or a style id
                    // starting with "Heading" turns it off; anything else leaves it unchanged.
                    if (IsBibliographyEntry(para)) state.InBibliographySection = true;
                    else if (string.IsNullOrWhiteSpace(para.InnerText) || (para.ParagraphProperties?.ParagraphStyleId?.Val?.Value?.StartsWith("Heading") ?? false)) { state.InBibliographySection = false; }

                    var indents = GetEffectiveIndents(para, mainPart, state.InBibliographySection);
                    int leftIndent = indents.Item1;
                    int subsequentIndentSpaces = indents.Item2;

                    string headerPrefix = new string(' ', leftIndent);

                    var textLines = collectiveText.Split(new[] { '\n' });
                    // The continuation indent applies only when the text has explicit breaks; a
                    // single-line paragraph wraps with the first-line prefix throughout, and every
                    // broken piece starts with the first-line prefix. Left 720 and hanging 360
                    // twips give a 2-space first line and, when the text has a break, 5-space
                    // wrapped continuations.
                    string subsequentPrefix = textLines.Length > 1 ? new string(' ', subsequentIndentSpaces) : headerPrefix;
                    for (int j = 0; j < textLines.Length; j++)
                    {
                        // Trailing whitespace is removed, including the carriage return of a CRLF
                        // break.
                        var cleanLine = textLines[j].TrimEnd();

                        foreach (var wrappedLine in TextUtils.WrapLinesWithPrefix(cleanLine, headerPrefix, subsequentPrefix))
                        {
                            output.AppendLine(wrappedLine);
                        }
                    }
                    // Ends list continuation, so a following paragraph with numbering id 0 is not
                    // indented as list text.
                    state.LastListSubsequentIndent = null;
                }
                output.AppendLine();
            }
            else
            {
                state.LastListSubsequentIndent = null;
                // A blank paragraph ends bibliography mode here too.
                if (string.IsNullOrWhiteSpace(para.InnerText)) { state.InBibliographySection = false; }
            }
        }

        /// <summary>
        /// Processes the content of a Run element, extracting text, special characters, and embedded graphics.
        /// </summary>
        private void ProcessRun(Run run, List<Tuple<string, RunPropertiesEx>> segments, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state)
        {
            // A field whose code sits in the next sibling run and maps to a placeholder is written
            // as that placeholder, and ShouldSkipNextFieldResult then drops this run and every
            // later run, across calls and paragraphs, up to and including the first run whose
            // first field character is an end. Fields without a placeholder are not skipped: their
            // code runs hold FieldCode, not Text, and add nothing, while their result runs are
            // read normally.
            var fieldBegin = run.GetFirstChild<FieldChar>();
            if (fieldBegin != null && fieldBegin.FieldCharType == FieldCharValues.Begin)
            {
                var nextRun = run.NextSibling<Run>();
                var fieldCodeElement = nextRun?.GetFirstChild<FieldCode>();
                if (fieldCodeElement != null)
                {
                    var instruction = fieldCodeElement.InnerText.Trim();
                    var placeholder = GetFieldPlaceholder(instruction);
                    if (placeholder != null)
                    {
                        segments.Add(Tuple.Create($"[Field: {placeholder}]", (RunPropertiesEx)null));
                        state.ShouldSkipNextFieldResult = true;
                    }
                }
            }

            // The run holding the begin character is itself skipped here, since the flag was just
            // set.
            if (state.ShouldSkipNextFieldResult)
            {
                var fieldEnd = run.GetFirstChild<FieldChar>();
                if (fieldEnd?.FieldCharType != null && fieldEnd.FieldCharType.Value == FieldCharValues.End)
                {
                    state.ShouldSkipNextFieldResult = false;
                }
                return;
            }

            foreach (OpenXmlElement child in run.ChildElements)
            {
                if (child is Text text)
                {
                    var textValue = text.Text;
                    // A one-character text in the Symbol font is passed to MapSymbolCharacter with
                    // its code as four hex digits, e.g. code 97 as "0061".
                    var asciiFont = run.RunProperties?.RunFonts?.Ascii?.Value ?? run.RunProperties?.RunFonts?.HighAnsi?.Value;
                    if (asciiFont == "Symbol" && textValue.Length == 1)
                    {
                        string hexValue = ((int)textValue[0]).ToString("X4");
                        textValue = MapSymbolCharacter(asciiFont, hexValue);
                    }
                    // Text is kept when it has visible characters or is marked to preserve spaces;
                    // whitespace-only text without that marking is dropped. The non-short-circuit
                    // | evaluates both sides with the same result.
                    if (!string.IsNullOrWhiteSpace(textValue) | text.Space?.Value == SpaceProcessingModeValues.Preserve)
                    {
                        segments.Add(Tuple.Create(textValue, new RunPropertiesEx(child.GetType(), run.RunProperties)));
                    }
                }
                else if (child is Break) { segments.Add(Tuple.Create("\n", new RunPropertiesEx(child.GetType(), run.RunProperties))); }
                else if (child is TabChar) { segments.Add(Tuple.Create("\t", new RunPropertiesEx(child.GetType(), run.RunProperties))); }
                else if (child is SymbolChar symbolChar)
                {
                    string font = symbolChar.Font?.Value;
                    string charHex = symbolChar.Char?.Value;
                    if (!string.IsNullOrEmpty(font) && !string.IsNullOrEmpty(charHex))
                    {
                        segments.Add(Tuple.Create(MapSymbolCharacter(font, charHex), new RunPropertiesEx(child.GetType(), run.RunProperties)));
                    }
                }
                else if (child is SoftHyphen) { segments.Add(Tuple.Create("\u00AD", new RunPropertiesEx(child.GetType(), run.RunProperties))); }
                else if (child is NoBreakHyphen) { segments.Add(Tuple.Create("‑", new RunPropertiesEx(child.GetType(), run.RunProperties))); }
                else if (child is Drawing drawing) { segments.Add(Tuple.Create(ProcessGraphicFrame(drawing, mainPart, args, state), new RunPropertiesEx(child.GetType()))); }
                else if (child is AlternateContent altContent)
                {
                    // The first Drawing anywhere in the alternate content is used; alternate
                    // content holding only a VML picture adds nothing.
                    var altDrawing = altContent.Descendants<Drawing>().FirstOrDefault();
                    if (altDrawing != null) { segments.Add(Tuple.Create(ProcessGraphicFrame(altDrawing, mainPart, args, state), new RunPropertiesEx(child.GetType()))); }
                }
                else if (child is Picture pict) { segments.Add(Tuple.Create(ProcessVmlPicture(pict, mainPart, null, args, state), new RunPropertiesEx(child.GetType()))); }
                else if (child is EmbeddedObject embeddedObject) { segments.Add(Tuple.Create(ProcessEmbeddedObject(embeddedObject, mainPart, args, state), new RunPropertiesEx(child.GetType()))); }
                else if (child is FootnoteReference fnRef)
                {
                    // Display numbers follow first-reference order: the first footnote referenced
                    // gets [F1] whatever its id, and later references to the same id reuse that
                    // number.
                    long id = fnRef.Id.Value;
                    if (!args.FootnoteIds.ContainsKey(id))
                    {
                        args.FootnoteIds[id] = args.FootnoteIds.Count + 1;
                    }
                    segments.Add(Tuple.Create($"[F{args.FootnoteIds[id]}]", new RunPropertiesEx(child.GetType())));
                }
                else if (child is EndnoteReference enRef)
                {
                    long id = enRef.Id.Value;
                    if (!args.EndnoteIds.ContainsKey(id))
                    {
                        args.EndnoteIds[id] = args.EndnoteIds.Count + 1;
                    }
                    segments.Add(Tuple.Create($"[E{args.EndnoteIds[id]}]", new RunPropertiesEx(child.GetType())));
                }
                else if (child is CommentReference commentRef && commentRef.Id != null && mainPart.WordprocessingCommentsPart != null)
                {
                    // The comment is inlined at its reference mark with its author, "Unknown" when
                    // none is set; a comment without text writes nothing.
                    var comment = mainPart.WordprocessingCommentsPart.Comments.Elements<Comment>().FirstOrDefault(c => c.Id?.Value == commentRef.Id.Value);
                    if (comment != null)
                    {
                        string commentText = ExtractBlockContent(comment.Elements(), mainPart, args, state);
                        if (!string.IsNullOrEmpty(commentText))
                        {
                            string author = comment.Author?.Value ?? "Unknown";
                            segments.Add(Tuple.Create($" ([Comment by {author}] {commentText}) ", new RunPropertiesEx(child.GetType())));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Helper to get the indentation spaces for a paragraph.
        /// </summary>
        private Tuple<int, int> GetParagraphIndentation(Paragraph para, MainDocumentPart mainPart)
        {
            // Missing or non-numeric twip values count as 0.
            int GetTwips(StringValue val)
            {
                if (!int.TryParse(val?.Value, out int res)) { return 0; }
                return res;
            }

            // Direct indentation replaces the style's indentation entirely, not attribute by
            // attribute.
            Indentation indent = null;
            // Check direct formatting first.
            if (para.ParagraphProperties?.Indentation != null)
            {
                indent = para.ParagraphProperties.Indentation;
            }
            else
            {
                // If no direct formatting, get from the style hierarchy.
                string styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                indent = GetIndentationFromStyleHierarchy(styleId, mainPart?.StyleDefinitionsPart?.Styles);
            }

            // Handle different indentation types robustly. Use "Left" or "Start".
            var leftValue = indent?.Left;
            if (leftValue == null) { leftValue = indent?.Start; }
            int leftIndentTwips = GetTwips(leftValue);
            int hanging = GetTwips(indent?.Hanging);
            int firstLine = GetTwips(indent?.FirstLine);

            // Left 720 and hanging 360 give a first line of 360 twips (2 spaces) and continuation
            // of 720 twips (5 spaces); a negative result, as from a hanging value larger than the
            // left, is clamped to 0.
            int firstLineTwips = leftIndentTwips + firstLine - hanging;
            int subsequentTwips = leftIndentTwips;

            // Convert Twips to spaces.
            int firstLineIndentSpaces = Math.Max(0, firstLineTwips / TwipsPerSpace);
            int subsequentIndentSpaces = Math.Max(0, subsequentTwips / TwipsPerSpace);

            return new Tuple<int, int>(firstLineIndentSpaces, subsequentIndentSpaces);
        }

        /// <summary>
        /// Builds the prefix for a list paragraph's first line and the indent of its wrapped lines,
        /// and records that indent in state for the paragraphs that follow.
        /// </summary>
        private bool TryGetListPrefix(Paragraph para, MainDocumentPart mainPart, DocxProcessArgs args, DocxProcessingState state, out string fullPrefix, out string subsequentIndent)
        {
            fullPrefix = "";
            subsequentIndent = "";

            if (!TryGetNumberingProperties(para, mainPart, args, out string numberingId, out int levelId, out string format, out string levelText, out string nestingIndent))
            {
                state.LastListSubsequentIndent = null; // Reset if not a list item
                return false;
            }
            // Numbering id 0 removes numbering; such a paragraph right after a list item is
            // indented like that item's wrapped text, and otherwise is not treated as a list.
            if (numberingId == "0")
            {
                if (state.LastListSubsequentIndent != null)
                {
                    fullPrefix = state.LastListSubsequentIndent;
                    subsequentIndent = state.LastListSubsequentIndent;
                    return true;
                }
                return false;
            }

            string label = GenerateListLabel(levelText, format, numberingId, levelId, args);
            // Numbered labels pad to 4 characters so text lines up: "1." becomes "1.  ", and a
            // longer label such as "iii." keeps one space. Bullets get a single trailing space.
            string paddedLabel = format.ToLower() == "bullet" ? label + " " : (label + " ").PadRight(ListLabelPadding);
            // An empty label, as from a blank bullet, leaves only the nesting indent, so wrapped
            // lines align with the first.
            if (string.IsNullOrEmpty(label))
            {
                paddedLabel = "";
            }
            fullPrefix = nestingIndent + paddedLabel;
            // Nesting "  " with label "1." gives prefix "  1.  " and a six-space wrap indent;
            // bullet "-" gives "  - " and four spaces.
            subsequentIndent = nestingIndent + new string(' ', paddedLabel.Length);
            state.LastListSubsequentIndent = subsequentIndent;

            return true;
        }

        /// <summary>
        /// Resolves numbering id, level, format, level text and nesting indent from the paragraph's
        /// own numbering properties, which must give both an id and a level; without both it falls
        /// back to list styles.
        /// </summary>
        private bool TryGetNumberingProperties(Paragraph para, MainDocumentPart mainPart, DocxProcessArgs args, out string numberingId, out int levelId, out string format, out string levelText, out string nestingIndent)
        {
            numberingId = null;
            levelId = 0;
            format = "";
            levelText = "";
            nestingIndent = "";

            var pPr = para.ParagraphProperties;
            var numPr = pPr?.NumberingProperties;

            if (numPr?.NumberingId?.Val != null)
            {
                if (numPr.NumberingLevelReference?.Val != null)
                {
                    numberingId = numPr.NumberingId.Val.Value.ToString();
                    levelId = numPr.NumberingLevelReference.Val.Value;

                    if (numberingId == "0") { return true; } // Numbering explicitly removed; the caller decides

                    // A missing definition returns false without trying the style fallback.
                    if (!args.NumberingMap.TryGetValue(numberingId, out var levelInfoMap) || !levelInfoMap.TryGetValue(levelId, out var levelInfo))
                    {
                        return false; // Numbering def missing
                    }

                    format = levelInfo.Format;
                    levelText = levelInfo.LevelText;
                    // A level-1 item whose level indent is 1080 twips, in a list whose lowest
                    // level is 0, gets 7 + 4 = 11 spaces of nesting indent.
                    var paragraphIndentSpaces = Math.Max(0, levelInfo.Indent / TwipsPerSpace);

                    // Calculate nested indentation.
                    // If a list starts at level 2 (index 1), we shouldn't indent level 2 items.
                    // We find the minimum level used by the list and calculate the indent from there.
                    var minLevelFound = args.NumberingMinLevelMap.TryGetValue(numberingId, out var min) ? min : 0;
                    var nestingLevel = levelId - minLevelFound;

                    var nestingSpaces = nestingLevel <= 0 ? 0 : nestingLevel * ListLevelIndentSpaces;
                    nestingIndent = new string(' ', paragraphIndentSpaces + nestingSpaces);
                    return true;
                }
            }

            // Fallback for custom list styles without complete numbering properties
            string styleId = pPr?.ParagraphStyleId?.Val?.Value;
            if (string.IsNullOrEmpty(styleId))
            {
                return false;
            }

            // Bullet styles are tested first. Each style gets its own synthetic id, so all
            // paragraphs of one numbered style share a single running count.
            if (BulletStyles.Contains(styleId))
            {
                numberingId = $"synthetic-bullet-{styleId}";
                format = "bullet";
                levelText = DefaultBulletChar;
            }
            else if (NumberedStyles.Contains(styleId))
            {
                numberingId = $"synthetic-numbered-{styleId}";
                format = "decimal";
                levelText = "%1.";
            }
            else
            {
                return false;
            }

            levelId = 0;
            // The nesting indent is the paragraph's continuation indent in spaces.
            var indentSpaces = GetParagraphIndentation(para, mainPart);
            nestingIndent = new string(' ', indentSpaces.Item2); // Indent from indentation definition (Item2 is subsequent/left)
            return true;
        }

        /// <summary>
        /// Produces one item's label and advances its level's counter. Counters are keyed by
        /// abstract numbering id, so instances of one abstract definition continue a single count;
        /// ids not in the map, such as synthetic ones, are keyed by their string hash. Counters
        /// hold the next number to give out.
        /// </summary>
        private string GenerateListLabel(string levelText, string format, string numberingId, int levelId, DocxProcessArgs args)
        {
            if (!args.NumberingInstanceToAbstractMap.TryGetValue(numberingId, out long abstractNumId))
            {
                // string.GetHashCode is stable within one process, which suffices because counters
                // live for one extraction.
                abstractNumId = numberingId.GetHashCode();
            }

            if (args.NumberingSequence.ContainsKey(abstractNumId))
            {
                // Meeting a level resets every deeper level already counted to its start value, so
                // after 1.1 and 1.2, a new level-0 item followed by a level-1 item gives 2.1.
                foreach (var k in args.NumberingSequence[abstractNumId].Keys.Where(k => k > levelId).ToList())
                {
                    int startReset = 1;
                    if (args.NumberingStartMap.TryGetValue(numberingId, out var startMap) && startMap.TryGetValue(k, out var start))
                    {
                        startReset = start;
                    }
                    args.NumberingSequence[abstractNumId][k] = startReset;
                }
            }

            // A level met for the first time starts at its start value, 1 by default.
            if (!args.NumberingSequence.ContainsKey(abstractNumId) || !args.NumberingSequence[abstractNumId].ContainsKey(levelId))
            {
                if (!args.NumberingSequence.ContainsKey(abstractNumId)) { args.NumberingSequence[abstractNumId] = new Dictionary<int, int>(); }
                int start = 1;
                if (args.NumberingStartMap.TryGetValue(numberingId, out var startMap) && startMap.TryGetValue(levelId, out var s))
                {
                    start = s;
                }
                args.NumberingSequence[abstractNumId][levelId] = start;
            }

            int currentLevelIndex = args.NumberingSequence[abstractNumId][levelId];
            var processedLabel = levelText;
            bool isSynthetic = numberingId.StartsWith("synthetic-");

            // Replace placeholders for lower levels
            if (format.ToLower() != "bullet")
            {
                for (int level = 0; level <= levelId; level++)
                {
                    string parentFormat;
                    if (isSynthetic)
                    {
                        parentFormat = format; // Use the synthetic format for all levels (synthetic lists usually only have 1 level)
                    }
                    else if (args.NumberingMap.TryGetValue(numberingId, out var levelInfoMap) && levelInfoMap.TryGetValue(level, out var parentLevelInfo))
                    {
                        parentFormat = parentLevelInfo.Format;
                    }
                    else { continue; }

                    if (args.NumberingSequence.ContainsKey(abstractNumId) && args.NumberingSequence[abstractNumId].ContainsKey(level))
                    {
                        // The current level shows its counter; a lower level was already advanced
                        // past its last item, so its counter minus one is shown. With level 0 at 3
                        // and level 1 at 1, "%1.%2." becomes "2.1.". A level never counted, or
                        // below 1, leaves its %n in the text.
                        int parentLevelIndex = (level == levelId ? currentLevelIndex : args.NumberingSequence[abstractNumId][level] - 1);
                        if (parentLevelIndex >= 1)
                        {
                            var formattedNumber = FormatNumber(parentFormat, parentLevelIndex);
                            processedLabel = processedLabel.Replace($"%{level + 1}", formattedNumber);
                        }
                    }
                }
            }
            else
            {
                // Check for checkboxes first
                if (processedLabel == "☐" || processedLabel == "☒")
                {
                    // Checkbox symbols are kept as they are.
                }
                else if (string.IsNullOrWhiteSpace(processedLabel))
                {
                    processedLabel = "";
                }
                else
                {
                    // Any bullet other than the two checkbox symbols, whatever its glyph or font,
                    // is written as the default bullet.
                    processedLabel = DefaultBulletChar;
                }

            }

            args.NumberingSequence[abstractNumId][levelId]++;

            return processedLabel;
        }

        /// <summary>
        /// Formats a count for one list level; formats not listed, such as ordinal, fall back to
        /// plain digits.
        /// </summary>
        private string FormatNumber(string currentLevelFormat, int currentLevelIndex)
        {
            switch (currentLevelFormat.ToLower())
            {
                case "decimal":
                    return $"{currentLevelIndex}";
                case "lowerletter":
                    // Letters past 26 repeat, so 27 is "aa" and 53 is "aaa"; callers pass counts
                    // from 1.
                    return new string((char)('a' + (currentLevelIndex - 1) % 26), (currentLevelIndex - 1) / 26 + 1);
                case "upperletter":
                    return new string((char)('A' + (currentLevelIndex - 1) % 26), (currentLevelIndex - 1) / 26 + 1);
                case "lowerroman":
                    return ToRoman(currentLevelIndex).ToLower();
                case "upperroman":
                    return ToRoman(currentLevelIndex);
                default:
                    return $"{currentLevelIndex}";
            }
        }

        /// <summary>
        /// One level of a numbering definition: Format is the lower-cased format value, LevelText
        /// holds %1 to %9 placeholders, Indent is in twips.
        /// </summary>
        private class NumberingLevelInfo
        {
            public string Format;
            public string LevelText;
            public int Indent;
        }

        /// <summary>
        /// Pairs a text segment with the run properties that govern its formatting and the type of
        /// the element that produced it; the type marks pictures and alternate content for
        /// paragraph breaks, and a null instance means no formatting.
        /// </summary>
        public class RunPropertiesEx
        {
            public RunProperties RunProperties { get; set; }
            public Type ElementType { get; set; }

            public RunPropertiesEx(Type elementType, RunProperties runProperties = null)
            {
                RunProperties = runProperties;
                ElementType = elementType;
            }
        }

        /// <summary>
        /// Shared maps and collections for one extraction, created in ExtractAllText. NumberingMap,
        /// NumberingStartMap, NumberingMinLevelMap, NumberingInstanceToAbstractMap and
        /// BookmarkMapById are lookups built once; the rest fill while the document is read.
        /// </summary>
        private class DocxProcessArgs
        {
            public Dictionary<string, Dictionary<int, NumberingLevelInfo>> NumberingMap;
            public Dictionary<string, Dictionary<int, int>> NumberingStartMap;
            /// <summary>
            /// Abstract numbering id to level index to the next number for that level.
            /// </summary>
            public Dictionary<long, Dictionary<int, int>> NumberingSequence;
            public Dictionary<string, int> NumberingMinLevelMap;
            public Dictionary<string, long> NumberingInstanceToAbstractMap;
            /// <summary>
            /// Note id to display number, assigned in order of first reference.
            /// </summary>
            public Dictionary<long, int> FootnoteIds;
            public Dictionary<long, int> EndnoteIds;
            /// <summary>
            /// Detail entries by key, printed after the body in DetailKeysInOrder order.
            /// </summary>
            public Dictionary<string, StringBuilder> AllDetails;
            public List<string> DetailKeysInOrder;
            public Dictionary<string, Tuple<string, string>> BookmarkMapById;
            /// <summary>
            /// True while ProcessTable runs; content controls write no label then.
            /// </summary>
            public bool IsInTable;
        }

        /// <summary>
        /// Counters and flags that change while the document is walked. The counters start at 1 and
        /// are passed by ref to the shared helpers, so each object kind is numbered in order across
        /// the whole document, headers and notes included.
        /// </summary>
        private class DocxProcessingState
        {
            /// <summary>
            /// Wrapped-line indent of the last list item, used by a following paragraph with
            /// numbering id 0; null when the previous paragraph was not a list item.
            /// </summary>
            public string LastListSubsequentIndent = null;
            public bool InBibliographySection = false;

            /// <summary>
            /// Set while the result of a replaced field is being skipped; see ProcessRun.
            /// </summary>
            public bool ShouldSkipNextFieldResult = false;
            /// <summary>
            /// Index of the section placeholder token currently open in the output.
            /// </summary>
            public int SectionMarkerIndex = 0;

            public int ImageCounter = 1;
            public int LinkCounter = 1;
            public int TextBoxCounter = 1;
            public int SmartArtCounter = 1;
            public int WordArtCounter = 1;
            public int ChartCounter = 1;
            public int EmbeddedObjectCounter = 1;
            public int Model3DCounter = 1;
            public int BookmarkCounter = 1;

            public HashSet<string> FoundWatermarkTexts = new HashSet<string>();
            /// <summary>
            /// Watermark elements already described, which ProcessGraphicFrame and
            /// ProcessVmlPicture then skip.
            /// </summary>
            public HashSet<OpenXmlElement> HandledWatermarkShapes = new HashSet<OpenXmlElement>();
            public HashSet<string> HandledPictureWatermarkHashes = new HashSet<string>();
            /// <summary>
            /// Bookmark id to the number its start marker received, read when the end is met.
            /// </summary>
            public Dictionary<string, int> ProcessedBookmarkIds = new Dictionary<string, int>();
        }
    }
}
