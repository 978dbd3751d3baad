using DocumentFormat.OpenXml.Features;
using DocumentFormat.OpenXml.Packaging;
using System;
using System.IO;

namespace OOXML2Txt
{
    public static class OpenXmlFileHelper
    {
        /// <summary>
        /// The caller owns the returned package; disposing it closes the stream opened here and
        /// deletes any temporary copy.
        /// </summary>
        public static TPackage TryOpen<TPackage>(string filePath) where TPackage : OpenXmlPackage
        {
            try
            {
                // Open the file with read-only FileShare mode
                var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                return Open<TPackage>(stream, stream.Dispose);
            }
            catch (IOException)
            {
                // If the file is locked, copy it to a temporary file using File.Copy
                string tempFilePath = Path.GetTempFileName();
                File.Copy(filePath, tempFilePath, true);

                // Open the temporary file with read-only FileShare mode
                var stream = File.Open(tempFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return Open<TPackage>(stream, () => { stream.Dispose(); File.Delete(tempFilePath); });
            }
        }

        /// <summary>
        /// Opens the package on the stream; release runs when the package is disposed, or at once
        /// when the stream does not open as a package.
        /// </summary>
        private static TPackage Open<TPackage>(Stream stream, Action release) where TPackage : OpenXmlPackage
        {
            try
            {
                var package = Open<TPackage>(stream);
                package.Features.GetRequired<IDisposableFeature>().Register(release);
                return package;
            }
            catch
            {
                release();
                throw;
            }
        }

        private static TPackage Open<TPackage>(Stream stream) where TPackage : OpenXmlPackage
        {
            // Only the three known package types are supported; any other type argument throws.
            if (typeof(TPackage) == typeof(WordprocessingDocument))
            {
                return WordprocessingDocument.Open(stream, false) as TPackage;
            }
            else if (typeof(TPackage) == typeof(SpreadsheetDocument))
            {
                return SpreadsheetDocument.Open(stream, false) as TPackage;
            }
            else if (typeof(TPackage) == typeof(PresentationDocument))
            {
                return PresentationDocument.Open(stream, false) as TPackage;
            }
            else
            {
                throw new NotSupportedException("Unsupported package type: " + typeof(TPackage).Name);
            }
        }
    }
}
