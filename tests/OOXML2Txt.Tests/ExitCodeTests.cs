/*
 * Runs the converter against several failing inputs and checks that each kind of failure ends with
 * its own exit code. Standard error is redirected meanwhile so that its messages can be checked.
 */
using System;
using System.IO;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;
using static OOXML2Txt.Tests.TestDocuments;

namespace OOXML2Txt.Tests
{
    public class ExitCodeTests
    {
        [Fact]
        public void FailuresEndWithTheirOwnExitCodes()
        {
            var textFile = Path.Combine(Folder, "plain.txt");
            // A plain text file and a zip holding no document parts both count as unreadable
            // input, and each gives 3.
            File.WriteAllText(textFile, "not a document");
            var zipFile = Path.Combine(Folder, "other.zip");
            using (var zip = System.IO.Compression.ZipFile.Open(zipFile, System.IO.Compression.ZipArchiveMode.Create))
            {
                zip.CreateEntry("readme.txt");
            }
            var errors = new StringWriter();
            var standardError = Console.Error;
            // Messages go to the StringWriter until the finally block puts the earlier standard
            // error back.
            Console.SetError(errors);
            try
            {
                Assert.Equal(1, Run());
                Assert.Equal(3, Convert(textFile).ExitCode);
                Assert.Equal(3, Convert(zipFile).ExitCode);
                // A paragraph of spaces only gives 4, yet the output file is still written, and it
                // is empty.
                var (exitCode, text) = Convert(CreateDocx("blank.docx", new Paragraph(new Run(new Text("   ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }))));
                Assert.Equal(4, exitCode);
                Assert.Equal("", text);
                Assert.Equal(5, Convert(Path.Combine(Folder, "missing.docx")).ExitCode);
                Assert.Equal(5, Convert(CreateDeckPptx(), "/wrap:0").ExitCode);
                Assert.Equal(5, Convert(CreateSalesXlsx(), "/mode:Fancy").ExitCode);
                Assert.Contains("Invalid value extraction mode: \"Fancy\"", errors.ToString());
                Assert.Equal(5, Convert(CreateDeckPptx(), "/slide:3").ExitCode);
                // The deck has two slides, so /slide:3 is refused and the message states the valid
                // range.
                Assert.Contains("1 to 2", errors.ToString());
            }
            finally
            {
                Console.SetError(standardError);
            }
        }
    }
}
