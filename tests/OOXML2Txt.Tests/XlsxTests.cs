using Xunit;
using static OOXML2Txt.Tests.TestDocuments;

namespace OOXML2Txt.Tests
{
    public class XlsxTests
    {
        [Fact]
        public void FormattedIsTheDefaultAndShowsValuesAsExcelDoes()
        {
            var (exitCode, text) = Convert(CreateSalesXlsx());

            Assert.Equal(0, exitCode);
            Assert.Equal(Lines(
                "[Sheet: Sales]",
                "Item,Amount,Date,Share",
                "\"Widgets, large\",\"1,234.50\",1/1/2024,12.50%",
                "\"Say \"\"hi\"\"\",2469,,#DIV/0!",
                "\"line1\nline2\",-42.50", "",
                "[Sheet: Notes]",
                ",Checked",
                "Done", "", ""), text);
        }

        [Fact]
        public void RawModeGivesStoredValuesInTheInvariantCulture()
        {
            var (exitCode, text) = Convert(CreateSalesXlsx(), "/mode:Raw");

            Assert.Equal(0, exitCode);
            Assert.Contains(Lines(
                "\"Widgets, large\",1234.5,45292,0.125",
                "\"Say \"\"hi\"\"\",2469,,#DIV/0!", ""), text);
        }

        [Fact]
        public void BlankErrorModeLeavesErrorCellsEmpty()
        {
            var (exitCode, text) = Convert(CreateSalesXlsx(), "/err:Blank");

            Assert.Equal(0, exitCode);
            Assert.Contains(Lines("\"Say \"\"hi\"\"\",2469,,", ""), text);
        }

        [Fact]
        public void OlderPathReadsEveryRowWithExcelDataReader()
        {
            var (exitCode, text) = Convert(CreateSalesXlsx(), "/!nf");

            Assert.Equal(0, exitCode);
            Assert.StartsWith(Lines("Item,Amount,Date,Share", "\"Widgets, large\",1234.5,"), text);
            Assert.EndsWith(Lines("\"Say \"\"hi\"\"\",2469,,", "\"line1\nline2\",-42.5,,", ",Checked", ",", "Done,", ""), text);
        }
    }
}
