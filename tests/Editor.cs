using System;
using System.Drawing;
using System.Linq;
using Veldevik.Common;

namespace Veldevik.Syntax.Parsers.Roslyn.Tests
{
    /// <summary>
    /// Plays the editor's part: gives a parser its file name and lines, reads colours and applies
    /// edits.
    /// </summary>
    internal static class Editor
    {
        public static RoslynParser Open(string text, IRoslynSolution? solution = null, string fileName = "Test.cs")
        {
            var parser = new RoslynParser(solution ?? new RoslynSolution()) { FileName = fileName, Strings = Lines(text) };
            parser.ForceReparseText();
            return parser;
        }

        public static StringList Lines(string text)
        {
            return new StringList(text.Replace("\r\n", "\n").Split('\n'));
        }

        public static byte[] Colours(SyntaxParser parser, int line)
        {
            var text = parser.Strings![line];
            var data = new StringItemInfo[text.Length];
            parser.ParseText(0, line, text, ref data);
            return data.Select(d => d.Data).ToArray();
        }

        /// <summary>
        /// The point of the occurrence-th appearance of word, moved right by offset.
        /// </summary>
        public static Point At(SyntaxParser parser, string word, int occurrence = 0, int offset = 0)
        {
            for (int y = 0; y < parser.Strings!.Count; y++)
            {
                for (int x = parser.Strings[y].IndexOf(word); x >= 0; x = parser.Strings[y].IndexOf(word, x + 1))
                {
                    if (occurrence-- == 0)
                        return new Point(x + offset, y);
                }
            }

            throw new ArgumentException(word);
        }

        /// <summary>
        /// Applies the edits in list order to the parser's lines and tells the parser.
        /// </summary>
        public static void Apply(SyntaxParser parser, ITextUndoList operations)
        {
            var lines = (StringList)parser.Strings!;
            foreach (var operation in operations)
            {
                var start = operation.Range.StartPoint;
                var end = operation.Range.EndPoint;
                var text = lines[start.Y].Substring(0, start.X) + operation.Text + lines[end.Y].Substring(end.X);
                lines.RemoveRange(start.Y, end.Y - start.Y + 1);
                lines.InsertRange(start.Y, Lines(text));
            }

            parser.OnTextChanged(null);
        }
    }
}
