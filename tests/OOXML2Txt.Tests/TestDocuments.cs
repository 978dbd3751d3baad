using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using P = DocumentFormat.OpenXml.Presentation;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OOXML2Txt.Tests
{
    /// <summary>
    /// Runs the program as its entry point does, and builds the input documents of the tests.
    /// </summary>
    public static class TestDocuments
    {
        public static readonly string Folder = Directory.CreateTempSubdirectory("ooxml2txt-tests").FullName;

        /// <summary>
        /// A 1x1 PNG image.
        /// </summary>
        private static readonly byte[] Png = System.Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

        /// <summary>
        /// Calls Program.Main with the arguments and returns the exit code it leaves.
        /// </summary>
        public static int Run(params string[] args)
        {
            Environment.ExitCode = 0;
            typeof(Extractors.DocxExtractor).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return Environment.ExitCode;
        }

        /// <summary>
        /// Converts the input file with the options and returns the exit code and the text written.
        /// </summary>
        public static (int ExitCode, string Text) Convert(string input, params string[] options)
        {
            string output = input + ".txt";
            File.Delete(output);
            int exitCode = Run(new[] { input, output }.Concat(options).ToArray());
            return (exitCode, File.Exists(output) ? File.ReadAllText(output) : null);
        }

        /// <summary>
        /// The lines joined with the platform's line break.
        /// </summary>
        public static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

        private static Run TextRun(string text, RunProperties properties = null)
        {
            return new Run(properties, new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        }

        private static Paragraph ListItem(string text, int level)
        {
            return new Paragraph(new ParagraphProperties(new NumberingProperties(new NumberingLevelReference { Val = level }, new NumberingId { Val = 1 })), TextRun(text));
        }

        private static TableCell Cell(string text, bool alignRight = false)
        {
            var properties = alignRight ? new ParagraphProperties(new Justification { Val = JustificationValues.Right }) : null;
            return new TableCell(new Paragraph(properties, TextRun(text)));
        }

        /// <summary>
        /// A report with a heading, body text with subscript and strike-through, a hyperlink and a
        /// footnote, a two-level numbered list, a table with a header row and right-aligned
        /// numbers, an image with alt text, a header, a footer and document properties.
        /// </summary>
        public static string CreateReportDocx(string name = "report.docx")
        {
            var path = Path.Combine(Folder, name);
            // Built once a run.
            if (File.Exists(path)) { return path; }
            using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                doc.PackageProperties.Title = "Quarterly Report";
                doc.PackageProperties.Creator = "Ann Author";
                var main = doc.AddMainDocumentPart();

                main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(
                    new AbstractNum(
                        new Level(new NumberingFormat { Val = NumberFormatValues.Decimal }, new LevelText { Val = "%1." }) { LevelIndex = 0 },
                        new Level(new NumberingFormat { Val = NumberFormatValues.LowerLetter }, new LevelText { Val = "%2)" }) { LevelIndex = 1 })
                    { AbstractNumberId = 1 },
                    new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 });
                main.AddNewPart<FootnotesPart>().Footnotes = new Footnotes(new Footnote(new Paragraph(TextRun("Figures are unaudited."))) { Id = 1 });
                var header = main.AddNewPart<HeaderPart>();
                header.Header = new Header(new Paragraph(TextRun("Company Confidential")));
                var footer = main.AddNewPart<FooterPart>();
                footer.Footer = new Footer(new Paragraph(TextRun("Prepared by Finance")));
                var link = main.AddHyperlinkRelationship(new Uri("https://example.com/"), true);
                AddPng(main, "rIdImage");
                var picture = InlineDrawing("Sales chart", PictureGraphic("rIdImage"));

                main.Document = new Document(new Body(
                    new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), TextRun("Sales Overview")),
                    new Paragraph(TextRun("Sales grew in every region.")),
                    new Paragraph(TextRun("Emissions of CO"), TextRun("2", new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Subscript })),
                        TextRun(" fell; the "), TextRun("old", new RunProperties(new Strike())), TextRun(" target was met.")),
                    new Paragraph(TextRun("See "), new Hyperlink(TextRun("our site")) { Id = link.Id }, TextRun(" for details"),
                        new Run(new FootnoteReference { Id = 1 }), new Run(new Text("."))),
                    ListItem("Plan", 0),
                    ListItem("Budget", 1),
                    ListItem("Review", 0),
                    new Table(
                        new TableRow(new TableRowProperties(new TableHeader()), Cell("Region"), Cell("Units")),
                        new TableRow(Cell("North"), Cell("1200", true)),
                        new TableRow(Cell("South"), Cell("950", true))),
                    new Paragraph(new Run(picture)),
                    new SectionProperties(
                        new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(header) },
                        new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(footer) })));
            }
            return path;
        }

        /// <summary>
        /// A 2 in x 1 in inline drawing with the alt text and graphic data.
        /// </summary>
        public static Drawing InlineDrawing(string altText, A.GraphicData graphicData, bool hidden = false)
        {
            return new Drawing(new DW.Inline(
                new DW.Extent { Cx = 1828800, Cy = 914400 },
                new DW.DocProperties { Id = 1, Name = "Object", Description = altText, Hidden = hidden ? true : null },
                new A.Graphic(graphicData)));
        }

        /// <summary>
        /// The graphic data of a picture showing the image part with the relationship id.
        /// </summary>
        public static A.GraphicData PictureGraphic(string imageId)
        {
            return new A.GraphicData(new PIC.Picture(
                new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0, Name = "image.png" }, new PIC.NonVisualPictureDrawingProperties()),
                new PIC.BlipFill(new A.Blip { Embed = imageId }, new A.Stretch(new A.FillRectangle())),
                new PIC.ShapeProperties()))
            { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" };
        }

        /// <summary>
        /// Adds a part of the given type holding the XML text, and returns its relationship id.
        /// </summary>
        public static string AddXmlPart<T>(OpenXmlPartContainer parent, string xml) where T : OpenXmlPart, IFixedContentTypePart
        {
            var part = parent.AddNewPart<T>();
            using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml))) { part.FeedData(stream); }
            return parent.GetIdOfPart(part);
        }

        /// <summary>
        /// A document whose body holds the given blocks and nothing else.
        /// </summary>
        public static string CreateDocx(string name, params OpenXmlElement[] blocks)
        {
            return CreateDocx(name, main => blocks);
        }

        /// <summary>
        /// A document whose body holds the blocks that getBlocks makes, after it has added any
        /// parts they need to the main part.
        /// </summary>
        public static string CreateDocx(string name, Func<MainDocumentPart, OpenXmlElement[]> getBlocks)
        {
            var path = Path.Combine(Folder, name);
            using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                var main = doc.AddMainDocumentPart();
                main.Document = new Document(new Body(getBlocks(main)));
            }
            return path;
        }

        /// <summary>
        /// Two sheets: text with a comma and with quotes, a currency-style number, a date, a
        /// percentage, a formula, a #DIV/0! error and text with a line break on the first; text and
        /// an empty row on the second.
        /// </summary>
        public static string CreateSalesXlsx(string name = "sales.xlsx")
        {
            var path = Path.Combine(Folder, name);
            // Built once a run.
            if (File.Exists(path)) { return path; }
            using (var workbook = new XLWorkbook())
            {
                var sales = workbook.AddWorksheet("Sales");
                sales.Cell("A1").Value = "Item";
                sales.Cell("B1").Value = "Amount";
                sales.Cell("C1").Value = "Date";
                sales.Cell("D1").Value = "Share";
                sales.Cell("A2").Value = "Widgets, large";
                sales.Cell("B2").Value = 1234.5;
                sales.Cell("B2").Style.NumberFormat.Format = "#,##0.00";
                sales.Cell("C2").Value = new DateTime(2024, 1, 1);
                sales.Cell("C2").Style.NumberFormat.NumberFormatId = 14;
                sales.Cell("D2").Value = 0.125;
                sales.Cell("D2").Style.NumberFormat.Format = "0.00%";
                sales.Cell("A3").Value = "Say \"hi\"";
                sales.Cell("B3").FormulaA1 = "B2*2";
                sales.Cell("D3").FormulaA1 = "1/0";
                sales.Cell("A4").Value = "line1\nline2";
                sales.Cell("B4").Value = -42.5;
                sales.Cell("B4").Style.NumberFormat.Format = "0.00";

                var notes = workbook.AddWorksheet("Notes");
                notes.Cell("B1").Value = "Checked";
                notes.Cell("A3").Value = "Done";
                // Excel saves each formula's result with it; the extractors read that cached value.
                workbook.SaveAs(path, new SaveOptions { EvaluateFormulasBeforeSaving = true });
            }
            return path;
        }

        public static P.Shape TextShape(uint id, P.PlaceholderValues placeholder, params string[] paragraphs)
        {
            return new P.Shape(
                new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = id, Name = "Shape " + id }, new P.NonVisualShapeDrawingProperties(),
                    new P.ApplicationNonVisualDrawingProperties(new P.PlaceholderShape { Type = placeholder })),
                new P.ShapeProperties(),
                new P.TextBody(new[] { (OpenXmlElement)new A.BodyProperties(), new A.ListStyle() }
                    .Concat(paragraphs.Select(p => new A.Paragraph(new A.Run(new A.Text(p)))))));
        }

        private static P.ShapeTree ShapeTree(params OpenXmlElement[] shapes)
        {
            return new P.ShapeTree(new[]
            {
                (OpenXmlElement)new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" },
                    new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.GroupShapeProperties()
            }.Concat(shapes));
        }

        public static A.TableCell DrawingCell(string text, A.ParagraphProperties properties = null)
        {
            return new A.TableCell(
                new A.TextBody(new A.BodyProperties(), new A.ListStyle(), new A.Paragraph(properties, new A.Run(new A.Text(text)))),
                new A.TableCellProperties());
        }

        /// <summary>
        /// A graphic frame holding a table with the rows; firstRow marks the first as the header.
        /// </summary>
        public static P.GraphicFrame TableFrame(uint id, bool firstRow, params A.TableRow[] rows)
        {
            int columns = rows[0].Elements<A.TableCell>().Count();
            var table = new A.Table(new[] { (OpenXmlElement)new A.TableProperties { FirstRow = firstRow },
                new A.TableGrid(Enumerable.Range(0, columns).Select(c => new A.GridColumn { Width = 3048000 })) }.Concat(rows));
            return new P.GraphicFrame(
                new P.NonVisualGraphicFrameProperties(new P.NonVisualDrawingProperties { Id = id, Name = "Table " + id },
                    new P.NonVisualGraphicFrameDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.Transform(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = 6096000, Cy = 741680 }),
                new A.Graphic(new A.GraphicData(table) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/table" }));
        }

        /// <summary>
        /// Adds a slide with the shapes after the presentation's other slides.
        /// </summary>
        public static SlidePart AddSlide(PresentationPart presentationPart, uint slideId, params OpenXmlElement[] shapes)
        {
            var slidePart = presentationPart.AddNewPart<SlidePart>();
            slidePart.Slide = new P.Slide(new P.CommonSlideData(ShapeTree(shapes)));
            presentationPart.Presentation.SlideIdList.Append(new P.SlideId { Id = slideId, RelationshipId = presentationPart.GetIdOfPart(slidePart) });
            return slidePart;
        }

        /// <summary>
        /// A presentation whose slides addSlides adds.
        /// </summary>
        public static string CreatePptx(string name, Action<PresentationPart> addSlides)
        {
            var path = Path.Combine(Folder, name);
            using (var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
            {
                var presentationPart = doc.AddPresentationPart();
                presentationPart.Presentation = new P.Presentation(new P.SlideIdList(),
                    new P.SlideSize { Cx = 9144000, Cy = 6858000 }, new P.NotesSize { Cx = 6858000, Cy = 9144000 });
                addSlides(presentationPart);
            }
            return path;
        }

        /// <summary>
        /// Adds the 1x1 PNG image to the part under the relationship id.
        /// </summary>
        public static void AddPng(OpenXmlPartContainer parent, string id)
        {
            var image = parent is MainDocumentPart main ? main.AddImagePart(ImagePartType.Png, id)
                : parent is HeaderPart header ? header.AddImagePart(ImagePartType.Png, id) : ((SlidePart)parent).AddImagePart(ImagePartType.Png, id);
            using (var stream = new MemoryStream(Png)) { image.FeedData(stream); }
        }

        /// <summary>
        /// Two slides: a title and two body paragraphs with speaker notes, then a title and a 2x2
        /// table with a header row.
        /// </summary>
        public static string CreateDeckPptx(string name = "deck.pptx")
        {
            // Built once a run.
            if (File.Exists(Path.Combine(Folder, name))) { return Path.Combine(Folder, name); }
            return CreatePptx(name, presentationPart =>
            {
                var first = AddSlide(presentationPart, 256,
                    TextShape(2, P.PlaceholderValues.Title, "Welcome"),
                    TextShape(3, P.PlaceholderValues.Body, "First point", "Second point"));
                first.AddNewPart<NotesSlidePart>().NotesSlide = new P.NotesSlide(new P.CommonSlideData(ShapeTree(
                    TextShape(2, P.PlaceholderValues.Body, "Remember to thank the team"))));
                AddSlide(presentationPart, 257,
                    TextShape(2, P.PlaceholderValues.Title, "Results"),
                    TableFrame(3, true,
                        new A.TableRow(DrawingCell("Quarter"), DrawingCell("Revenue")) { Height = 370840 },
                        new A.TableRow(DrawingCell("Q1"), DrawingCell("4.2M")) { Height = 370840 }));
            });
        }
    }
}
