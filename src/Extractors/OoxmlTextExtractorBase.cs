using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace OOXML2Txt.Extractors
{
    /// <summary>
    /// Shared text extraction for the Word and PowerPoint extractors: the table grid, object
    /// details, document properties and character mapping. What differs between the formats comes
    /// in through the abstract members and the delegates passed by the callers.
    /// </summary>
    public abstract class OoxmlTextExtractorBase
    {
        /// <summary>
        /// The alt text that means no description was given.
        /// </summary>
        protected const string NoDescription = "No description";

        /// <summary>
        /// The indent of code blocks and detail lines.
        /// </summary>
        protected const string StandardIndent = "    ";

        /// <summary>
        /// The officeDocument relationships namespace, which holds the r:id and r:embed attributes.
        /// </summary>
        protected const string NS_RELATIONSHIPS = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        private const string NS_VML = "urn:schemas-microsoft-com:vml";
        private const double EmuPerInch = 914400.0;
        /// <summary>
        /// A column is not narrowed below this width to make a table fit the wrap length.
        /// </summary>
        private const int MinColumnWidth = 8;

        /// <summary>
        /// Font names whose text counts as monospaced; matching ignores case.
        /// </summary>
        protected static readonly HashSet<string> MonospacedFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Courier New", "Courier", "Consolas", "Lucida Console", "Lucida Sans Typewriter", "Cascadia Code",
            "Cascadia Mono", "Source Code Pro", "DejaVu Sans Mono", "Liberation Mono", "Menlo", "Monaco"
        };

        private const string SuperscriptChars = "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻";
        private const string SubscriptChars = "₀₁₂₃₄₅₆₇₈₉₊₋";
        private const string ScriptSourceChars = "0123456789+-";

        /// <summary>
        /// Symbol font letters A to Z and a to z are Greek letters.
        /// </summary>
        private const string SymbolUpperLetters = "ΑΒΧΔΕΦΓΗΙϑΚΛΜΝΟΠΘΡΣΤΥςΩΞΨΖ";
        private const string SymbolLowerLetters = "αβχδεφγηιϕκλμνοπθρστυϖωξψζ";

        private static readonly Dictionary<int, string> SymbolFontMap = new Dictionary<int, string>
        {
            { 0x22, "∀" }, { 0x24, "∃" }, { 0x27, "∋" }, { 0x2A, "∗" }, { 0x2D, "−" }, { 0x40, "≅" },
            { 0x5C, "∴" }, { 0x5E, "⊥" }, { 0x7E, "∼" }, { 0xA3, "≤" }, { 0xA5, "∞" }, { 0xA7, "♣" },
            { 0xA8, "♦" }, { 0xA9, "♥" }, { 0xAA, "♠" }, { 0xAB, "↔" }, { 0xAC, "←" }, { 0xAD, "↑" },
            { 0xAE, "→" }, { 0xAF, "↓" }, { 0xB0, "°" }, { 0xB1, "±" }, { 0xB3, "≥" }, { 0xB4, "×" },
            { 0xB5, "∝" }, { 0xB6, "∂" }, { 0xB7, "•" }, { 0xB8, "÷" }, { 0xB9, "≠" }, { 0xBA, "≡" },
            { 0xBB, "≈" }, { 0xBC, "…" }, { 0xC5, "⊕" }, { 0xC6, "∅" }, { 0xC7, "∩" }, { 0xC8, "∪" },
            { 0xD1, "∇" }, { 0xD2, "®" }, { 0xD3, "©" }, { 0xD4, "™" }, { 0xD5, "∏" }, { 0xD6, "√" },
            { 0xD7, "⋅" }, { 0xD8, "¬" }, { 0xD9, "∧" }, { 0xDA, "∨" }, { 0xDB, "⇔" }, { 0xDC, "⇐" },
            { 0xDE, "⇒" }, { 0xE5, "∑" }, { 0xF2, "∫" }
        };

        private static readonly Dictionary<int, string> WingdingsFontMap = new Dictionary<int, string>
        {
            { 0x4A, "☺" }, { 0x4C, "☹" }, { 0x6C, "●" }, { 0x6E, "■" }, { 0x6F, "□" }, { 0x71, "❑" },
            { 0x75, "◆" }, { 0x76, "❖" }, { 0x9F, "•" }, { 0xA7, "▪" }, { 0xA8, "◻" }, { 0xD8, "➢" },
            { 0xE0, "⇨" }, { 0xE8, "➔" }, { 0xFB, "✗" }, { 0xFC, "✓" }, { 0xFD, "☒" }, { 0xFE, "☑" }
        };

        /// <summary>
        /// Extracts the text of a whole package.
        /// </summary>
        /// <param name="openXmlDocument">The opened package of the extractor's format.</param>
        /// <returns>A StringBuilder containing the extracted text.</returns>
        public abstract StringBuilder ExtractAllText(object openXmlDocument);

        #region Table members of the format

        protected abstract bool IsTableRow(OpenXmlElement element);
        protected abstract bool IsTableCell(OpenXmlElement element);
        protected abstract int? GetGridSpan(OpenXmlElement cell);
        protected abstract bool IsVerticalMergeContinue(OpenXmlElement cell);
        protected abstract bool IsVerticalMergeRestart(OpenXmlElement cell);
        protected abstract bool HasVerticalMerge(OpenXmlElement cell);
        protected abstract bool HasNestedTable(OpenXmlElement cell);
        protected abstract object GetCellContentAlignment(OpenXmlElement cell, OpenXmlElement table, OpenXmlPartContainer mainPart);
        protected abstract bool IsCenterAlignment(object alignment);
        protected abstract bool IsRightAlignment(object alignment);
        protected abstract bool IsParagraph(OpenXmlElement element);
        protected abstract bool IsNestedTable(OpenXmlElement element);
        protected abstract string ExtractParagraphText(OpenXmlElement paragraph);
        protected abstract bool IsHeaderRow(OpenXmlElement row);
        protected abstract bool HasFirstRowConditionalFormatting(OpenXmlElement row);
        protected abstract bool IsCellRotated(OpenXmlElement cell);

        #endregion

        #region Tables

        /// <summary>
        /// One cell of the text grid: its first column, the columns it covers and its lines.
        /// </summary>
        private class GridCell
        {
            public int Column;
            public int Span;
            public List<string> Lines;
            public object Alignment;
            /// <summary>
            /// Nested tables and rotated text keep their lines as they are instead of being
            /// wrapped.
            /// </summary>
            public bool KeepLines;
        }

        /// <summary>
        /// Writes the table as a text grid: one line per text line of a row, cells separated by
        /// "|", and a separator line after the header rows. Columns are narrowed, and their text
        /// wrapped, so that a row fits the wrap length where it can.
        /// </summary>
        protected void ProcessTableCommon(OpenXmlElement table, OpenXmlPartContainer mainPart, StringBuilder output,
            Dictionary<string, StringBuilder> allDetails, List<string> detailKeysInOrder, bool isInTable,
            Func<OpenXmlElement, OpenXmlElement, OpenXmlPartContainer, object, object, string[]> cellTextExtractor,
            object args, object state)
        {
            var rows = new List<List<GridCell>>();
            var headerRows = new List<bool>();
            foreach (var row in table.Elements().Where(IsTableRow))
            {
                var cells = new List<GridCell>();
                int column = 0;
                foreach (var cell in row.Elements().Where(IsTableCell))
                {
                    int span = Math.Max(1, GetGridSpan(cell) ?? 1);
                    // A continuation of a vertically merged cell is blank; its text stands in the
                    // cell that restarts the merge.
                    bool isMergeContinue = HasVerticalMerge(cell) && !IsVerticalMergeRestart(cell) && IsVerticalMergeContinue(cell);
                    cells.Add(new GridCell
                    {
                        Column = column,
                        Span = span,
                        Lines = isMergeContinue ? new List<string>() : cellTextExtractor(cell, table, mainPart, args, state).ToList(),
                        Alignment = GetCellContentAlignment(cell, table, mainPart),
                        KeepLines = HasNestedTable(cell) || IsCellRotated(cell)
                    });
                    column += span;
                }
                headerRows.Add(IsHeaderRow(row) || (rows.Count == 0 && HasFirstRowConditionalFormatting(row)));
                rows.Add(cells);
            }
            if (rows.Count == 0) { return; }

            int columnCount = rows.Max(r => r.Sum(c => c.Span));
            var widths = GetColumnWidths(rows, columnCount);
            if (FitColumnsToWrapLength(rows, widths))
            {
                foreach (var cell in rows.SelectMany(r => r).Where(c => !c.KeepLines))
                {
                    int width = GetSpanWidth(widths, cell.Column, cell.Span);
                    cell.Lines = cell.Lines.SelectMany(l => TextUtils.WrapLines(l, Math.Max(1, width))).ToList();
                }
                widths = GetColumnWidths(rows, columnCount);
            }

            for (int r = 0; r < rows.Count; r++)
            {
                int height = Math.Max(1, rows[r].Select(c => c.Lines.Count).DefaultIfEmpty(0).Max());
                for (int lineIndex = 0; lineIndex < height; lineIndex++)
                {
                    var line = new StringBuilder("|");
                    int column = 0;
                    foreach (var cell in rows[r])
                    {
                        int width = GetSpanWidth(widths, cell.Column, cell.Span);
                        string text = lineIndex < cell.Lines.Count ? cell.Lines[lineIndex] : "";
                        line.Append(' ').Append(AlignCellText(text, width, cell.Alignment)).Append(" |");
                        column = cell.Column + cell.Span;
                    }
                    // Rows with fewer cells than the table has columns are filled with empty
                    // cells.
                    for (; column < columnCount; column++)
                    {
                        line.Append(' ', widths[column] + 2).Append('|');
                    }
                    output.AppendLine(line.ToString());
                }

                if (headerRows[r] && (r + 1 == rows.Count || !headerRows[r + 1]))
                {
                    output.AppendLine("|" + string.Concat(widths.Select(w => new string('-', w + 2) + "|")));
                }
            }
        }

        /// <summary>
        /// Each column is as wide as its longest single-column cell line; a spanning cell that is
        /// wider than its columns widens the last of them.
        /// </summary>
        private static int[] GetColumnWidths(List<List<GridCell>> rows, int columnCount)
        {
            var widths = new int[columnCount];
            var cells = rows.SelectMany(r => r).ToList();
            foreach (var cell in cells.Where(c => c.Span == 1))
            {
                widths[cell.Column] = Math.Max(widths[cell.Column], GetLongestLine(cell.Lines));
            }
            foreach (var cell in cells.Where(c => c.Span > 1))
            {
                int missing = GetLongestLine(cell.Lines) - GetSpanWidth(widths, cell.Column, cell.Span);
                if (missing > 0) { widths[cell.Column + cell.Span - 1] += missing; }
            }
            return widths;
        }

        /// <summary>
        /// Narrows the widest columns one character at a time until a row fits the wrap length or
        /// no column can be narrowed further. Returns whether any column was narrowed.
        /// </summary>
        private static bool FitColumnsToWrapLength(List<List<GridCell>> rows, int[] widths)
        {
            int wrapLength = OOXML2Txt.WrapLength ?? 0;
            if (wrapLength <= 0) { return false; }

            var minWidths = widths.Select(w => Math.Min(w, MinColumnWidth)).ToArray();
            foreach (var cell in rows.SelectMany(r => r).Where(c => c.KeepLines && c.Span == 1))
            {
                minWidths[cell.Column] = Math.Max(minWidths[cell.Column], GetLongestLine(cell.Lines));
            }

            // Each cell adds a space on both sides and a "|" after it; the row starts with "|".
            int rowLength = widths.Sum() + 3 * widths.Length + 1;
            bool narrowed = false;
            while (rowLength > wrapLength)
            {
                int widest = -1;
                for (int i = 0; i < widths.Length; i++)
                {
                    if (widths[i] > minWidths[i] && (widest < 0 || widths[i] > widths[widest])) { widest = i; }
                }
                if (widest < 0) { break; }
                widths[widest]--;
                rowLength--;
                narrowed = true;
            }
            return narrowed;
        }

        private static int GetSpanWidth(int[] widths, int column, int span)
        {
            int last = Math.Min(widths.Length, column + span);
            return widths.Skip(column).Take(last - column).Sum() + 3 * (last - column - 1);
        }

        private static int GetLongestLine(IEnumerable<string> lines)
        {
            return lines.Select(l => l.GetLengthWithoutTrailingWhitespace()).DefaultIfEmpty(0).Max();
        }

        private string AlignCellText(string text, int width, object alignment)
        {
            text = text.TrimEnd();
            if (alignment != null && IsRightAlignment(alignment)) { return text.PadLeft(width); }
            if (alignment != null && IsCenterAlignment(alignment)) { return text.PadLeft(text.Length + (width - text.Length) / 2).PadRight(width); }
            return text.PadRight(width);
        }

        /// <summary>
        /// Returns the lines of one cell in order: each paragraph's list prefix or indent with its
        /// text, split at line breaks, and each nested table as rendered by renderNestedTable.
        /// Without segment delegates the paragraph text comes from ExtractParagraphText.
        /// </summary>
        protected string[] ExtractCellTextCommon<T>(OpenXmlElement cell, OpenXmlElement table, OpenXmlPartContainer mainPart,
            Dictionary<string, StringBuilder> allDetails, List<string> detailKeysInOrder, bool isInTable,
            Func<OpenXmlElement, (bool isListItem, string fullPrefix, string subsequentIndent)> tryGetListPrefix,
            Func<OpenXmlElement, List<Tuple<string, T>>> getSegments,
            Func<List<Tuple<string, T>>, string> coalesceSegments,
            Func<OpenXmlElement, (int firstLine, int subsequent)> getIndents,
            Func<OpenXmlElement, string> renderNestedTable)
        {
            var lines = new List<string>();
            foreach (var block in cell.Elements())
            {
                if (IsParagraph(block))
                {
                    var (isListItem, fullPrefix, subsequentIndent) = tryGetListPrefix?.Invoke(block) ?? (false, "", "");
                    string text = getSegments != null && coalesceSegments != null ? coalesceSegments(getSegments(block)) : ExtractParagraphText(block);
                    if (string.IsNullOrWhiteSpace(text)) { continue; }

                    if (!isListItem && getIndents != null)
                    {
                        var indents = getIndents(block);
                        fullPrefix = new string(' ', indents.firstLine);
                        subsequentIndent = new string(' ', indents.subsequent);
                    }
                    var textLines = text.Replace("\r\n", "\n").Split('\n');
                    for (int i = 0; i < textLines.Length; i++)
                    {
                        lines.Add((i == 0 ? fullPrefix : subsequentIndent) + textLines[i].TrimEnd());
                    }
                }
                else if (IsNestedTable(block) && renderNestedTable != null)
                {
                    lines.AddRange(renderNestedTable(block).Replace("\r\n", "\n").Split('\n'));
                }
            }
            return lines.ToArray();
        }

        #endregion

        #region Object details

        /// <summary>
        /// Appends "{StandardIndent}{label}: {value}", or "{StandardIndent}{value}" for an empty
        /// label, wrapped at the wrap length with later lines under the value.
        /// </summary>
        protected static void AppendDetailLine(StringBuilder sb, string label, string value)
        {
            string prefix = string.IsNullOrEmpty(label) ? StandardIndent : $"{StandardIndent}{label}: ";
            sb.AppendWrappedLinesWithPrefix(value, prefix, new string(' ', prefix.Length));
        }

        /// <summary>
        /// Registers a detail entry under its label and advances the object counter.
        /// </summary>
        private static void AddDetail(string label, StringBuilder sb, ref int counter, Dictionary<string, StringBuilder> allDetails, List<string> detailKeysInOrder)
        {
            allDetails[label] = sb;
            detailKeysInOrder.Add(label);
            counter++;
        }

        /// <summary>
        /// True where the object's non-visual properties say hidden, or its VML style has
        /// visibility:hidden. Only the object's own (first) properties are read, so a hidden child
        /// does not hide its group.
        /// </summary>
        protected static bool IsObjectHidden(OpenXmlElement element)
        {
            if (element == null) { return false; }
            var selfAndDescendants = new[] { element }.Concat(element.Descendants());

            var nonVisualProps = selfAndDescendants.FirstOrDefault(e => e.LocalName == "docPr" || e.LocalName == "cNvPr");
            var hidden = GetAttributeValue(nonVisualProps, "hidden");
            if (hidden == "1" || string.Equals(hidden, "true", StringComparison.OrdinalIgnoreCase)) { return true; }

            var vmlStyle = selfAndDescendants.Where(e => e.NamespaceUri == NS_VML)
                .Select(e => GetAttributeValue(e, "style"))
                .FirstOrDefault(s => s != null);
            return vmlStyle != null && vmlStyle.Replace(" ", "").IndexOf("visibility:hidden", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The value of the element's attribute with the given local name, in any namespace; null
        /// when the element or the attribute is missing.
        /// </summary>
        protected static string GetAttributeValue(OpenXmlElement element, string localName)
        {
            return element?.GetAttributes().FirstOrDefault(a => a.LocalName == localName).Value;
        }

        /// <summary>
        /// Returns the part with the given relationship id, or null for a null, empty or unknown id
        /// or a part of another type.
        /// </summary>
        protected static T TryGetPartById<T>(OpenXmlPartContainer container, string id) where T : OpenXmlPart
        {
            if (container == null || string.IsNullOrEmpty(id)) { return null; }
            return container.TryGetPartById(id, out var part) ? part as T : null;
        }

        /// <summary>
        /// Reads a DrawingML object's alt text (descr, else title) and size from its extent in
        /// EMU, e.g. "2.00 in x 1.00 in"; the arguments stay unchanged where nothing is found.
        /// </summary>
        protected static void GetAltTextAndDimensions(OpenXmlElement drawing, ref string altText, ref string dims)
        {
            if (drawing == null) { return; }
            var nonVisualProps = drawing.Descendants().FirstOrDefault(e => e.LocalName == "docPr" || e.LocalName == "cNvPr");
            if (nonVisualProps != null)
            {
                var description = GetAttributeValue(nonVisualProps, "descr");
                var title = GetAttributeValue(nonVisualProps, "title");
                if (!string.IsNullOrWhiteSpace(description)) { altText = description; }
                else if (!string.IsNullOrWhiteSpace(title)) { altText = title; }
            }

            // An extLst also holds "ext" elements, which have no cx.
            var extent = drawing.Descendants().FirstOrDefault(e => (e.LocalName == "extent" || e.LocalName == "ext") && GetAttributeValue(e, "cx") != null);
            if (extent != null && long.TryParse(GetAttributeValue(extent, "cx"), out long cx) && long.TryParse(GetAttributeValue(extent, "cy"), out long cy))
            {
                dims = string.Format(CultureInfo.InvariantCulture, "{0:0.00} in x {1:0.00} in", cx / EmuPerInch, cy / EmuPerInch);
            }
        }

        /// <summary>
        /// Reads a VML shape's alt attribute and its width and height from the style; the
        /// arguments stay unchanged where nothing is found.
        /// </summary>
        protected static void GetVmlAltTextAndDimensions(OpenXmlElement shape, ref string altText, ref string dims)
        {
            if (shape == null) { return; }
            var alt = GetAttributeValue(shape, "alt");
            if (!string.IsNullOrWhiteSpace(alt)) { altText = alt; }

            var style = GetAttributeValue(shape, "style");
            if (string.IsNullOrEmpty(style)) { return; }
            var styleMap = style.Split(';')
                .Select(s => s.Split(new[] { ':' }, 2))
                .Where(kv => kv.Length == 2)
                .GroupBy(kv => kv[0].Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.First()[1].Trim());
            if (styleMap.TryGetValue("width", out var width) && styleMap.TryGetValue("height", out var height))
            {
                dims = $"{width} x {height}";
            }
        }

        /// <summary>
        /// Names the kind of a graphic frame from its graphicData URI: "SmartArt", "Chart", "3D
        /// Model", "Picture", "Ink Drawing" or "Canvas"; null for anything else.
        /// </summary>
        protected string ProcessGraphicFrameCommon(OpenXmlElement drawing, string uri)
        {
            if (string.IsNullOrEmpty(uri)) { return null; }
            if (uri.EndsWith("/diagram", StringComparison.OrdinalIgnoreCase)) { return "SmartArt"; }
            if (uri.EndsWith("/chart", StringComparison.OrdinalIgnoreCase) || uri.EndsWith("/chartex", StringComparison.OrdinalIgnoreCase)) { return "Chart"; }
            if (uri.EndsWith("/model3d", StringComparison.OrdinalIgnoreCase)) { return "3D Model"; }
            if (uri.EndsWith("/picture", StringComparison.OrdinalIgnoreCase)) { return "Picture"; }
            if (uri.EndsWith("ink", StringComparison.OrdinalIgnoreCase)) { return "Ink Drawing"; }
            if (uri.EndsWith("canvas", StringComparison.OrdinalIgnoreCase)) { return "Canvas"; }
            return null;
        }

        /// <summary>
        /// With /all, lists the image under a numbered label with its format, alt text and size,
        /// and returns the label; otherwise returns its alt text in brackets, or nothing.
        /// </summary>
        protected string ProcessImageCommon(OpenXmlElement drawing, string objectType, string labelPrefix, ref int counter,
            Dictionary<string, StringBuilder> allDetails, List<string> detailKeysInOrder,
            OpenXmlPartContainer mainPart, Func<string, OpenXmlPart> getPartById)
        {
            string altText = NoDescription;
            string dims = "";
            GetAltTextAndDimensions(drawing, ref altText, ref dims);

            if (!OOXML2Txt.ExtractAllElements)
            {
                return altText != NoDescription ? $"[{altText}]" : "";
            }

            string embedId = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault()?.Embed?.Value;
            OpenXmlPart imagePart = null;
            if (!string.IsNullOrEmpty(embedId))
            {
                try { imagePart = getPartById(embedId); }
                catch (ArgumentOutOfRangeException) { /* Relationship missing */ }
            }

            var label = $"[{labelPrefix} {counter}]";
            var sb = new StringBuilder();
            sb.AppendLine($"{label}: {(imagePart != null ? GetContentTypeName(imagePart) : objectType)}");
            if (altText != NoDescription) { AppendDetailLine(sb, "Alt Text", altText); }
            if (!string.IsNullOrEmpty(dims)) { AppendDetailLine(sb, "Dimensions", dims); }
            if (imagePart == null && !string.IsNullOrEmpty(embedId)) { AppendDetailLine(sb, "Note", "(Image data is missing or corrupt)"); }
            AddDetail(label, sb, ref counter, allDetails, detailKeysInOrder);
            return label;
        }

        private static string GetContentTypeName(OpenXmlPart part)
        {
            return part.ContentType.Split('/').LastOrDefault()?.ToUpper() ?? "Data";
        }

        /// <summary>
        /// With /all, lists the chart's title, type and series names under a numbered label and
        /// returns the label; otherwise returns "[Chart: title]".
        /// </summary>
        protected string ProcessChartCommon(OpenXmlElement chart, ref int counter,
            Dictionary<string, StringBuilder> allDetails, List<string> detailKeysInOrder, OpenXmlPart chartPart)
        {
            // Chart and chartex parts share this shape: chartSpace, chart, title, and the series
            // under the plot area with their names in tx.
            var chartElement = chartPart?.RootElement?.Elements().FirstOrDefault(e => e.LocalName == "chart");
            string title = GetChartText(chartElement?.Elements().FirstOrDefault(e => e.LocalName == "title"));

            if (!OOXML2Txt.ExtractAllElements)
            {
                return string.IsNullOrEmpty(title) ? "[Chart]" : $"[Chart: {title}]";
            }

            var plotArea = chartElement?.Descendants().FirstOrDefault(e => e.LocalName == "plotArea");
            var chartTypes = plotArea?.Elements().Where(e => e.LocalName.EndsWith("Chart"))
                .Select(e => char.ToUpper(e.LocalName[0]) + e.LocalName.Substring(1, e.LocalName.Length - 6))
                .ToList() ?? new List<string>();
            var seriesElements = plotArea?.Descendants().Where(e => e.LocalName == "ser" || e.LocalName == "series").ToList() ?? new List<OpenXmlElement>();
            // A chartex series names its kind in layoutId.
            chartTypes.AddRange(seriesElements.Select(s => GetAttributeValue(s, "layoutId")).Where(v => !string.IsNullOrEmpty(v)));
            var seriesNames = seriesElements.Select(s => GetChartText(s.Elements().FirstOrDefault(e => e.LocalName == "tx"))).Where(n => !string.IsNullOrEmpty(n));

            var label = $"[Chart {counter}]";
            var sb = new StringBuilder();
            sb.AppendLine(label);
            if (!string.IsNullOrEmpty(title)) { AppendDetailLine(sb, "Title", title); }
            if (chartTypes.Any()) { AppendDetailLine(sb, "Type", string.Join(", ", chartTypes.Distinct())); }
            if (seriesNames.Any()) { AppendDetailLine(sb, "Series", string.Join(", ", seriesNames)); }
            if (chartPart == null) { AppendDetailLine(sb, "Note", "(Chart data is missing or corrupt)"); }
            AddDetail(label, sb, ref counter, allDetails, detailKeysInOrder);
            return label;
        }

        /// <summary>
        /// The text of a chart title or series name: its rich text paragraphs joined with a space,
        /// else its cached string values.
        /// </summary>
        private static string GetChartText(OpenXmlElement element)
        {
            if (element == null) { return null; }
            var paragraphs = GetParagraphTexts(element);
            var text = paragraphs.Any() ? string.Join(" ", paragraphs) : string.Concat(element.Descendants().Where(e => e.LocalName == "v").Select(v => v.InnerText));
            return text.Trim();
        }

        /// <summary>
        /// The text of each innermost paragraph under the element, one entry per non-empty
        /// paragraph.
        /// </summary>
        private static List<string> GetParagraphTexts(OpenXmlElement root)
        {
            if (root == null) { return new List<string>(); }
            return root.Descendants().Where(e => e.LocalName == "p" && !e.Descendants().Any(d => d.LocalName == "p"))
                .Select(p => string.Concat(p.Descendants<OpenXmlLeafTextElement>().Where(t => t.LocalName == "t").Select(t => t.Text)).Trim())
                .Where(t => t.Length > 0)
                .ToList();
        }

        /// <summary>
        /// With /all, lists the SmartArt text from its diagram data part under a numbered label and
        /// returns the label; otherwise returns the text, one node a line.
        /// </summary>
        protected string ProcessSmartArtCommon(OpenXmlElement drawing, OpenXmlPartContainer mainPart, Func<string, OpenXmlPart> getPartById,
            string labelPrefix, ref int counter, Dictionary<string, StringBuilder> allDetails, List<string> detailKeysInOrder)
        {
            var relIds = drawing.Descendants().FirstOrDefault(e => e.LocalName == "relIds");
            var dataId = GetAttributeValue(relIds, "dm");
            var dataPart = string.IsNullOrEmpty(dataId) ? null : getPartById(dataId);
            var text = string.Join("\n", GetParagraphTexts(dataPart?.RootElement));

            if (!OOXML2Txt.ExtractAllElements)
            {
                return text;
            }

            string altText = NoDescription;
            string dims = "";
            GetAltTextAndDimensions(drawing, ref altText, ref dims);

            var label = $"[{labelPrefix} {counter}]";
            var sb = new StringBuilder();
            sb.AppendLine(label);
            if (altText != NoDescription) { AppendDetailLine(sb, "Alt Text", altText); }
            if (!string.IsNullOrEmpty(dims)) { AppendDetailLine(sb, "Dimensions", dims); }
            if (!string.IsNullOrEmpty(text)) { AppendDetailLine(sb, "Content", text); }
            AddDetail(label, sb, ref counter, allDetails, detailKeysInOrder);
            return label;
        }

        /// <summary>
        /// With /all, lists the 3D model's alt text and size under a numbered label and returns the
        /// label; otherwise returns its alt text in brackets, or nothing.
        /// </summary>
        protected string Process3DModelCommon(OpenXmlElement drawing, ref int counter,
            Dictionary<string, StringBuilder> allDetails, List<string> detailKeysInOrder)
        {
            string altText = NoDescription;
            string dims = "";
            GetAltTextAndDimensions(drawing, ref altText, ref dims);

            if (!OOXML2Txt.ExtractAllElements)
            {
                return altText != NoDescription ? $"[{altText}]" : "";
            }

            var label = $"[3D Model {counter}]";
            var sb = new StringBuilder();
            sb.AppendLine(label);
            if (altText != NoDescription) { AppendDetailLine(sb, "Alt Text", altText); }
            if (!string.IsNullOrEmpty(dims)) { AppendDetailLine(sb, "Dimensions", dims); }
            AddDetail(label, sb, ref counter, allDetails, detailKeysInOrder);
            return label;
        }

        /// <summary>
        /// With /all, lists the WordArt text under a numbered label and returns the label;
        /// otherwise returns the text.
        /// </summary>
        protected string ProcessWordArtCommon(OpenXmlElement drawing, ref int counter,
            Dictionary<string, StringBuilder> allDetails, List<string> detailKeysInOrder)
        {
            var text = string.Join("\n", GetParagraphTexts(drawing));
            if (!OOXML2Txt.ExtractAllElements)
            {
                return text;
            }

            var label = $"[WordArt {counter}]";
            var sb = new StringBuilder();
            sb.AppendLine(label);
            if (!string.IsNullOrEmpty(text)) { AppendDetailLine(sb, "Content", text); }
            AddDetail(label, sb, ref counter, allDetails, detailKeysInOrder);
            return label;
        }

        /// <summary>
        /// With /all, lists the embedded object's type, ProgId, alt text, size and content type
        /// under a numbered label and returns the label; otherwise returns its alt text in
        /// brackets, or nothing.
        /// </summary>
        protected string ProcessEmbeddedObjectCommon(OpenXmlElement embeddedObject, ref int counter,
            Dictionary<string, StringBuilder> allDetails, List<string> detailKeysInOrder,
            Func<OpenXmlElement, (string altText, string dims)> getAltTextAndDimensions,
            Func<OpenXmlElement, (string progId, string relationshipId, string type, string error)> getOleProperties,
            Func<string, OpenXmlPart> getPartById)
        {
            var (altText, dims) = getAltTextAndDimensions(embeddedObject);
            if (!OOXML2Txt.ExtractAllElements)
            {
                return !string.IsNullOrWhiteSpace(altText) && altText != NoDescription ? $"[{altText}]" : "";
            }

            var (progId, relationshipId, type, error) = getOleProperties(embeddedObject);
            var part = string.IsNullOrEmpty(relationshipId) ? null : getPartById(relationshipId);

            var label = $"[Embedded Object {counter}]";
            var sb = new StringBuilder();
            sb.AppendLine(string.IsNullOrEmpty(type) ? label : $"{label}: {type}");
            if (!string.IsNullOrEmpty(progId)) { AppendDetailLine(sb, "ProgId", progId); }
            if (!string.IsNullOrWhiteSpace(altText) && altText != NoDescription) { AppendDetailLine(sb, "Alt Text", altText); }
            if (!string.IsNullOrEmpty(dims)) { AppendDetailLine(sb, "Dimensions", dims); }
            if (part != null) { AppendDetailLine(sb, "Content Type", part.ContentType); }
            if (!string.IsNullOrEmpty(error)) { AppendDetailLine(sb, "Note", error); }
            AddDetail(label, sb, ref counter, allDetails, detailKeysInOrder);
            return label;
        }

        #endregion

        #region Characters and numbers

        /// <summary>
        /// Turns digits, plus and minus into their Unicode superscript forms.
        /// </summary>
        protected static string ToSuperscript(string text) => MapScriptCharacters(text, SuperscriptChars);

        /// <summary>
        /// Turns digits, plus and minus into their Unicode subscript forms.
        /// </summary>
        protected static string ToSubscript(string text) => MapScriptCharacters(text, SubscriptChars);

        private static string MapScriptCharacters(string text, string scriptChars)
        {
            return string.Concat(text.Select(c =>
            {
                int index = ScriptSourceChars.IndexOf(c);
                return index >= 0 ? scriptChars[index] : c;
            }));
        }

        /// <summary>
        /// Upper-case Roman numeral of a positive number, e.g. 14 gives "XIV"; empty for zero and
        /// below.
        /// </summary>
        protected static string ToRoman(int number)
        {
            var values = new[] { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            var numerals = new[] { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            var sb = new StringBuilder();
            for (int i = 0; i < values.Length && number > 0; i++)
            {
                while (number >= values[i])
                {
                    sb.Append(numerals[i]);
                    number -= values[i];
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maps a Symbol or Wingdings character code, four hex digits with or without the F0
        /// private-use offset, to its Unicode character: Symbol F0B7 is a bullet, Symbol 0061 is
        /// alpha. An unknown code gives the character itself.
        /// </summary>
        protected static string MapSymbolCharacter(string font, string hexCode)
        {
            if (!int.TryParse(hexCode, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code)) { return hexCode; }
            if (code >= 0xF000 && code <= 0xF0FF) { code -= 0xF000; }

            string mapped = null;
            if (string.Equals(font, "Symbol", StringComparison.OrdinalIgnoreCase))
            {
                if (code >= 'A' && code <= 'Z') { mapped = SymbolUpperLetters[code - 'A'].ToString(); }
                else if (code >= 'a' && code <= 'z') { mapped = SymbolLowerLetters[code - 'a'].ToString(); }
                else { SymbolFontMap.TryGetValue(code, out mapped); }
            }
            else if (font != null && font.StartsWith("Wingdings", StringComparison.OrdinalIgnoreCase))
            {
                WingdingsFontMap.TryGetValue(code, out mapped);
            }
            return mapped ?? char.ConvertFromUtf32(code);
        }

        #endregion

        #region Text layout

        /// <summary>
        /// The lines of a list item: the first after its prefix, the rest under the item's text.
        /// </summary>
        protected static List<string> WrapListText(string text, string fullPrefix, string subsequentIndent)
        {
            return TextUtils.WrapLinesWithPrefix(text, fullPrefix, subsequentIndent);
        }

        /// <summary>
        /// Prefixes every line of the text with the indent.
        /// </summary>
        protected static string IndentTextBlock(string text, string indent)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');
            return string.Join(Environment.NewLine, lines.Select(l => indent + l));
        }

        #endregion

        #region Document properties

        /// <summary>
        /// The package's core properties that are set, by label, in a fixed order.
        /// </summary>
        protected static Dictionary<string, string> BuildDocumentPropertiesMap(OpenXmlPackage package)
        {
            var map = new Dictionary<string, string>();
            var props = package?.PackageProperties;
            if (props == null) { return map; }

            void Add(string label, string value)
            {
                if (!string.IsNullOrWhiteSpace(value)) { map[label] = value.Trim(); }
            }
            string FormatDate(DateTime? date) => date?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            Add("Title", props.Title);
            Add("Subject", props.Subject);
            Add("Author", props.Creator);
            Add("Keywords", props.Keywords);
            Add("Description", props.Description);
            Add("Last Modified By", props.LastModifiedBy);
            Add("Revision", props.Revision);
            Add("Created", FormatDate(props.Created));
            Add("Modified", FormatDate(props.Modified));
            Add("Category", props.Category);
            return map;
        }

        /// <summary>
        /// Writes the properties under "[Document Properties]", one detail line each, then a blank
        /// line; nothing when none is set.
        /// </summary>
        protected static void AppendDocumentProperties(StringBuilder output, Dictionary<string, string> properties)
        {
            if (properties == null || properties.Count == 0) { return; }
            output.AppendLine("[Document Properties]");
            foreach (var property in properties)
            {
                AppendDetailLine(output, property.Key, property.Value);
            }
            output.AppendLine();
        }

        #endregion
    }
}
