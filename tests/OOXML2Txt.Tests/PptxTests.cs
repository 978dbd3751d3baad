/*
 * Converts generated presentations and compares the whole output with the expected text. Each
 * slide sits under a [Slide n] marker, paragraphs go on their own lines, tables are drawn as
 * padded pipe tables, and a blank line follows each block. Options narrow the output to one slide,
 * add speaker notes and object details, or switch to an older plain path.
 */
using Xunit;
using static OOXML2Txt.Tests.TestDocuments;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace OOXML2Txt.Tests
{
    public class PptxTests
    {
        /// <summary>
        /// The second slide's expected text, shared by the tests: the title, then its table, whose
        /// header row gets a dashed rule because the frame marks its first row.
        /// </summary>
        private static readonly string SecondSlide = Lines(
            "[Slide 2]",
            "Results", "",
            "| Quarter | Revenue |",
            "|---------|---------|",
            "| Q1      | 4.2M    |", "");

        [Fact]
        public void DeckGivesEverySlideInOrder()
        {
            var (exitCode, text) = Convert(CreateDeckPptx());

            Assert.Equal(0, exitCode);
            Assert.Equal(Lines("[Slide 1]", "Welcome", "", "First point", "Second point", "", SecondSlide), text);
        }

        [Fact]
        public void SlideOptionGivesOnlyThatSlide()
        {
            var (exitCode, text) = Convert(CreateDeckPptx(), "/slide:2");

            Assert.Equal(0, exitCode);
            Assert.Equal(SecondSlide, text);
        }

        [Fact]
        public void AllAddsSpeakerNotes()
        {
            var (exitCode, text) = Convert(CreateDeckPptx(), "/all");

            Assert.Equal(0, exitCode);
            Assert.Equal(Lines("[Slide 1]", "Welcome", "", "First point", "Second point", "",
                "[Notes]", "    Remember to thank the team", "", SecondSlide), text);
        }

        [Fact]
        public void OlderPathGivesSlideText()
        {
            // /!nf gives bare lines with no slide markers, and puts each table cell on a line of
            // its own.
            var (exitCode, text) = Convert(CreateDeckPptx(), "/!nf");

            Assert.Equal(0, exitCode);
            Assert.Equal(Lines("Welcome", "First point", "Second point", "", "Results", "Quarter", "Revenue", "Q1", "4.2M", "", ""), text);
        }

        [Fact]
        public void GroupsHiddenShapesPicturesAndMergedCells()
        {
            // The hidden shape is left out of the output, while the grouped shape's text is read
            // as if it stood on the slide.
            var hidden = TextShape(4, P.PlaceholderValues.Body, "Hidden text");
            hidden.NonVisualShapeProperties.NonVisualDrawingProperties.Hidden = true;
            var right = new A.ParagraphProperties { Alignment = A.TextAlignmentTypeValues.Right };
            var spanning = DrawingCell("Spanning total");
            // The spanning cell covers Item and Q1, so Q1 widens until both columns and the " | "
            // between them fit its 14 characters: 4 + 3 + 7 = 14, hence Q1 is padded to 7.
            spanning.GridSpan = 2;
            var covered = DrawingCell("covered");
            covered.HorizontalMerge = true;
            var path = CreatePptx("objects.pptx", presentationPart =>
            {
                var slide = AddSlide(presentationPart, 256,
                    new P.GroupShape(
                        new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "Group" },
                            new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                        new P.GroupShapeProperties(),
                        TextShape(3, P.PlaceholderValues.Body, "Grouped text")),
                    hidden,
                    new P.Picture(
                        new P.NonVisualPictureProperties(new P.NonVisualDrawingProperties { Id = 5, Name = "Logo", Description = "Company logo" },
                            new P.NonVisualPictureDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                        new P.BlipFill(new A.Blip { Embed = "rIdLogo" }, new A.Stretch(new A.FillRectangle())),
                        new P.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = 914400, Cy = 457200 }))),
                    TableFrame(6, false,
                        new A.TableRow(DrawingCell("Item"), DrawingCell("Q1"), DrawingCell("Q2")) { Height = 370840 },
                        new A.TableRow(spanning, covered, DrawingCell("9", right)) { Height = 370840 }));
                // The picture's Blip embeds rIdLogo, so the image part is added under that id.
                AddPng(slide, "rIdLogo");
            });

            var (exitCode, text) = Convert(path);
            Assert.Equal(0, exitCode);
            Assert.Equal(Lines("[Slide 1]", "Grouped text", "", "[Company logo]", "",
                "| Item | Q1      | Q2 |",
                "| Spanning total |  9 |", ""), text);

            (exitCode, text) = Convert(path, "/all");
            Assert.Equal(0, exitCode);
            // With /all the picture becomes a numbered [Image 1] marker and its details follow the
            // table. 914400 x 457200 EMU at 914400 EMU per inch gives 1.00 in x 0.50 in.
            Assert.EndsWith(Lines("[Image 1]", "", "| Item | Q1      | Q2 |", "| Spanning total |  9 |", "",
                "[Referenced Object Details]",
                "[Image 1]: PNG",
                "    Alt Text: Company logo",
                "    Dimensions: 1.00 in x 0.50 in", ""), text);
        }
    }
}
