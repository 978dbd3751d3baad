using System;
using System.Text;

namespace OOXML2Txt
{
    /// <summary>
    /// Contains methods to extend the StringBuilder type.
    /// </summary>
    public static class StringBuilderExtensions
    {
        /// <summary>
        /// Appends the text wrapped to the default wrap length.
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="text"></param>
        public static void AppendWrappedLine(this StringBuilder sb, string text)
        {
            int wrapLength = OOXML2Txt.WrapLength ?? 0;
            if (wrapLength > 0)
            {
                foreach (var line in TextUtils.WrapLines(text, wrapLength))
                {
                    sb.AppendLine(line);
                }
            }
            else
            {
                sb.AppendLine(text);
            }
        }

        /// <summary>
        /// Appends each line of the text wrapped to the default wrap length.
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="text"></param>
        public static void AppendWrappedLines(this StringBuilder sb, string text)
        {
            // Lone "\r" is not split here, but WrapLines still treats it as a line break when
            // wrapping is on.
            foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            {
                sb.AppendWrappedLine(line);
            }
        }

        public static void AppendWrappedLinesWithPrefix(this StringBuilder sb, string text, string prefix)
        {
            sb.AppendWrappedLinesWithPrefix(text, prefix, prefix);
        }

        public static void AppendWrappedLinesWithPrefix(this StringBuilder sb, string text, string firstLinePrefix, string subsequentLinePrefix)
        {
            sb.AppendWrappedLinesWithPrefix(text, firstLinePrefix, subsequentLinePrefix, OOXML2Txt.WrapLength ?? 0);
        }

        public static void AppendWrappedLinesWithPrefix(this StringBuilder sb, string text, string firstLinePrefix, string subsequentLinePrefix, int wrapLength)
        {
            foreach (var line in TextUtils.WrapLinesWithPrefix(text, firstLinePrefix, subsequentLinePrefix, wrapLength))
            {
                sb.AppendLine(line);
            }
        }

        /// <summary>
        /// Replaces the last line break in the builder with the given text.
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="replacement"></param>
        public static void ReplaceLastLineBreak(this StringBuilder sb, string replacement)
        {
            if (sb == null || sb.Length == 0)
                return;

            // Searches the whole built text; the platform newline is tried first so that "\r\n" is
            // removed as one unit rather than leaving a stray "\r".
            int index = sb.ToString().LastIndexOf(Environment.NewLine, StringComparison.Ordinal);
            int length = Environment.NewLine.Length;

            if (index < 0)
            {
                // Falls back to a bare "\n" for text built with Unix-style breaks. When no break
                // exists the builder is left unchanged.
                index = sb.ToString().LastIndexOf('\n');
                length = 1;
            }

            if (index >= 0)
            {
                sb.Remove(index, length);
                sb.Insert(index, replacement);
            }
        }

        /// <summary>
        /// Removes all trailing line breaks and appends the given number of line breaks.
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="numberOfEmptyLines"></param>
        public static void CollapseTrailingLinebreaks(this StringBuilder sb, int numberOfEmptyLines = 1)
        {
            // Strips "\r" and "\n" only; trailing spaces or tabs before a break stop the loop and
            // remain.
            while (sb.Length > 0 && (sb[sb.Length - 1] == '\r' || sb[sb.Length - 1] == '\n'))
            {
                sb.Length--;
            }

            // A count of 0 leaves the text with no trailing break, and negative counts act the
            // same.
            for (int i = 0; i < numberOfEmptyLines; i++)
            {
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Checks if the builder is empty or contains only whitespace characters.
        /// </summary>
        /// <param name="sb"></param>
        /// <returns></returns>
        public static bool IsEmptyOrWhiteSpace(this StringBuilder sb)
        {
            if (sb == null || sb.Length == 0)
                return true;

            for (int i = 0; i < sb.Length; i++)
            {
                if (!char.IsWhiteSpace(sb[i]))
                    return false;
            }
            return true;
        }

        public static bool EndsWithWhitespace(this StringBuilder sb)
        {
            if (sb == null || sb.Length == 0)
                return false;

            return char.IsWhiteSpace(sb[sb.Length - 1]);
        }

        /// <summary>
        /// Checks if the builder ends with at least the given number of line breaks.
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static bool EndsWithLinebreaks(this StringBuilder sb, int count)
        {
            if (sb == null || sb.Length == 0 || count <= 0)
                return false;

            int pos = sb.Length - 1;
            int found = 0;
            while (pos >= 0 && found < count)
            {
                // A "\r\n" pair counts as one break, so "a\r\n\r\n" has two breaks, not four.
                if (pos >= 1 && sb[pos - 1] == '\r' && sb[pos] == '\n')
                {
                    found++;
                    pos -= 2;
                }
                else if (sb[pos] == '\n' || sb[pos] == '\r')
                {
                    found++;
                    pos--;
                }
                else
                {
                    break;
                }
            }
            // Returns true as soon as count breaks are found, so more trailing breaks than count
            // still match.
            return found == count;
        }
    }
}
