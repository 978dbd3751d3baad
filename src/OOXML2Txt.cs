/*
 * Converts an Office Open XML package (a Word, Excel or PowerPoint zip file) to plain text. An
 * OOXML2Txt instance holds the input path and makes its own temporary folder. ExtractText first
 * scans the archive to choose a file type and a list of part names, then copies those parts into
 * the temporary folder, sorts them with StringLogicalComparer, and hands each one to a reader
 * chosen by type. That reader is either the XML and data-set readers in this class or, when the
 * static NewFeatures flag is set, the extractors that open the whole package. The static options
 * are read during extraction, so they must be set before ExtractText runs, and Dispose removes the
 * temporary folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ClosedXML.Excel;
using ExcelDataReader;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using OOXML2Txt.Extractors;
using System.Data;

namespace OOXML2Txt
{
    /// <summary>
    /// XML resolver that answers every external reference from resources embedded in the running
    /// assembly, not from the file system or network.
    /// </summary>
    public class EmbeddedResourceResolver : XmlUrlResolver
    {
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(this.GetType(), Path.GetFileName(absoluteUri.AbsolutePath));
        }
    }

    /// <summary>
    /// Holds one input file and its temporary extraction folder; the caller must dispose it so the
    /// folder is deleted.
    /// </summary>
    internal class OOXML2Txt : IDisposable
    {

        /// <summary>
        /// Values written to Environment.ExitCode before failures or empty results, so the number
        /// becomes the process exit code.
        /// </summary>
        internal enum ExitCode
        {
            Success = 0,
            BadCommandLine = 1,
            NoInputFile = 2,
            UnsupportedFormat = 3,
            NoTextFound = 4,
            Exception = 5
        }

        internal enum FileType
        {
            Word, Excel, PowerPoint
        }

        /// <summary>
        /// Process-wide settings shared by every instance; Program assigns them from the command
        /// line before constructing the extractor.
        /// </summary>
        public static bool NewFeatures { get; set; } = false;
        /// <summary>
        /// Null means no wrap length was given; Program always sets a value, defaulting to 80.
        /// </summary>
        public static int? WrapLength { get; set; } = null;
        public static ExcelExtractionOptions ExcelExtractionOptions { get; set; }
        public static PptxExtractionOptions PptxExtractionOptions { get; set; }
        public static bool ExtractAllElements { get; set; }

        /// <summary>
        /// Path of the package being read; ExtractText rejects it when null or empty.
        /// </summary>
        private string _file = string.Empty;
        /// <summary>
        /// Per-instance temporary folder; extracted parts go under its "contents" subfolder.
        /// </summary>
        private string _tmploc = string.Empty;
        /// <summary>
        /// Zip entry names, with no leading slash, that ReadDocumentXml copies out: either the
        /// single main part or every Override part whose content type matched.
        /// </summary>
        private List<string> _fileLocations = new List<string>();
        /// <summary>
        /// Set by FindDocumentXmlLocation and read by ReadDocumentXml and ReadNode to pick the
        /// extraction path.
        /// </summary>
        private FileType _fileType;

        public OOXML2Txt(string fileName)
        {
            _file = fileName;
            // GetTempPath already ends with a separator, so appending a new GUID gives a fresh
            // subfolder that no other instance shares.
            _tmploc = Path.GetTempPath() + Guid.NewGuid().ToString();
            if (!Directory.Exists(_tmploc))
            {
                Directory.CreateDirectory(_tmploc);
            }
        }

        public string ExtractText()
        {
            // The exit code is set before throwing so Program keeps NoInputFile and does not
            // replace it with Exception.
            if (string.IsNullOrEmpty(_file))
            {
                Environment.ExitCode = (int)ExitCode.NoInputFile;
                throw new Exception("Input file not specified.");
            }

            // Fills _fileLocations and _fileType; an empty list after this means neither the
            // main-part scan nor the content-types scan recognised the package.
            FindDocumentXmlLocation();
            if (_fileLocations.Count == 0)
            {
                Environment.ExitCode = (int)ExitCode.UnsupportedFormat;
                throw new Exception("Input file is not a supported OpenXML file.");
            }

            return ReadDocumentXml();
        }

        /// <summary>
        /// Detects the document type in two passes: a direct search for a known main part, then,
        /// only if none is found, the Override entries of [Content_Types].xml.
        /// </summary>
        private void FindDocumentXmlLocation()
        {
            // Cleared so a repeated ExtractText call does not carry part names over from a
            // previous scan.
            _fileLocations.Clear();

            try
            {
                // FileShare.ReadWrite lets the package be read while another process still has it
                // open for writing.
                using (var fileStream = File.Open(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zip = new ZipFile(fileStream))
                {
                    bool found = false;
                    // The first matching main part in archive order wins and ends the pass; names
                    // match case-insensitively but the entry's own name is stored, so the later
                    // exact Contains check in ReadDocumentXml still finds it.
                    foreach (ZipEntry entry in zip)
                    {
                        if (entry.Name.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase))
                        {
                            _fileLocations.Add(entry.Name);
                            _fileType = FileType.Word;
                            found = true;
                            break;
                        }

                        if (entry.Name.Equals("xl/workbook.xml", StringComparison.OrdinalIgnoreCase))
                        {
                            _fileLocations.Add(entry.Name);
                            _fileType = FileType.Excel;
                            found = true;
                            break;
                        }

                        if (entry.Name.Equals("ppt/presentation.xml", StringComparison.OrdinalIgnoreCase))
                        {
                            _fileLocations.Add(entry.Name);
                            _fileType = FileType.PowerPoint;
                            found = true;
                            break;
                        }
                    }

                    // Fallback for packages whose main part has another name: the content-type
                    // overrides decide the type and list every matching part.
                    if (!found)
                    {
                        foreach (ZipEntry entry in zip)
                        {
                            if (String.Compare(entry.Name, "[Content_Types].xml",
                                               StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                using (var stream = zip.GetInputStream(entry))
                                {
                                    var file = new XmlDocument() { PreserveWhitespace = true };
                                    file.Load(stream);
                                    var root = file.DocumentElement;
                                    var nsmgr = new XmlNamespaceManager(file.NameTable);

                                    // Main-document content types for plain and macro-enabled
                                    // documents and templates.
                                    var wordList = "//*[local-name()='Override' and " +
                                                   "(@ContentType=" +
                                                   "'application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml' or " +
                                                   "@ContentType=" +
                                                   "'application/vnd.ms-word.document.macroEnabled.main+xml' or " +
                                                   "@ContentType=" +
                                                   "'application/vnd.openxmlformats-officedocument.wordprocessingml.template.main+xml' or " +
                                                   "@ContentType=" +
                                                   "'application/vnd.ms-word.template.macroEnabledTemplate.main+xml')]";

                                    // Spreadsheet part types; several parts of one workbook can
                                    // match, but the legacy Excel reader reads the whole file
                                    // anyway.
                                    var excelList = "//*[local-name()='Override' and " +
                                                    "(@ContentType=" +
                                                    "'application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml' or " +
                                                    "@ContentType=" +
                                                    "'application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml' or " +
                                                    "@ContentType=" +
                                                    "'application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml' or " +
                                                    "@ContentType=" +
                                                    "'application/vnd.openxmlformats-officedocument.spreadsheetml.alphabets+xml' or " +
                                                    "@ContentType=" +
                                                    "'application/vnd.ms-excel.sheet.binary.macroEnabled.main')]";

                                    // Each slide part is recorded, so a presentation gives one
                                    // location per slide.
                                    var powerPointList = "//*[local-name()='Override' and " +
                                                    "@ContentType='application/vnd.openxmlformats-officedocument.presentationml.slide+xml']";

                                    // Word is tested before Excel and Excel before PowerPoint; the
                                    // first list with any match sets the type, and the break stops
                                    // the scan of further entries.
                                    if (IdentifyTypeAndFileLocations(root, nsmgr, wordList, FileType.Word))
                                    {
                                        break;
                                    }
                                    else if (IdentifyTypeAndFileLocations(root, nsmgr, excelList, FileType.Excel))
                                    {
                                        break;
                                    }
                                    else if (IdentifyTypeAndFileLocations(root, nsmgr, powerPointList,
                                                                          FileType.PowerPoint))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (!(ex is IOException || ex is UnauthorizedAccessException))
            {
                // A file that is not a zip archive, or whose content list does not parse, is left
                // unsupported; a file that cannot be read fails with its own error.
            }
        }

        /// <summary>
        /// Returns true and sets the type only when the XPath matches at least one Override; each
        /// PartName loses its leading slash to match zip entry names, e.g.
        /// "/xl/worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
        /// </summary>
        private bool IdentifyTypeAndFileLocations(XmlNode root, XmlNamespaceManager nsmgr, string xPath, FileType fileType)
        {
            var contentList = root.SelectNodes(xPath, nsmgr);
            if (contentList.Count > 0)
            {
                foreach (XmlElement item in contentList)
                {
                    var partName = item.GetAttribute("PartName");
                    _fileLocations.Add(partName.TrimStart(new char[] { '/' }));
                }
                _fileType = fileType;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Extracts the recorded parts to disk, then builds the text by type; returns an empty
        /// string and sets NoTextFound when only whitespace results.
        /// </summary>
        private string ReadDocumentXml()
        {
            var contentsPath = Path.Combine(_tmploc, "contents");
            if (!Directory.Exists(contentsPath))
            {
                Directory.CreateDirectory(contentsPath);
            }

            // The trailing separator makes the prefix check exact, so a sibling folder such as
            // "contents2" does not pass as lying inside "contents".
            var contentsRoot = Path.GetFullPath(contentsPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            var xmlFilesList = new List<string>();
            using (var fileStream = File.Open(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var zip = new ZipFile(fileStream))
            {
                foreach (ZipEntry zipEntry in zip)
                {
                    // List.Contains is an exact, case-sensitive match against the names recorded
                    // during the scan.
                    if (_fileLocations.Contains(zipEntry.Name))
                    {
                        var tempEntry = Path.Combine(contentsPath, zipEntry.Name);
                        // Entry names that resolve outside the contents folder, such as ones
                        // starting with "../", are skipped and never written.
                        if (!Path.GetFullPath(tempEntry).StartsWith(contentsRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        xmlFilesList.Add(tempEntry);

                        // Entry names with folders, such as "word/document.xml", need their
                        // subfolder created before File.Create; CreateDirectory also makes any
                        // missing parents.
                        var tempEntryFolder = Path.GetDirectoryName(tempEntry);
                        if (tempEntryFolder.Length > 0)
                        {
                            Directory.CreateDirectory(tempEntryFolder);
                        }

                        var buffer = new byte[4096];

                        // Used using statement to ensure the streams are properly closed
                        using (var zipStream = zip.GetInputStream(zipEntry))
                        using (var streamWriter = File.Create(tempEntry))
                        {
                            // Copies the decompressed entry through the 4096-byte buffer; both
                            // streams close at the end of the using block.
                            StreamUtils.Copy(zipStream, streamWriter, buffer);
                        }
                    }
                }
            }

            // Paths containing "sheet" come first, then natural order, so "sheet2.xml" is read
            // before "sheet10.xml".
            xmlFilesList.Sort(new StringLogicalComparer());

            var retString = new StringBuilder();
            foreach (var xmlFile in xmlFilesList)
            {
                // Each extracted part is parsed as XML; a part that is not well-formed XML makes
                // Load throw and ends the extraction.
                var file = new XmlDocument();
                file.PreserveWhitespace = true;
                file.Load(xmlFile);

                switch (_fileType)
                {
                    case FileType.Word:
                        // Legacy path: body text of each loaded part is appended to the running
                        // result.
                        if (!NewFeatures)
                        {
                            retString.Append(ExtractNodes(file));
                        }
                        else
                        {
                            // The extractor opens the whole package by its original path, so the
                            // result replaces the builder and does not depend on which extracted
                            // part is loaded.
                            var docxExtractor = new Extractors.DocxExtractor();
                            using (var doc = OpenXmlFileHelper.TryOpen<DocumentFormat.OpenXml.Packaging.WordprocessingDocument>(_file))
                            {
                                retString = docxExtractor.ExtractAllText(doc);
                            }
                        }
                        break;

                    case FileType.Excel:
                        if (!NewFeatures)
                        {
                            // The whole workbook is read on each pass, so the builder is replaced,
                            // not appended to, when several parts were recorded.
                            retString = new StringBuilder(ReadExcelFile());
                        }
                        else
                        {
                            // The workbook is read from the original file with
                            // FileShare.ReadWrite, and its text replaces the builder on each pass.
                            using (FileStream stream = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var workbook = new XLWorkbook(stream))
                            {
                                retString = XslxExtractor.ExtractAllText(workbook);
                            }
                        }
                        break;

                    case FileType.PowerPoint:
                        if (!NewFeatures)
                        {
                            // Every slide is read on each pass, as for Excel above.
                            retString = new StringBuilder(ExtractTextFromPowerPoint());
                        }
                        else
                        {
                            // Same pattern as Word: the whole presentation is opened again by path
                            // and its text replaces the builder.
                            var pptxExtractor = new Extractors.PptxExtractor();
                            using (var presentation = OpenXmlFileHelper.TryOpen<DocumentFormat.OpenXml.Packaging.PresentationDocument>(_file))
                            {
                                retString = pptxExtractor.ExtractAllText(presentation);
                            }

                        }
                        break;

                    default:
                        // Nothing to do
                        break;
                }
            }

            // Whitespace-only text counts as no text: an empty string is returned and the exit
            // code says so.
            if (retString.IsEmptyOrWhiteSpace())
            {
                // The exit code is set here and Program keeps it instead of overwriting it with
                // Success.
                Environment.ExitCode = (int)ExitCode.NoTextFound;
            }

            return retString.IsEmptyOrWhiteSpace() ? "" : retString.ToString();
        }

        /// <summary>
        /// Reads every sheet through ExcelDataReader and writes each row as one comma-separated
        /// line; sheets follow one another with no separator line between them.
        /// </summary>
        private string ReadExcelFile()
        {
            DataSet result;
            StringBuilder sb = new StringBuilder();

            using (var stream = File.Open(_file, FileMode.Open, FileAccess.Read))
            {
                using (var reader = ExcelReaderFactory.CreateReader(stream))
                {
                    // AsDataSet loads every sheet into memory as one DataTable before the reader
                    // and stream are closed.
                    result = reader.AsDataSet();

                    // The result of each spreadsheet is in result.Tables
                }
            }

            // Convert DataSet to CSV
            foreach (DataTable table in result.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    var csvRow = row.ItemArray.Select(f =>
                    {
                        // Null cells become empty fields, and DBNull.ToString also yields an empty
                        // string, so blank cells keep their comma slots.
                        var value = f?.ToString() ?? string.Empty;
                        return QuoteValueIfNeeded(value);
                    });

                    // AppendLine ends every row with Environment.NewLine, including the last one.
                    sb.AppendLine(string.Join(",", csvRow));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Characters that force quoting: a comma, a double quote, or a line break inside a field.
        /// </summary>
        private static readonly char[] _specialChars = new char[] { ',', '"', '\r', '\n' };

        /// <summary>
        /// CSV quoting: quotes are doubled and the value is wrapped only when needed, e.g. say
        /// "hi", becomes "say ""hi""," while plain text such as abc is returned unchanged.
        /// </summary>
        private static string QuoteValueIfNeeded(string value)
        {
            if (value.IndexOfAny(_specialChars) != -1)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        /// <summary>
        /// Opens the presentation read-only and writes each text paragraph on its own line, with an
        /// extra blank line after every slide that has text; slides without text add nothing.
        /// </summary>
        private string ExtractTextFromPowerPoint()
        {
            StringBuilder sb = new StringBuilder();

            using (DocumentFormat.OpenXml.Packaging.PresentationDocument presentationDocument = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(_file, false))
            {
                // Iterate through each slide
                int count = CountSlides(presentationDocument);
                // The count comes from the slide parts while the index walks the slide-ID list; an
                // index past the ID list returns null and is skipped.
                for (int i = 0; i < count; i++)
                {
                    // Get all the text in the current slide
                    String[] slideContent = GetAllTextInSlide(presentationDocument, i);

                    // Make sure it's not empty
                    if (slideContent != null)
                    {
                        // Iterate through each text element
                        foreach (String slideText in slideContent)
                        {
                            sb.Append(slideText);
                            sb.Append(System.Environment.NewLine);
                        }
                        sb.Append(System.Environment.NewLine);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gets the number of slides in the presentation
        /// </summary>
        /// <param name="presentationDocument">Presentation Document to evaluate</param>
        /// <returns>Number of slides</returns>
        public static int CountSlides(DocumentFormat.OpenXml.Packaging.PresentationDocument presentationDocument)
        {
            // Check for a null document object.
            if (presentationDocument == null)
            {
                // Checked before reading PresentationPart, which would otherwise throw
                // NullReferenceException.
                throw new ArgumentNullException("presentationDocument");
            }

            int slidesCount = 0;

            // Get the presentation part of document.
            DocumentFormat.OpenXml.Packaging.PresentationPart presentationPart = presentationDocument.PresentationPart;
            // A package with no presentation part counts as having zero slides.
            if (presentationPart != null)
            {
                // Get the count of slide parts.
                slidesCount = presentationPart.SlideParts.Count();
            }

            // Return the slide count to the previous method.
            return slidesCount;
        }

        /// <summary>
        /// Gets all the text that is contained in a specific slide
        /// </summary>
        /// <param name="presentationDocument">Presentation Document containing the slide</param>
        /// <param name="slideIndex">Slide containing the text</param>
        /// <returns>Array containing all the text in the slide</returns>
        public static string[] GetAllTextInSlide(DocumentFormat.OpenXml.Packaging.PresentationDocument presentationDocument, int slideIndex)
        {
            // Same argument checks as CountSlides, plus a lower bound on the index; an index that
            // is too high is handled below by returning null.
            if (presentationDocument == null)
            {
                throw new ArgumentNullException("presentationDocument");
            }

            if (slideIndex < 0)
            {
                throw new ArgumentOutOfRangeException("slideIndex");
            }

            // Get the presentation part of the document.
            DocumentFormat.OpenXml.Packaging.PresentationPart presentationPart = presentationDocument.PresentationPart;
            // A missing presentation part, presentation element or slide-ID list all lead to the
            // null result at the end.
            if (presentationPart != null &&
              presentationPart.Presentation != null)
            {
                // Get the Presentation object from the presentation part.
                DocumentFormat.OpenXml.Presentation.Presentation presentation = presentationPart.Presentation;

                // Verify that the presentation is not empty.
                if (presentation.SlideIdList != null)
                {
                    // Get the list of the slide IDs in the presentation.
                    DocumentFormat.OpenXml.OpenXmlElementList slideIds = presentation.SlideIdList.ChildElements;

                    // Get the relationship ID of the slide.
                    if (slideIndex < slideIds.Count)
                    {
                        // Slide order comes from the slide-ID list in presentation.xml, not from
                        // the order the parts are stored in; the relationship ID links that entry
                        // to its slide part.
                        string slidePartRelationshipId = (slideIds[slideIndex] as DocumentFormat.OpenXml.Presentation.SlideId).RelationshipId;

                        // Get the specified slide part from the relationship ID.
                        DocumentFormat.OpenXml.Packaging.SlidePart slidePart = (DocumentFormat.OpenXml.Packaging.SlidePart)presentationPart.GetPartById(slidePartRelationshipId);

                        // Get the text within the slide.
                        return GetAllTextInSlide(slidePart);
                    }
                }
            }

            // Null here means the slide could not be reached, which callers treat the same as a
            // slide with no text.
            return null;
        }

        /// <summary>
        /// Gets all the text that is contained in a specific slide
        /// </summary>
        /// <param name="slidePart">Slide to evaluate</param>
        /// <returns>Array of strings containing all the text from the slide</returns>
        public static string[] GetAllTextInSlide(DocumentFormat.OpenXml.Packaging.SlidePart slidePart)
        {
            // The part itself must be non-null; a part without a Slide element gives null, not an
            // empty array.
            if (slidePart == null)
            {
                throw new ArgumentNullException("slidePart");
            }

            // Create an empty list for storing the text.
            LinkedList<string> texts = new LinkedList<string>();

            // Verify that the slide is not empty.
            if (slidePart.Slide != null)
            {
                // Iterate through all the paragraphs in the slide.
                foreach (DocumentFormat.OpenXml.Drawing.Paragraph paragraph in slidePart.Slide.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>())
                {
                    // Create a new string builder for each paragraph.
                    StringBuilder paragraphText = new StringBuilder();

                    // Iterate through all the parts of the paragraph.
                    foreach (DocumentFormat.OpenXml.Drawing.Text text in paragraph.Descendants<DocumentFormat.OpenXml.Drawing.Text>())
                    {
                        // Append each part to the string builder.
                        paragraphText.Append(text.Text);
                    }

                    // Make sure the paragraph isn't empty
                    if (paragraphText.Length > 0)
                    {
                        // Add the paragraph to the list.
                        texts.AddLast(paragraphText.ToString());
                    }
                }
            }

            // Return the list of paragraphs as an string array.
            if (texts.Count > 0)
            {
                // Each paragraph's text runs are joined with no separator, so runs "Hel" and "lo"
                // give "Hello"; paragraphs with no text are dropped, so a slide of only empty
                // paragraphs returns null.
                return texts.ToArray();
            }

            // If the slide had no text, return null.
            return null;
        }

        /// <summary>
        /// Reads the Word body through the recursive ReadNode walk; the prefix "x" is bound to the
        /// WordprocessingML namespace only for this XPath query.
        /// </summary>
        private string ExtractNodes(XmlDocument xmlDoc)
        {
            var sb = new StringBuilder();

            var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("x", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            // The absolute path selects body only under a document root, so a part whose root
            // element has another name yields no text.
            foreach (XmlNode node in xmlDoc.DocumentElement.SelectNodes("/x:document/x:body", nsmgr))
            {
                if (node != null)
                {
                    sb.Append(ReadNode(node));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Recursive walk that appends text from element children only; which tags count is chosen
        /// by _fileType, which must already be set by the scan.
        /// </summary>
        private string ReadNode(XmlNode node)
        {
            if (node == null || node.NodeType != XmlNodeType.Element)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();

            foreach (XmlNode cnode in node.ChildNodes)
            {
                // Text directly under other elements is not read here; Word text reaches the
                // output only through the InnerText of its "t" elements.
                if (cnode.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                switch (_fileType)
                {
                    case FileType.Word: // Word file extraction
                        switch (cnode.LocalName)
                        {
                            // Skipping the Choice branch of markup-compatibility blocks means only
                            // the Fallback branch is read, through the default case, so that
                            // content is not doubled.
                            case "Choice":
                                break;

                            case "t":
                                // Trailing whitespace is trimmed, then one space is restored when
                                // xml:space is preserve and the text ended in whitespace, so "a  "
                                // becomes "a " and " b" stays " b".
                                sb.Append(cnode.InnerText.TrimEnd());

                                // GetAttribute matches the qualified name "xml:space", so the
                                // attribute must be written with the standard xml prefix.
                                var xmlSpace = ((XmlElement)cnode).GetAttribute("xml:space");
                                if (!string.IsNullOrEmpty(xmlSpace) && xmlSpace == "preserve" && cnode.InnerText.Length > cnode.InnerText.TrimEnd().Length)
                                {
                                    sb.Append(' ');
                                }

                                break;

                            // Carriage returns and breaks both become one Environment.NewLine.
                            case "cr":
                            case "br":
                                sb.Append(Environment.NewLine);
                                break;

                            case "tab":
                                sb.Append("\t");
                                break;

                            // Every paragraph, even an empty one, ends with two newlines, so
                            // paragraphs are separated by a blank line.
                            case "p":
                                //Append Next Paragraph
                                sb.Append(ReadNode(cnode));
                                sb.Append(Environment.NewLine);
                                sb.Append(Environment.NewLine);
                                break;

                            // Runs, hyperlinks, tables and any other containers are walked
                            // recursively, so their nested text still appears in document order.
                            default:
                                sb.Append(ReadNode(cnode));
                                break;
                        }
                        break;
                    case FileType.Excel: // Excel file extraction
                        // A row element gives one line of quoted fields: the final comma is
                        // trimmed, so cells a and b become "a","b"; other children are written as
                        // quoted text with trailing whitespace trimmed.
                        if (cnode.LocalName == "XLRow")
                        {
                            sb.Append(ReadNode(cnode).TrimEnd(new[] { ',' }));
                            sb.Append(Environment.NewLine);
                        }
                        else
                        {
                            sb.Append("\"");
                            sb.Append(cnode.InnerText.TrimEnd());
                            sb.Append("\",");
                        }
                        break;
                    // Only paragraphs, runs and text elements are read; a paragraph that yields an
                    // empty string adds no line, and any other element, including shape
                    // containers, is passed over without recursion.
                    case FileType.PowerPoint: // PowerPoint file extraction
                        switch (cnode.LocalName)
                        {
                            case "p":
                                string pText = ReadNode(cnode);
                                if (pText != string.Empty)
                                {
                                    sb.Append(pText);
                                    sb.Append(Environment.NewLine);
                                }
                                break;

                            case "r":
                                sb.Append(ReadNode(cnode));
                                break;

                            case "t":
                                sb.Append(cnode.InnerText);
                                break;

                            default:
                                break;
                        }
                        break;

                    default:
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Deletes the temporary folder and every extracted part under it; nothing is removed if
        /// the folder no longer exists.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_tmploc))
            {
                Directory.Delete(_tmploc, true);
            }
        }
    }

    /// <summary>
    /// Natural-order comparer for paths: strings containing "sheet" first, then empty strings, then
    /// a character-by-character walk that compares letters case-insensitively and runs of digits by
    /// numeric value.
    /// </summary>
    public class StringLogicalComparer : IComparer<string>
    {
        public int Compare(string s1, string s2)
        {
            // This check is case-sensitive, so "worksheets/sheet1.xml" sorts before
            // "sharedStrings.xml" and "styles.xml", neither of which contains "sheet".
            if (s1.Contains("sheet") && !s2.Contains("sheet"))
                return -1;
            if (s2.Contains("sheet") && !s1.Contains("sheet"))
                return 1;

            if (s1 == null && s2 == null)
            {
                return 0;
            }
            if (s1 == null)
            {
                return -1;
            }
            if (s2 == null)
            {
                return 1;
            }
            // Two empty strings count as equal.
            if (s1.Equals(string.Empty) && s2.Equals(string.Empty))
            {
                return 0;
            }
            // An empty string sorts before a non-empty one, whichever argument it is.
            if (s1.Equals(string.Empty))
            {
                return -1;
            }
            if (s2.Equals(string.Empty))
            {
                return 1;
            }

            // A string that starts with a letter or digit sorts after one that starts with any
            // other character, e.g. "_a" before "a".
            bool isLetterOrDigit1 = Char.IsLetterOrDigit(s1, 0);
            bool isLetterOrDigit2 = Char.IsLetterOrDigit(s2, 0);

            if (isLetterOrDigit1 && !isLetterOrDigit2)
                return 1;

            if (!isLetterOrDigit1 && isLetterOrDigit2)
                return -1;

            int nextPos1 = 0;
            int nextPos2 = 0;
            int result;

            // Both positions advance together; after CompareNum both point at the last digit of
            // numbers of equal length, so the step below moves each past its number.
            do
            {
                bool isDigit1 = Char.IsDigit(s1, nextPos1);
                bool isDigit2 = Char.IsDigit(s2, nextPos2);

                if (!isDigit1 && !isDigit2)
                {
                    bool isLetter1 = Char.IsLetter(s1, nextPos1);
                    bool isLetter2 = Char.IsLetter(s2, nextPos2);

                    if ((isLetter1 && isLetter2) || (!isLetter1 && !isLetter2))
                    {
                        if (isLetter1 && isLetter2)
                        {
                            // Letters are compared in lower case, so "Sheet" and "sheet" tie at
                            // this position.
                            result = Char.ToLower(s1[nextPos1]).CompareTo(Char.ToLower(s2[nextPos2]));
                        }
                        else
                        {
                            // Characters that are neither letters nor digits, such as "/" or ".",
                            // are compared by UTF-16 code value.
                            result = s1[nextPos1].CompareTo(s2[nextPos2]);
                        }

                        if (result != 0)
                        {
                            return result;
                        }
                    }
                    else if (!isLetter1 && isLetter2)
                    {
                        // A non-letter sorts before a letter at the same position, e.g. "a.x"
                        // before "ab".
                        return -1;
                    }
                    else if (isLetter1 && !isLetter2)
                    {
                        return 1;
                    }
                }
                else if (isDigit1 && isDigit2)
                {
                    result = CompareNum(s1, ref nextPos1, s2, ref nextPos2);
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else if (isDigit1)
                {
                    // A digit sorts before any non-digit at the same position, e.g. "a1" before
                    // "ab".
                    return -1;
                }
                else if (isDigit2)
                {
                    return 1;
                }

                nextPos1++;
                nextPos2++;

                // Both strings ran out together with no difference; if only s1 ran out, s1 is a
                // prefix of s2 and sorts first.
                if (nextPos1 >= s1.Length && nextPos2 >= s2.Length)
                {
                    //same length
                    return 0;
                }
                else if (nextPos1 >= s1.Length)
                {
                    return -1;
                }
            }
            while (nextPos2 < s2.Length);

            // Reached when s2 runs out first, so s2 is a prefix of s1 and sorts first.
            return 1;
        }

        /// <summary>
        /// Compares the digit runs that start at i1 and i2 by value and moves i1 and i2 to the last
        /// digit of each run, e.g. "2" against "10" gives -1 because the run of significant digits
        /// is shorter.
        /// </summary>
        private static int CompareNum(string s1, ref int i1, string s2, ref int i2)
        {
            // first we need to figure out where the number ends
            ScanNumEnd(s1, i1, out int ptr1End, out int ptr1NzStart);
            ScanNumEnd(s2, i2, out int ptr2End, out int ptr2NzStart);

            // The start positions are kept before the indexes are moved, because the total lengths
            // below need them.
            int start1 = i1;
            i1 = ptr1End - 1;
            int start2 = i2;
            i2 = ptr2End - 1;

            int nzLength1 = ptr1End - ptr1NzStart;
            int nzLength2 = ptr2End - ptr2NzStart;

            int totalLength1 = ptr1End - start1;
            int totalLength2 = ptr2End - start2;

            if (nzLength1 < nzLength2)
            {
                // the non-zero portion of number 1 is shorter, so it's smaller
                return -1;
            }
            else if (nzLength1 > nzLength2)
            {
                // the non-zero portion of number 1 is longer, so it's bigger
                return 1;
            }

            //      INVARIANT:  from this point forward, nzLength1 == nzLength2
            // compare the numbers, ignoring zeroes, left to right, and see where one is different from the other
            int i = ptr1NzStart; // i and j track the current position in the numbers, ignoring leading zeroes
            int j = ptr2NzStart;

            // With equal significant lengths, comparing digit characters left to right gives
            // numeric order, e.g. "19" against "21" differs at the first digit.
            while (i <= i1)
            {
                int result = s1[i].CompareTo(s2[j]);
                if (result != 0)
                {
                    return result;
                }

                ++i;
                ++j;
            }

            // if we reach this point, the non-zero portions of both numbers were identical,
            // so the one with more leading zeroes sorts first
            int leadingZeros1 = totalLength1 - nzLength1;
            int leadingZeros2 = totalLength2 - nzLength2;

            if (leadingZeros1 == leadingZeros2)
            {
                return 0;
            }
            else if (leadingZeros1 > leadingZeros2)
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Sets end one past the last digit and nzStart to the first non-zero digit, e.g. "a0120b"
        /// from index 1 gives nzStart 2 and end 4; an all-zero run such as "000" leaves nzStart
        /// equal to end.
        /// </summary>
        private static void ScanNumEnd(string s, int start, out int end, out int nzStart)
        {
            nzStart = start;
            end = start;

            bool countZeros = true;

            // The caller starts on a digit, so the first test passes; the loop never starts past
            // the end of the string.
            while (Char.IsDigit(s, end))
            {
                if (countZeros && s[end].Equals('0'))
                {
                    ++nzStart;
                }
                else
                {
                    countZeros = false;
                }

                ++end;
                // The break keeps Char.IsDigit from being called with an index equal to the
                // string's length.
                if (end >= s.Length)
                {
                    break;
                }
            }
        }
    }
}
