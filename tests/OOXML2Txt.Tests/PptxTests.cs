using Xunit;
using static OOXML2Txt.Tests.TestDocuments;

namespace OOXML2Txt.Tests
{
    public class PptxTests
    {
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
            var (exitCode, text) = Convert(CreateDeckPptx(), "/!nf");

            Assert.Equal(0, exitCode);
            Assert.Equal(Lines("Welcome", "First point", "Second point", "", "Results", "Quarter", "Revenue", "Q1", "4.2M", "", ""), text);
        }
    }
}
