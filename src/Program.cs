/*
 * Command-line entry point that reads an input path, an output path and optional switches, copies
 * the settings into OOXML2Txt's static properties, runs a single extraction and writes the text as
 * UTF-8. Any failure is printed to standard error, and the exit code tells success, no text, bad
 * usage, an unsupported file or another error apart.
 */
using System;
using System.IO;
using System.Text;
using OOXML2Txt.Extractors;

namespace OOXML2Txt
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // ExcelDataReader needs the code-page encodings, such as 1252, that .NET leaves out.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            try
            {
                Console.WriteLine("OOXML2Txt - Open XML (Word, Excel, PowerPoint 2007+) to Text Converter (Win32)");
                Console.WriteLine("Version 2.0.0 - Copyright 2010-2026 PelbeLia, LLC");

                // Both positional arguments are required; the exit code is set before throwing so
                // the catch block keeps BadCommandLine.
                if (args.Length < 2)
                {
                    Environment.ExitCode = (int)OOXML2Txt.ExitCode.BadCommandLine;
                    throw new Exception("Usage: ooxml2txt <input-file> <output-file> [/all] [/wrap:<length>] [/mode:Raw|Formatted] [/err:Preserve|Blank] [/include:<option>] " +
                                        "(defaults: /wrap:80 /mode:Formatted /err:Preserve)\n");
                }

                string fileName = args[0];
                string fileOut = args[1];
                int wrapLength = 80;
                bool extractAll = false;
                bool newFeatures = true;
                ExcelExtractionOptions excelOptions = new ExcelExtractionOptions();
                PptxExtractionOptions pptxOptions = new PptxExtractionOptions();

                // Switches start at the third argument and are matched case-insensitively;
                // unrecognised ones are ignored, and a repeated switch overwrites the earlier
                // value.
                for (int i = 2; i < args.Length; i++)
                {
                    if (args[i].StartsWith("/wrap:", StringComparison.OrdinalIgnoreCase))
                    {
                        string wrapStr = args[i].Substring("/wrap:".Length);
                        // Only positive integers are accepted, so "/wrap:0" or "/wrap:abc" stops
                        // the run.
                        if (int.TryParse(wrapStr, out int wrap) && wrap > 0)
                        {
                            wrapLength = wrap;
                        }
                        else
                        {
                            throw new Exception("Invalid wrap length: \"" + wrapStr + "\"");
                        }
                    }
                    else if (args[i].StartsWith("/mode:", StringComparison.OrdinalIgnoreCase))
                    {
                        string mode = args[i].Substring("/mode:".Length).Trim();
                        // Enum.TryParse with ignoreCase accepts any casing, e.g. "raw" or "RAW".
                        if (!Enum.TryParse(mode, true, out ExcelValueExtractionMode modeEnum))
                        {
                            throw new Exception("Invalid value extraction mode: \"" + mode + "\"");
                        }
                        excelOptions.ValueExtractionMode = modeEnum;
                    }
                    else if (args[i].StartsWith("/err:", StringComparison.OrdinalIgnoreCase))
                    {
                        string errMode = args[i].Substring("/err:".Length).Trim();
                        if (!Enum.TryParse(errMode, true, out ExcelErrorHandlingMode errModeEnum))
                        {
                            throw new Exception("Invalid error handling mode: \"" + errMode + "\"");
                        }
                        excelOptions.ErrorHandlingMode = errModeEnum;
                    }
                    else if (args[i].Equals("/!nf", StringComparison.OrdinalIgnoreCase))
                    {
                        // Falls back to the in-class XML and data-set readers instead of the
                        // extractors.
                        newFeatures = false;
                    }
                    else if (args[i].StartsWith("/slide:", StringComparison.OrdinalIgnoreCase))
                    {
                        // specific slide number to extract text from
                        string slideNum = args[i].Substring("/slide:".Length).Trim();
                        // Any integer parses here; whether the number names a real slide is not
                        // checked at this point.
                        if (!int.TryParse(slideNum, out int slideNumber))
                        {
                            throw new Exception("Invalid slide number: \"" + slideNum + "\"");
                        }

                        pptxOptions.SlideNumber = slideNumber;
                    }
                    else if (args[i].Equals("/all", StringComparison.OrdinalIgnoreCase))
                    {
                        extractAll = true;
                    }
                }

                // The existence check runs after switch parsing, so a malformed switch is reported
                // before a missing file.
                if (!File.Exists(fileName))
                {
                    throw new Exception("File \"" + fileName + "\" does not exist.");
                }

                // These must be set before ExtractText runs, because extraction reads them as
                // static state.
                OOXML2Txt.WrapLength = wrapLength;
                OOXML2Txt.ExtractAllElements = extractAll;
                OOXML2Txt.NewFeatures = newFeatures;
                OOXML2Txt.ExcelExtractionOptions = excelOptions;
                OOXML2Txt.PptxExtractionOptions = pptxOptions;

                using (OOXML2Txt extractor = new OOXML2Txt(fileName))
                {
                    // Encoding.UTF8 writes a byte-order mark; an empty result still creates or
                    // overwrites the output file.
                    File.WriteAllText(fileOut, extractor.ExtractText(), Encoding.UTF8);
                    Console.WriteLine("Successfully extracted text to " + fileOut);
                    // ExtractText sets NoTextFound for an empty result; that code stays.
                    if (Environment.ExitCode != (int)OOXML2Txt.ExitCode.NoTextFound)
                    {
                        Environment.ExitCode = (int)OOXML2Txt.ExitCode.Success;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is printed, not the stack trace.
                Console.Error.WriteLine(ex.Message);

                // A more specific code set before the throw, such as BadCommandLine or
                // UnsupportedFormat, stays; any other failure ends with Exception.
                if (Environment.ExitCode == (int)OOXML2Txt.ExitCode.Success)
                {
                    Environment.ExitCode = (int)OOXML2Txt.ExitCode.Exception;
                }
            }
        }
    }
}
