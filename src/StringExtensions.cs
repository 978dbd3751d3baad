using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace OOXML2Txt
{
    /// <summary>
    /// Contains methods to extend string type and/or formatting options.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Truncates a string value to a maximum length.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="maxLength"></param>
        /// <returns></returns>
        public static string Truncate(this string value, int maxLength)
        {
            // Null and empty input are returned unchanged, so a null value never reaches
            // Substring.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            if (value.Length > maxLength)
            {
                // The result can be up to three characters longer than maxLength, e.g. "abcdefgh"
                // with maxLength 5 gives "abcde...". A negative maxLength makes Substring throw.
                return value.Substring(0, maxLength) + "...";
            }

            return value;
        }

        /// <summary>
        /// Only a whole line-break token matches, as produced by the word splitter; a longer string
        /// holding a break does not.
        /// </summary>
        public static bool IsLineBreak(this string value)
        {
            return value == "\n" ||
                   value == "\r" ||
                   value == "\r\n";
        }

        /// <summary>
        /// Gets the length of a string value excluding any trailing whitespace.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int GetLengthWithoutTrailingWhitespace(this string value)
        {
            int i;
            // Stops at the last non-whitespace character; for "ab  " i ends at 1 and the result is
            // 2, and an all-whitespace string gives 0.
            for (i = value.Length - 1; i >= 0; i--)
            {
                if (!char.IsWhiteSpace(value[i]))
                    break;
            }
            return i + 1;
        }

        /// <summary>
        /// Normalizes any unpredictable whitespace in the string.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string NormalizeWhitespace(this string value)
        {
            // Split with no arguments splits on every whitespace character and keeps empty
            // entries, so runs of spaces are not collapsed: "a  b" becomes "a  b" again, while
            // tabs and line breaks become single spaces.
            return string.Join(" ", value.Split());
        }

        /// <summary>
        /// Quotes the string if it contains a comma, double quote or line break.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string QuoteIfNeeded(this string value)
        {
            // Follows the comma-separated convention of doubling inner quotes, e.g. say "hi"
            // becomes "say ""hi""".
            if (value.Contains(',') || value.Contains('"') || value.Contains('\r') || value.Contains('\n'))
            {
                return '"' + value.Replace("\"", "\"\"") + '"';
            }
            return value;
        }

        /// <summary>
        /// Wraps the string to the default wrap length.
        /// </summary>
        /// <param name="line"></param>
        /// <returns>List of strings.</returns>
        public static List<string> WrapLines(this string line)
        {
            // A null wrap length becomes 0, which disables wrapping and returns the text as a
            // single line.
            return TextUtils.WrapLines(line, OOXML2Txt.WrapLength ?? 0);
        }

        /// <summary>
        /// Wraps the string to the default wrap length and returns it.
        /// </summary>
        /// <param name="line"></param>
        /// <returns>string.</returns>
        public static string WrapLinesToString(this string line)
        {
            return string.Join(Environment.NewLine, line.WrapLines());
        }

        /// <summary>
        /// Replaces each line break with ". " to connect paragraphs with a period and a space.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ReplaceEachLinebreakWithPeriodAndSpace(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            // Normalize line breaks and split into paragraphs
            var paragraphs = value.TrimEnd().Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            var sb = new StringBuilder();
            // Because empty paragraphs are skipped but the separator test uses the index, a
            // paragraph followed only by empty ones still gets ". " after it.
            for (int i = 0; i < paragraphs.Length; i++)
            {
                var paragraph = paragraphs[i];

                // Skip empty paragraphs (including empty ones in the middle)
                if (string.IsNullOrEmpty(paragraph))
                    continue;

                // Append the paragraph
                sb.Append(paragraph);

                // Append period and space only if it's not the last paragraph
                if (i < paragraphs.Length - 1)
                    sb.Append(". ");
            }
            return sb.ToString();
        }
    }
}
