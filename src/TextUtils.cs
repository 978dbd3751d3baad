using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace OOXML2Txt
{
    /// <summary>
    /// Contains methods to wrap text to a maximum line length.
    /// </summary>
    public static class TextUtils
    {
        /// <summary>
        /// Splits the text into words, each followed by the separator that ends it (if any).
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static List<WordWithSeparator> SplitWithSeparators(string text)
        {
            // Each entry holds the run of non-whitespace characters and at most one following
            // whitespace token; consecutive spaces yield entries with an empty Word.
            var result = new List<WordWithSeparator>();
            int pos = 0;
            while (pos < text.Length)
            {
                int start = pos;
                while (pos < text.Length && !char.IsWhiteSpace(text[pos]))
                    pos++;

                string word = text.Substring(start, pos - start);
                string separator = null;

                if (pos < text.Length)
                {
                    if (text[pos] == '\r')
                    {
                        // "\r\n" is kept as one separator so it counts as a single line break
                        // rather than two.
                        if (pos + 1 < text.Length && text[pos + 1] == '\n')
                        {
                            separator = "\r\n";
                            pos += 2;
                        }
                        else
                        {
                            separator = "\r";
                            pos++;
                        }
                    }
                    else if (text[pos] == '\n')
                    {
                        separator = "\n";
                        pos++;
                    }
                    else if (char.IsWhiteSpace(text[pos]))
                    {
                        separator = text[pos].ToString();
                        pos++;
                    }
                }

                // Only the final word of the text can end with no separator; an entry with both
                // parts empty is never added.
                if (word.Length > 0 || separator != null)
                {
                    result.Add(new WordWithSeparator { Word = word, Separator = separator });
                }
            }
            return result;
        }

        /// <summary>
        /// Wraps the text to the given maximum line length.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="maxLength"></param>
        /// <returns>List of strings.</returns>
        public static List<string> WrapLines(string text, int maxLength)
        {
            var lines = new List<string>();
            // A non-positive width or empty text skips wrapping and returns the input as the only
            // line, null included.
            if (maxLength <= 0 || string.IsNullOrEmpty(text))
            {
                lines.Add(text);
                return lines;
            }

            var words = SplitWithSeparators(text);
            var current = new StringBuilder();

            foreach (var item in words)
            {
                string word = item.Word;
                string separator = item.Separator;

                // A word longer than the width is cut into full-width chunks, e.g. width 4 and
                // "abcdefghij" gives "abcd", "efgh", with "ij" left on the current line for
                // following words.
                if (word.Length > maxLength)
                {
                    // Flush the current line before splitting the long word
                    if (current.Length > 0)
                    {
                        lines.Add(current.ToString().TrimEnd());
                        current.Clear();
                    }

                    int offset = 0;
                    while (offset < word.Length)
                    {
                        int chunkLength = Math.Min(maxLength, word.Length - offset);
                        string chunk = word.Substring(offset, chunkLength);
                        offset += chunkLength;

                        // The last chunk stays on the current line
                        if (offset >= word.Length)
                            current.Append(chunk);
                        else
                            lines.Add(chunk);
                    }
                }
                else
                {
                    // The separator is not counted here, so a line can reach maxLength plus the
                    // trailing whitespace, which TrimEnd removes when the line is flushed.
                    if (current.Length > 0 && current.Length + word.Length > maxLength)
                    {
                        lines.Add(current.ToString().TrimEnd());
                        current.Clear();
                    }
                    current.Append(word);
                }

                if (!string.IsNullOrEmpty(separator))
                {
                    if (separator.IsLineBreak())
                    {
                        // A line break always ends the current line, even when it is empty, so
                        // blank lines in the input survive as empty strings.
                        lines.Add(current.ToString().TrimEnd());
                        current.Clear();
                    }
                    else
                    {
                        current.Append(separator);
                    }
                }
            }

            // Text that ends in a line break adds no extra empty line here, since the break
            // already flushed the line.
            if (current.Length > 0)
            {
                lines.Add(current.ToString().TrimEnd());
            }
            return lines;
        }

        /// <summary>
        /// Wraps the text to the default wrap length, prefixing each line.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public static List<string> WrapLinesWithPrefix(string text, string prefix)
        {
            return WrapLinesWithPrefix(text, prefix, prefix);
        }

        /// <summary>
        /// Wraps the text to the default wrap length, with one prefix for the first line and another for the rest.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="firstLinePrefix"></param>
        /// <param name="subsequentLinePrefix"></param>
        /// <returns></returns>
        public static List<string> WrapLinesWithPrefix(string text, string firstLinePrefix, string subsequentLinePrefix)
        {
            return WrapLinesWithPrefix(text, firstLinePrefix, subsequentLinePrefix, OOXML2Txt.WrapLength ?? 0);
        }

        /// <summary>
        /// Wraps the text to the given wrap length, with one prefix for the first line and another for the rest.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="firstLinePrefix"></param>
        /// <param name="subsequentLinePrefix"></param>
        /// <param name="wrapLength"></param>
        /// <returns></returns>
        public static List<string> WrapLinesWithPrefix(string text, string firstLinePrefix, string subsequentLinePrefix, int wrapLength)
        {
            var result = new List<string>();
            if (wrapLength <= 0 || string.IsNullOrEmpty(text))
            {
                result.Add(firstLinePrefix + text);
                return result;
            }

            // The prefix counts toward the wrap length, so a line and its prefix together fit in
            // wrapLength characters; a prefix that leaves no room turns wrapping off, as a
            // non-positive length does.
            int firstLineLength = wrapLength - firstLinePrefix.Length;
            var lines = WrapLines(text, firstLineLength).ToList();

            if (lines.Any())
            {
                result.Add(firstLinePrefix + lines[0]);

                // Later lines were first wrapped at the first-line width, so they are wrapped
                // again to fit the subsequent prefix; with prefixes "1. " and "   " both widths
                // are equal and nothing changes.
                int subsequentLineLength = wrapLength - subsequentLinePrefix.Length;
                for (int i = 1; i < lines.Count; i++)
                {
                    foreach (var line in WrapLines(lines[i], subsequentLineLength))
                    {
                        result.Add(subsequentLinePrefix + line);
                    }
                }
            }
            return result;
        }

        private struct WordWithSeparator
        {
            public string Word;
            public string Separator;
        }
    }
}
