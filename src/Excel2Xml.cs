/*
 * Turns a worksheet XML document into comma-separated text, one line per non-empty row. Extract
 * first reads the shared string items and the number format id of each cell style into lists whose
 * positions match the indexes that cells refer to. It then walks every sheetData element with a
 * streaming reader, building a list of rows of cell texts, and finally joins those rows into
 * quoted, comma-separated lines. Shared-string cells are replaced by their text, cells styled with
 * a built-in date or time format are converted from their serial number, and other values are kept
 * as written. All members are static, and the three static fields are only read.
 */
namespace OOXML2Txt
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;

    #endregion

    public class Excel2Xml
    {
        #region member variables

        /// <summary>
        /// Absolute paths with unprefixed names, so the document must have a root named worksheet
        /// whose elements carry no namespace, holding sheetData, the si string items and cellXfs
        /// side by side.
        /// </summary>
        private static string bodyXpath = "/worksheet/sheetData";
        private static string sharedStringsXPath = "/worksheet/si";
        private static string cellStylesXPath = "/worksheet/cellXfs/xf";

        #endregion

        #region methods

        public static string Extract(XmlDocument xmlDoc)
        {
            // Outer list holds rows in document order; each inner list holds one row's cell texts
            // by column position.
            List<List<string>> xlsData = new List<List<string>>();

            // Both tables are read before the sheet, because cells hold only indexes into them.
            IList<string> stringTable = ReadStringTable(xmlDoc, sharedStringsXPath);
            IList<int> numFmtTable = ReadNumFormats(xmlDoc, cellStylesXPath);

            ReadDocument(xmlDoc, stringTable, numFmtTable, xlsData, bodyXpath);

            return ToString(xlsData);
        }

        private static IList<string> ReadStringTable(XmlDocument xmlDoc, string xpath)
        {
            List<string> stringTable = new List<string>();
			
			XmlNodeList nodes = xmlDoc.DocumentElement.SelectNodes(xpath);
			foreach (XmlNode node in nodes)
			{
				// One entry per string item: its formatted runs are joined, and phonetic runs
				// (rPh) are left out.
				StringBuilder text = new StringBuilder();
				foreach (XmlNode textNode in node.SelectNodes("t|r/t"))
				{
					text.Append(textNode.InnerText);
				}
				// An item with no text still adds an empty entry, which keeps later positions
				// equal to their shared string indexes.
				stringTable.Add(text.ToString());
			}

            return stringTable;
        }

        private static IList<int> ReadNumFormats(XmlDocument xmlDoc, string xpath)
        {
            List<int> numFormat = new List<int>();

            XmlNodeList xmlNodeList = xmlDoc.DocumentElement.SelectNodes(xpath);
            foreach (XmlNode xfNode in xmlNodeList)
            {
                XmlAttribute attr = xfNode.Attributes["numFmtId"];

                // int.Parse throws on a non-numeric numFmtId. An xf entry without the attribute
                // has the general format, 0, so list positions match cellXfs indexes.
                numFormat.Add(attr != null ? int.Parse(attr.Value) : 0);
            }

            return numFormat;
        }

        public static void ReadDocument(XmlDocument xmlDoc, IList<string> stringTable, IList<int> numFmtTable, List<List<string>> xlsData, string xpath)
        {
            XmlNodeList xmlNodeList = xmlDoc.DocumentElement.SelectNodes(xpath);
            // Every matching sheetData node appends its rows to the same xlsData list, so several
            // nodes yield one concatenated table.
            foreach (XmlNode node in xmlNodeList)
            {
                if (node != null)
                {
                    ReadWorksheet(node, stringTable, numFmtTable, xlsData);
                }
            }
        }

        /// <summary>
        /// reads a sheet
        /// </summary>
        /// <param name="node">
        /// sheet node
        /// </param>
        /// <param name="stringTable">
        /// string table
        /// </param>
        /// <param name="numFmtTable">
        /// num format table
        /// </param>
        /// <param name="xlsData">
        /// writes the extracted data to the cells list
        /// </param>
        private static void ReadWorksheet(XmlNode node, IList<string> stringTable, IList<int> numFmtTable, List<List<string>> xlsData)
        {
            using (XmlNodeReader xmlReader = new XmlNodeReader(node))
            {
                List<string> xlsRow = null;
                string cellType;
                string data = string.Empty;

                // Positions the reader on the sheetData element itself, so each Read in the loop
                // steps through its descendants in document order.
                xmlReader.MoveToContent();

                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.Name)
                        {
                            case "row":
                                // The new row is added at once, so a row with no readable cells
                                // still leaves an empty list, which ToString later drops.
                                xlsRow = new List<string>();
                                xlsData.Add(xlsRow);
                                break;
                            case "c":
                                // A cell met before any row element has no list to go into and is
                                // ignored; continue here resumes the while loop, not the switch.
                                if (xlsRow == null)
                                {
                                    continue;
                                }

                                // A cell reference such as "C1" places the value in its own
                                // column; cells the file leaves out become empty positions.
                                string reference = xmlReader.GetAttribute("r");
                                // With r="C1", GetColumnNumber gives 3 and two empty strings are
                                // added first, so the value lands at index 2. A cell without r
                                // gives 0 and is simply appended, as is one whose column is at or
                                // left of the row's current end.
                                int column = reference != null ? GetColumnNumber(reference) : 0;
                                while (xlsRow.Count < column - 1)
                                {
                                    xlsRow.Add(string.Empty);
                                }

                                // A self-closing cell has no value but still takes its position in
                                // the row.
                                if (xmlReader.IsEmptyElement)
                                {
                                    xlsRow.Add(string.Empty);

                                    continue;
                                }

                                string style;

                                try
                                {
                                    cellType = xmlReader.GetAttribute("t");

                                    style = xmlReader.GetAttribute("s");

                                    // Moves onto the cell's first child, normally f or v.
                                    xmlReader.Read();

                                    // A formula comes before its cached value and is skipped, so
                                    // the value is read.
                                    if (xmlReader.Name == "f")
                                    {
                                        xmlReader.Skip();
                                    }

                                    // Returns the text of the value element and leaves the reader
                                    // on the node after its end tag, so the outer Read continues
                                    // from inside or after the cell's end.
                                    data = xmlReader.ReadElementString();
                                }
                                catch (XmlException)
                                {
                                    // A cell whose first child is not a simple text element throws
                                    // here and is skipped entirely; following cells without a
                                    // reference then shift left in that row.
                                    continue;
                                }

                                // For a shared-string cell the value is a position in stringTable;
                                // a non-numeric value or one past the end of the table throws, and
                                // nothing here catches it.
                                if (cellType == "s")
                                {
                                    // look up in string table
                                    int index = int.Parse(data);
                                    xlsRow.Add(stringTable[index]);
                                }
                                else if (style != null)
                                {
                                    // get format Id and then value from number format (in num fmt table)
                                    int styleIndex = int.Parse(style);
                                    // A style index past the end of the cellXfs list keeps the
                                    // value as written.
                                    if (numFmtTable.Count > styleIndex)
                                    {
                                        int numFmtId = numFmtTable[styleIndex];
                                        // Ids 14 to 22 are the built-in date and time formats of
                                        // the spreadsheet standard. The serial is converted and
                                        // printed with the matching pattern: 45000 with id 14
                                        // gives 03-15-23. A serial that cannot be converted prints
                                        // the default DateTime instead.
                                        if (numFmtId >= 14 && numFmtId <= 22)
                                        {
                                            // https://support.microsoft.com/en-us/office/date-systems-in-excel-e7fe7167-48a9-4b96-bb53-5612a800b487
                                            xlsRow.Add(GetDateFromJulianInteger(data).ToString(GetDateFormat(numFmtId)));
                                        }
                                        else
                                        {
                                            // https://www.datypic.com/sc/ooxml/a-numFmtId-1.html
                                            xlsRow.Add(data);
                                        }
                                    }
                                    else
                                    {
                                        xlsRow.Add(data);
                                    }
                                }
                                else
                                {
                                    // Cells with no s type and no style, such as plain numbers or
                                    // booleans, keep the value text exactly as stored.
                                    xlsRow.Add(data);
                                }

                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a root element with one XLRow per row and one XLColumn per cell, holding the cell
        /// text in list order.
        /// </summary>
        private static XmlDocument ToXML(List<List<string>> xlsData)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode root = xmlDoc.CreateElement("root");
            xmlDoc.AppendChild(root);

            foreach (List<string> xlRow in xlsData)
            {
                XmlNode xlRowNode = xmlDoc.CreateElement("XLRow");

                foreach (string xlCell in xlRow)
                {
                    XmlNode xlRowColumn = xmlDoc.CreateElement("XLColumn");
                    xlRowColumn.InnerText = xlCell;
                    xlRowNode.AppendChild(xlRowColumn);
                }

                root.AppendChild(xlRowNode);
            }

            return xmlDoc;
        }

        private static string ToString(List<List<string>> xlsData)
        {
            StringBuilder result = new StringBuilder();

            foreach (var xlRow in xlsData)
            {
                StringBuilder row = new StringBuilder();
                foreach (string xlCell in xlRow)
                {
                    // Empty cells contribute only their separating comma: a row of "", "x", ""
                    // becomes ,"x",, and then ,"x" once trailing commas are trimmed.
                    if (xlCell != string.Empty)
                    {
                        row.Append('"');
                        row.Append(xlCell);
                        row.Append("\"");
                    }

                    row.Append(",");
                }

                string rowLine = row.ToString().TrimEnd(new char[] { ',' });
                // A row whose cells are all empty trims to nothing and is left out, so the output
                // can have fewer lines than xlsData has rows.
                if (rowLine != string.Empty)
                {
                    result.Append(rowLine);
                    result.Append(Environment.NewLine);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Strips every digit and reads the remaining letters as a base-26 number with A as 1. For
        /// example, AB12 gives 1*26 + 2 = 28. Letters are expected to be uppercase A to Z.
        /// </summary>
        private static Int32 GetColumnNumber(String cell)
        {
            // Remove the cell reference digits
            String columnReference = Regex.Replace(cell, "[0-9]+", String.Empty);

            // Get the column as a numerical value
            int resultValue = 0;   // final result
            int exp = 1;           // start of 26^n
            for (int pos = columnReference.Length - 1; pos >= 0; pos--)
            {
                resultValue += (columnReference[pos] - 'A' + 1) * exp;
                exp *= 26;
            }

            return resultValue;
        }


        /// <summary>
        /// https://learn.microsoft.com/en-us/dotnet/standard/base-types/standard-date-and-time-format-strings
        /// https://learn.microsoft.com/en-us/dotnet/standard/base-types/custom-date-and-time-format-strings
        /// https://learn.microsoft.com/en-us/dotnet/api/system.datetime.todatetime?view=dotnet-plat-ext-6.0
        /// </summary>
        public static string GetDateFormat(int numFmt)
        {
            // Maps built-in ids 14 to 22 to .NET custom patterns; MMM and tt take month names and
            // AM/PM designators from the culture used by the caller's ToString. Any other id
            // returns empty, which DateTime.ToString treats as its general pattern.
            switch(numFmt)
            {
                case 14:
                    return "MM-dd-yy";
                case 15:
                    return "%d-MMM-yy";
                case 16:
                    return "%d-MMM";
                case 17:
                    return "MMM-yy";
                case 18:
                    return "%h:mm tt";
                case 19:
                    return "%h:mm:ss tt";
                case 20:
                    return "%H:mm";
                case 21:
                    return "%H:mm:ss";
                case 22:
                    return "%M/%d/yy %H:mm";
            }

            return string.Empty;
        }

        public static DateTime GetDateFromJulianInteger(string strJulianNumber)
        {
            try
            {
                // Cell values are stored with a dot as the decimal separator, whatever the culture.
                double fJulianNumber = double.Parse(strJulianNumber, CultureInfo.InvariantCulture);
                // The fractional part of the serial is the time of day, rounded to the nearest
                // second. For example, 45000.75 gives 0.75 * 24 = 18 hours and 0 minutes.
                long totalSeconds = (long)Math.Round(fJulianNumber * 86400);
                // Rounding happens before the split, so a fraction just under a whole day rolls
                // into the next day rather than giving 24 hours. For 45000.75, totalSeconds is
                // 3888064800, giving 45000 days, 18 hours, 0 minutes and 0 seconds.
                int days = (int)(totalSeconds / 86400);
                int hours = (int)(totalSeconds % 86400 / 3600);
                int minutes = (int)(totalSeconds % 3600 / 60);
                int seconds = (int)(totalSeconds % 60);

                int day;
                int month;
                int year;

                // Serial 60 is the 29 February 1900 counted by the 1900 date system, which has no
                // place in the real calendar, so it is set directly.
                if (days == 60)
                {
                    day = 29;
                    month = 2;
                    year = 1900;
                }
                else
                {
                    // Serials below 60 sit one day behind the real calendar because of that
                    // counted extra day, so adding one lets both ranges share the conversion
                    // below.
                    if (days < 60)
                    {
                        days = days + 1;
                    }

                    // Adding 2415019 turns the serial into a Julian day number, and the integer
                    // steps below convert that to a Gregorian date. For 45000 they give e 69, h 23
                    // and g 1, hence day 15, month 3 and year 2023.
                    int f = days + 68569 + 2415019;
                    int e = 4 * f / 146097;

                    f = f - (((146097 * e) + 3) / 4);
                    int h = (4000 * (f + 1)) / 1461001;
                    f = f - ((1461 * h) / 4) + 31;

                    int g = (80 * f) / 2447;
                    day = f - ((2447 * g) / 80);
                    f = g / 11;

                    month = g + 2 - (12 * f);
                    year = (100 * (e - 49)) + h + f;
                }

                return new DateTime(year, month, day, hours, minutes, seconds);
            }
            catch (Exception)
            {
                // Any failure in parsing or building the date ends here, and the default DateTime
                // is returned rather than an exception.
                return new DateTime();
            }
        }


        #endregion
    }
}
