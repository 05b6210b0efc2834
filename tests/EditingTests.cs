/*
 * Checks RoslynParser's editing helpers on small C# texts: formatting on a key, formatting a
 * range, smart indentation, Enter auto-completion and snippet placeholder filling. The formatting
 * tests collect edits in a TextUndoList, apply them through Editor.Apply, and then compare the
 * changed lines and the positions moved by ref.
 */
using System.Drawing;
using Veldevik.Common;
using Xunit;

namespace Veldevik.Syntax.Parsers.Roslyn.Tests
{
    public class EditingTests
    {
        private const string Method = @"class C
{
    void M(int x)
    {
        int y;
if(x>1){y=2;}
int a=1;
    }
}";

        [Fact]
        public void FormatsTheStatementThatTheKeyClosedAndMovesThePoint()
        {
            foreach (var (useSpaces, indent) in new[] { (true, "        "), (false, "\t\t") })
            {
                var parser = Editor.Open(Method);
                var pos = Editor.At(parser, "}", 0, 1);
                var operations = new TextUndoList();

                Assert.True(parser.SmartFormat(ref pos, useSpaces, 4, operations, "}"));
                Editor.Apply(parser, operations);
                Assert.Equal(indent + "if (x > 1) { y = 2; }", parser.Strings![5]);
                Assert.Equal("int a=1;", parser.Strings[6]);
                Assert.Equal(new Point(parser.Strings[5].Length, 5), pos);

                operations.Clear();
                // A second pass over text that is already formatted must return false and produce
                // no edits.
                Assert.False(parser.SmartFormat(ref pos, useSpaces, 4, operations, "}"));
                Assert.Empty(operations);
            }
        }

        [Fact]
        public void FormatsOnlyTheRangeOrItsWholeLines()
        {
            var parser = Editor.Open(Method);
            Point start = Editor.At(parser, "a=1"), end = new Point(8, 6);
            var operations = new TextUndoList();

            Assert.True(parser.SmartFormat(ref start, ref end, true, 4, false, operations));
            Editor.Apply(parser, operations);
            Assert.Equal(("if(x>1){y=2;}", "int a = 1;"), (parser.Strings![5], parser.Strings[6]));
            // Without extended, only the text is respaced. "int a=1;" (8 characters) becomes "int
            // a = 1;" (10 characters), so end moves from 8 to 10.
            Assert.Equal(new Point(10, 6), end);

            operations.Clear();
            Assert.True(parser.SmartFormat(ref start, ref end, true, 4, true, operations));
            Editor.Apply(parser, operations);
            Assert.Equal(("if(x>1){y=2;}", "        int a = 1;"), (parser.Strings[5], parser.Strings[6]));
            // Extended reindents the whole line by eight spaces. The start moves to 8 and the end
            // to 8 + 10 = 18.
            Assert.Equal((new Point(8, 6), new Point(18, 6)), (start, end));
        }

        [Fact]
        public void IndentsByTheBraceBlocksAroundTheLineOrLikeTheLineAbove()
        {
            var parser = Editor.Open("class C\n{\n    void M()\n    {\n\n    }\n}");

            Assert.Equal("        ", parser.GetSmartIndentString(4, true, true, 4));
            Assert.Equal("\t\t", parser.GetSmartIndentString(4, true, false, 4));
            Assert.Equal("    ", parser.GetSmartIndentString(5, true, true, 4));
            Assert.Equal("    ", parser.GetSmartIndentString(4, false, true, 4));
        }

        [Fact]
        public void EnterContinuesDocCommentsAndClosesAnUnmatchedBrace()
        {
            var parser = Editor.Open("class C\n{\n    /// Text\n    ///\n\n    void M()\n    {\n}");

            Assert.True(parser.ProcessAutoComplete("    /// Text", new Point(12, 2), out var code));
            Assert.Equal("\r\n/// ", code);
            Assert.False(parser.ProcessAutoComplete("    ///", new Point(7, 3), out code));
            Assert.Null(code);

            // The method's "{" has no matching brace, so Enter inserts an indented blank line and
            // the closing brace.
            Assert.True(parser.ProcessAutoComplete("    {", new Point(5, 6), out code));
            Assert.Equal("\r\n        \r\n    }", code);
            ((StringList)parser.Strings!).Insert(7, "    }");
            // Once a closing brace is inserted and OnTextChanged runs, the brace is matched and
            // Enter adds nothing.
            parser.OnTextChanged(null);
            Assert.False(parser.ProcessAutoComplete("    {", new Point(5, 6), out code));
            Assert.False(parser.ProcessAutoComplete("    void M()", new Point(12, 5), out code));
        }

        [Fact]
        public void FillsTheClassNameIntoSnippetBodies()
        {
            var parser = Editor.Open(Method);

            // $classname$ becomes the enclosing class C and $end$ is removed. A body with no
            // placeholders returns false.
            Assert.True(parser.ProcessSnippetBody("new $classname$();$end$", Editor.At(parser, "int y"), out var code));
            Assert.Equal("new C();", code);
            Assert.False(parser.ProcessSnippetBody("return;", Editor.At(parser, "int y"), out code));
        }
    }
}
