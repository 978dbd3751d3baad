/*
 * Checks spreadsheet conversion to CSV under the default, raw and blank-error modes and through
 * the older reader path. It also runs the XML-based Excel2Xml extractor directly on a hand-written
 * worksheet.
 */
using System.Globalization;
using System.Xml;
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
            // Fields with a comma, a quote or a line break are quoted, with inner quotes doubled.
            // The B3 formula shows its cached 2469, the empty C3 stays blank, and the empty second
            // row of Notes is skipped.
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
            // Raw mode writes the stored numbers: the date becomes its serial 45292, and 12.50%
            // becomes 0.125.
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
            // The older path adds no sheet markers and pads every row to its sheet's column count,
            // so it keeps empty rows as bare commas.
            var (exitCode, text) = Convert(CreateSalesXlsx(), "/!nf");

            Assert.Equal(0, exitCode);
            Assert.StartsWith(Lines("Item,Amount,Date,Share", "\"Widgets, large\",1234.5,"), text);
            Assert.EndsWith(Lines("\"Say \"\"hi\"\"\",2469,,", "\"line1\nline2\",-42.5,,", ",Checked", ",", "Done,", ""), text);
        }

        [Fact]
        public void Excel2XmlJoinsRunsKeepsColumnsAndFormatsDates()
        {
            var xml = new XmlDocument();
            // The runs join to "Hello World" and the rPh phonetic text is dropped; C1 keeps its
            // column, which leaves an empty B1 field.
            xml.LoadXml("<worksheet>" +
                "<si><r><t xml:space=\"preserve\">Hello </t></r><r><t>World</t></r><rPh sb=\"0\" eb=\"5\"><t>haro</t></rPh></si><si><t>Second</t></si>" +
                "<cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"22\"/><xf numFmtId=\"17\"/><xf numFmtId=\"20\"/></cellXfs><sheetData>" +
                "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\" t=\"s\"><v>1</v></c></row>" +
                "<row r=\"2\"><c r=\"A2\" s=\"1\"><v>45292.583333333336</v></c><c r=\"B2\" s=\"2\"><v>45292</v></c>" +
                "<c r=\"C2\" s=\"3\"><v>0.75</v></c><c r=\"D2\"><f>1+1</f><v>2</v></c></row></sheetData></worksheet>");
            // Values keep their dot under a culture whose decimal separator is a comma.
            var commaCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            commaCulture.NumberFormat.NumberDecimalSeparator = ",";
            commaCulture.NumberFormat.NumberGroupSeparator = ".";
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = commaCulture;
            try
            {
                // The styles pick the formats: 0.583333 of a day is 14:00, 45292 shows as Jan-24,
                // and 0.75 is 18:00. Each non-empty field is quoted, and the formula gives its
                // cached 2.
                Assert.Equal(Lines("\"Hello World\",,\"Second\"", "\"1/1/24 14:00\",\"Jan-24\",\"18:00\",\"2\"", ""), Excel2Xml.Extract(xml));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
