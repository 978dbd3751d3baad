/*
 * Builds Word documents in memory through the shared TestDocuments helpers, runs each one through
 * Convert with the given switches, and checks the exit code and the text that comes out. Most
 * tests compare the whole output, so any change to spacing, labels or blank lines in the Word
 * extractor breaks them. Each test covers one area: default reading order, /all extras, /wrap, the
 * /!nf path, tables, symbols and lists, and embedded objects. Several tests convert the same file
 * twice to show how /all changes the output.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;
using static OOXML2Txt.Tests.TestDocuments;
using Charts = DocumentFormat.OpenXml.Drawing.Charts;
using Diagrams = DocumentFormat.OpenXml.Drawing.Diagrams;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Graphic = DocumentFormat.OpenXml.Drawing.Graphic;
using GraphicData = DocumentFormat.OpenXml.Drawing.GraphicData;

namespace OOXML2Txt.Tests
{
    public class DocxTests
    {
        /// <summary>
        /// Wraps the text in a single run and paragraph so each cell's width equals its text
        /// length. Cell properties and paragraph properties are optional, for spans, merges and
        /// alignment.
        /// </summary>
        private static TableCell Cell(string text, TableCellProperties properties = null, ParagraphProperties paragraphProperties = null)
        {
            return new TableCell(properties, new Paragraph(paragraphProperties, new Run(new Text(text))));
        }

        [Fact]
        public void ReportGivesItsTextInReadingOrder()
        {
            // Convert gives back the exit code and the extracted text; 0 means the conversion
            // succeeded.
            var (exitCode, text) = Convert(CreateReportDocx());

            Assert.Equal(0, exitCode);
            // In default mode a hyperlink shows as its text plus its target in parentheses, struck
            // text is wrapped in ~~, and the image shows as its alt text in brackets. Footnotes
            // come last under [Footnotes]. List labels are padded to four columns, and a level-two
            // item gets four more spaces of indent.
            Assert.Equal(Lines(
                "Sales Overview", "",
                "Sales grew in every region.", "",
                "Emissions of CO₂ fell; the ~~old~~ target was met.", "",
                "See [our site (https://example.com/)] for details[F1].", "",
                "1.  Plan", "",
                "    a)  Budget", "",
                "2.  Review", "",
                "| Region | Units |",
                "|--------|-------|",
                "| North  |  1200 |",
                "| South  |   950 |", "",
                "[Sales chart]", "",
                "[Footnotes]",
                "[F1] Figures are unaudited.", ""), text);
        }

        [Fact]
        public void AllAddsPropertiesHeadersFootersAndObjectDetails()
        {
            var (exitCode, text) = Convert(CreateReportDocx(), "/all");

            Assert.Equal(0, exitCode);
            // With /all the properties, header and footer come before the body. The footer ends
            // with a dashed rule that sets it apart from the body text.
            Assert.StartsWith(Lines(
                "[Document Properties]",
                "    Title: Quarterly Report",
                "    Author: Ann Author", "",
                "[Header]",
                "    Company Confidential", "",
                "[Footer]",
                "    Prepared by Finance",
                "--------", "",
                "Sales Overview", ""), text);
            // With /all a link becomes a numbered [Link N] label, and its target moves to the
            // details section.
            Assert.Contains(Lines("See [Link 1: our site] for details[F1].", ""), text);
            // The details section follows the body, listing link targets before image details, and
            // the footnotes still close the text. An image picks up its alt text and dimensions
            // here instead of inline.
            Assert.EndsWith(Lines(
                "[Image 1]", "", "",
                "[Referenced Object Details]",
                "[Link 1]",
                "    Target: https://example.com/", "",
                "[Image 1]: PNG",
                "    Alt Text: Sales chart",
                "    Dimensions: 2.00 in x 1.00 in", "",
                "[Footnotes]",
                "[F1] Figures are unaudited.", ""), text);
        }

        [Fact]
        public void WrapOptionWrapsLinesAtItsLength()
        {
            var (exitCode, text) = Convert(CreateReportDocx(), "/wrap:30");

            Assert.Equal(0, exitCode);
            // At 30 columns, "See [our site" is 13 characters, and adding the 23-character URL
            // token would reach 37, so the URL starts a new line. That line is 27 characters, and
            // adding " details[F1]." would reach 41, so the wrap breaks again.
            Assert.Contains(Lines("See [our site", "(https://example.com/)] for", "details[F1].", ""), text);

            // The indent counts toward the length.
            (exitCode, text) = Convert(CreateDocx("indented.docx",
                new Paragraph(new ParagraphProperties(new Indentation { Left = "1440" }), new Run(new Text("one two three four five six seven eight")))), "/wrap:30");
            Assert.Equal(0, exitCode);
            // Ten spaces of indent plus "one two three four" make 28 characters, and adding "
            // five" would give 33, which is more than 30.
            Assert.Equal(Lines("          one two three four", "          five six seven eight", ""), text);
        }

        [Fact]
        public void DropCapsNotesHeadersAndColumnSectionsKeepTheirContent()
        {
            // The header holds only a behind-text picture, and the footnote holds a hyperlink
            // whose relationship belongs to the footnotes part, not to the main part.
            var path = CreateDocx("parts.docx", main =>
            {
                var notes = main.AddNewPart<FootnotesPart>();
                var link = notes.AddHyperlinkRelationship(new System.Uri("https://example.org/notes"), true);
                notes.Footnotes = new Footnotes(new Footnote(new Paragraph(new Run(new Text("See ")), new Hyperlink(new Run(new Text("notes"))) { Id = link.Id })) { Id = 1 });
                var header = main.AddNewPart<HeaderPart>();
                AddPng(header, "rIdLogo");
                // The extent is 1828800 by 914400 EMU; at 914400 EMU per inch this is the 2.00 in
                // x 1.00 in that /all reports.
                var watermark = new DW.Anchor(new DW.Extent { Cx = 1828800, Cy = 914400 }, new DW.DocProperties { Id = 2, Name = "Logo" }, new Graphic(PictureGraphic("rIdLogo"))) { BehindDoc = true };
                header.Header = new Header(new Paragraph(new Run(new Drawing(watermark))));
                return new DocumentFormat.OpenXml.OpenXmlElement[]
                {
                    new Paragraph(new ParagraphProperties(new FrameProperties { DropCap = DropCapLocationValues.Drop }), new Run(new Text("T"))),
                    new Table(new TableRow(Cell("After"), Cell("the drop cap"))),
                    new Paragraph(new Run(new Text("Body")), new Run(new FootnoteReference { Id = 1 })),
                    new SectionProperties(new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(header) }, new Columns { ColumnCount = 2 })
                };
            });

            var (exitCode, text) = Convert(path);
            Assert.Equal(0, exitCode);
            // The expected text has no drop-cap "T" and no header picture. The footnote link is
            // resolved through the footnotes part's own relationship.
            Assert.Equal(Lines("| After | the drop cap |", "", "Body[F1]", "", "[Footnotes]", "[F1] See [notes (https://example.org/notes)]", ""), text);

            (exitCode, text) = Convert(path, "/all");
            Assert.Equal(0, exitCode);
            // Only /all marks where the two-column section begins and ends.
            Assert.Contains(Lines("[Begin 2-column section]", "| After | the drop cap |", "", "Body[F1]", "", "[End 2-column section]", ""), text);
            Assert.Contains(Lines("[Image 1]: PNG", "    Dimensions: 2.00 in x 1.00 in", ""), text);
        }

        [Fact]
        public void OlderPathJoinsRunsWithoutStraySpaces()
        {
            var (exitCode, text) = Convert(CreateReportDocx(), "/!nf");

            Assert.Equal(0, exitCode);
            Assert.Contains(Lines("Sales Overview", "", "Sales grew in every region.", ""), text);
            // With /!nf the link shows as its bare text and no footnote marker follows "details".
            Assert.Contains("See our site for details." + System.Environment.NewLine, text);
        }

        [Fact]
        public void TableGridSpansMergesAlignsAndFitsTheWrapLength()
        {
            // The first table tests a repeated header row, a long cell, a centred cell, a
            // two-column grid span, a vertical merge and nested tables. The second table marks its
            // header only through the firstRow conditional format.
            var path = CreateDocx("tables.docx",
                new Table(
                    new TableRow(new TableRowProperties(new TableHeader()), Cell("Name"), Cell("Description"), Cell("Qty")),
                    new TableRow(Cell("Widget"), Cell("A small part that is used in almost every machine we build"),
                        Cell("7", null, new ParagraphProperties(new Justification { Val = JustificationValues.Center }))),
                    new TableRow(Cell("Spans two columns", new TableCellProperties(new GridSpan { Val = 2 })), Cell("9")),
                    new TableRow(Cell("Group", new TableCellProperties(new VerticalMerge { Val = MergedCellValues.Restart })), Cell("first"), Cell("1")),
                    new TableRow(Cell("Hidden", new TableCellProperties(new VerticalMerge())), Cell("second"),
                        new TableCell(new Table(new TableRow(Cell("in"), Cell("ner"))), new Paragraph())),
                    new TableRow(Cell("Kit"), new TableCell(new Table(new TableRow(Cell("a"), Cell("b"))), new Paragraph()), Cell("2"))),
                new Table(
                    new TableRow(new TableRowProperties(new ConditionalFormatStyle { FirstRow = true }), Cell("A"), Cell("B")),
                    new TableRow(Cell("1"), Cell("2"))));

            var (exitCode, text) = Convert(path, "/wrap:40");

            Assert.Equal(0, exitCode);
            // Each row is 40 characters wide: "| Name   " is 9, "| Description " is 14, "| Qty
            // " is 16, and the closing bar is 1. The long description wraps inside the
            // 11-character width set by its header, and the Qty column widens to fill the rest.
            // The merged "Hidden" cell shows as blank, and nested tables are drawn inline as their
            // own bar-separated rows.
            Assert.Equal(Lines(
                "| Name   | Description | Qty           |",
                "|--------|-------------|---------------|",
                "| Widget | A small     |       7       |",
                "|        | part that   |               |",
                "|        | is used in  |               |",
                "|        | almost      |               |",
                "|        | every       |               |",
                "|        | machine we  |               |",
                "|        | build       |               |",
                "| Spans two columns    | 9             |",
                "| Group  | first       | 1             |",
                "|        | second      |  | in | ner | |",
                "| Kit    |  | a | b |  | 2             |", "",
                "| A | B |",
                "|---|---|",
                "| 1 | 2 |", ""), text);
        }

        [Fact]
        public void SymbolsScriptsAndRomanListLabelsAreMapped()
        {
            // One abstract level formats its number as upper-case Roman with the "%1." label, and
            // list instance 1 points to it.
            var numbering = new Numbering(
                new AbstractNum(new Level(new NumberingFormat { Val = NumberFormatValues.UpperRoman }, new LevelText { Val = "%1." }) { LevelIndex = 0 }) { AbstractNumberId = 1 },
                new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 });
            // The properties are cloned for each run because an OpenXML element can belong to only
            // one parent.
            var superscript = new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript });
            var path = CreateDocx("symbols.docx", main =>
            {
                main.AddNewPart<NumberingDefinitionsPart>().Numbering = numbering;
                var paragraphs = new System.Collections.Generic.List<DocumentFormat.OpenXml.OpenXmlElement>
                {
                    new Paragraph(new Run(new Text("x")), new Run((RunProperties)superscript.CloneNode(true), new Text("2")),
                        new Run(new Text(" 5")), new Run((RunProperties)superscript.CloneNode(true), new Text("th")),
                        new Run(new Text(" ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }),
                        new Run(new SymbolChar { Font = "Symbol", Char = "F0B7" }, new SymbolChar { Font = "Wingdings", Char = "F0FC" },
                            new SymbolChar { Font = "Wingdings", Char = "F041" }, new SymbolChar { Font = "Symbol", Char = "0044" }),
                        new Run(new RunProperties(new RunFonts { Ascii = "Symbol" }), new Text("p")))
                };
                foreach (var item in new[] { "One", "Two", "Three", "Four" })
                {
                    paragraphs.Add(new Paragraph(new ParagraphProperties(new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = 1 })), new Run(new Text(item))));
                }
                return paragraphs.ToArray();
            });

            var (exitCode, text) = Convert(path);

            Assert.Equal(0, exitCode);
            // A superscript digit becomes a superscript character, while superscript letters are
            // written as ^(…). The SymbolChar elements and the Symbol-font "p" are mapped to the
            // characters shown. The Roman labels keep at least one space and are padded to four
            // columns, so "III." still gets one space.
            Assert.Equal(Lines("x² 5^(th) •✓AΔπ", "", "I.  One", "", "II. Two", "", "III. Three", "", "IV. Four", ""), text);
        }

        [Fact]
        public void ChartsSmartArtAndHiddenObjectsInBothModes()
        {
            var path = CreateDocx("objects.docx", main =>
            {
                // The title spans two runs and two paragraphs, and the series name comes only from
                // its cached string value.
                var chartId = AddXmlPart<ChartPart>(main,
                    "<c:chartSpace xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><c:chart>" +
                    "<c:title><c:tx><c:rich><a:bodyPr/><a:p><a:r><a:t>Revenue </a:t></a:r><a:r><a:t>by Region</a:t></a:r></a:p><a:p><a:r><a:t>FY2024</a:t></a:r></a:p></c:rich></c:tx></c:title>" +
                    "<c:plotArea><c:barChart><c:ser><c:idx val=\"0\"/><c:order val=\"0\"/><c:tx><c:strRef><c:f>Sheet1!$B$1</c:f><c:strCache><c:ptCount val=\"1\"/>" +
                    "<c:pt idx=\"0\"><c:v>2024</c:v></c:pt></c:strCache></c:strRef></c:tx></c:ser></c:barChart></c:plotArea></c:chart></c:chartSpace>");
                // The diagram data part holds two points, each with a text body, so the SmartArt
                // content is two lines.
                var dataId = AddXmlPart<DiagramDataPart>(main,
                    "<dgm:dataModel xmlns:dgm=\"http://schemas.openxmlformats.org/drawingml/2006/diagram\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><dgm:ptLst>" +
                    "<dgm:pt modelId=\"1\"><dgm:t><a:bodyPr/><a:p><a:r><a:t>Plan</a:t></a:r></a:p></dgm:t></dgm:pt>" +
                    "<dgm:pt modelId=\"2\"><dgm:t><a:bodyPr/><a:p><a:r><a:t>Build</a:t></a:r></a:p></dgm:t></dgm:pt></dgm:ptLst></dgm:dataModel>");
                var imageId = main.GetIdOfPart(main.AddImagePart(ImagePartType.Png));
                return new DocumentFormat.OpenXml.OpenXmlElement[]
                {
                    new Paragraph(new Run(InlineDrawing(null, new GraphicData(new Charts.ChartReference { Id = chartId }) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" }))),
                    new Paragraph(new Run(InlineDrawing(null, new GraphicData(new Diagrams.RelationshipIds { DataPart = dataId, LayoutPart = "", StylePart = "", ColorPart = "" })
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/diagram" }))),
                    new Paragraph(new Run(InlineDrawing("Secret", PictureGraphic(imageId), hidden: true))),
                    new Paragraph(new Run(new Text("End.")))
                };
            });

            var (exitCode, text) = Convert(path);
            Assert.Equal(0, exitCode);
            // In default mode the chart title's runs are joined directly, its paragraphs are
            // joined with a space, and the SmartArt text is written one point per line.
            Assert.Equal(Lines("[Chart: Revenue by Region FY2024]", "", "Plan", "Build", "", "End.", ""), text);

            (exitCode, text) = Convert(path, "/all");
            Assert.Equal(0, exitCode);
            // With /all the chart and SmartArt are reduced to numbered labels, and their title,
            // type, series, size and content move to the details section. SmartArt content lines
            // after the first are indented to line up under the first.
            Assert.Equal(Lines("[Chart 1]", "", "[SmartArt 1]", "", "End.", "", "",
                "[Referenced Object Details]",
                "[Chart 1]",
                "    Title: Revenue by Region FY2024",
                "    Type: Bar",
                "    Series: 2024", "",
                "[SmartArt 1]",
                "    Dimensions: 2.00 in x 1.00 in",
                "    Content: Plan",
                "             Build", ""), text);
        }
    }
}
