/*
 * Tests of the Roslyn-backed parser: colours, the order of parse notifications, colour tokens that
 * keep their place across line joins and splits, the Roslyn document following the editor's lines,
 * error lists, loading and renaming files, and clearing caches and options. The last tests drive
 * the nested TokenList and SpanResolver types directly. Most tests read results right after
 * Editor.Open. The notification and loading tests wait up to thirty seconds on an event, because
 * their parse runs in the background.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.CodeAnalysis.Text;
using Veldevik.Common;
using Xunit;

namespace Veldevik.Syntax.Parsers.Roslyn.Tests
{
    public class ParserTests
    {
        private const string Fields = @"class C
{
    int a = 1;
    int b =
        2;
    string s = ""x"";
}";

        [Fact]
        public void ColoursKeywordsTypesMethodsCommentsStringsAndNumbers()
        {
            var parser = Editor.Open(@"using System;
class Program
{
    // note
    static void Main() { Console.WriteLine(""hi"" + 42); }
}");
            var line = parser.Strings![4];
            var colours = Editor.Colours(parser, 4);

            // A colour byte is one more than the style's index in Styles. Types is at index 12, so
            // Console gets 13. Methods is at index 15, so Main and WriteLine get 16.
            Assert.Equal(3, colours[line.IndexOf("static")]);
            Assert.Equal(13, colours[line.IndexOf("Console")]);
            Assert.Equal(16, colours[line.IndexOf("Main")]);
            Assert.Equal(16, colours[line.IndexOf("WriteLine")]);
            Assert.Equal(8, colours[line.IndexOf("\"hi\"")]);
            Assert.Equal(2, colours[line.IndexOf("42")]);
            Assert.Equal(4, Editor.Colours(parser, 3)[4]);
            // The checks above rely on this fixed order of style names from index 12 on.
            Assert.Equal(
                new[] { "Types", "Warnings", "XmlParams", "Methods", "ControlKeyword", "ExcludedCode" },
                parser.Styles.Skip(12).Select(s => s.Name));
        }

        [Fact]
        public void ReparseTextNotifiesSyntaxThenSemanticThenTextParsed()
        {
            // The parser is built by hand so that no parse runs before the handlers are attached.
            var parser = new RoslynParser(new RoslynSolution()) { FileName = "Test.cs", Strings = Editor.Lines("class C { }") };
            var events = new List<object>();
            var parsed = new ManualResetEventSlim();
            // Both handlers take the lock, because the test thread waits on the event while the
            // parse reports.
            parser.Notification += (_, e) => { lock (events) events.Add(e); };
            parser.TextParsed += (_, _) => { lock (events) events.Add("parsed"); parsed.Set(); };

            parser.ReparseText();

            Assert.True(parsed.Wait(30000));
            Assert.Collection(
                events,
                e => Assert.False(((SyntaxParserEventArgs)e).Finished),
                e => Assert.True(((SyntaxParserEventArgs)e).Finished),
                e => Assert.Equal("parsed", e));
            // After the background parse, "class" at column 0 has the keyword colour 3.
            Assert.Equal(3, Editor.Colours(parser, 0)[0]);
        }

        [Fact]
        public void TokensStayUnderTheirTextAfterJoinAndInsert()
        {
            var parser = Editor.Open(Fields);
            var lines = (StringList)parser.Strings!;

            // Delete the line break at the end of line 3.
            int x = lines[3].Length;
            lines[3] += lines[4];
            lines.RemoveAt(4);
            parser.OnTextChanged(null);
            parser.PositionChanged(x, 3, x, -1);
            AssertColoursMatchFreshParse(parser);

            // Press Enter before "a" on line 2.
            lines.Insert(3, lines[2].Substring(8));
            lines[2] = lines[2].Substring(0, 8);
            parser.OnTextChanged(null);
            parser.PositionChanged(8, 2, -8, 1);
            AssertColoursMatchFreshParse(parser);
        }

        [Fact]
        public void DocumentFollowsStringsAndTextChanges()
        {
            var parser = Editor.Open("class A { }");

            parser.Strings = Editor.Lines("class B { }");
            parser.ForceReparseText();
            Assert.Equal("class B { }", DocumentText(parser));

            ((StringList)parser.Strings).Add("class C { }");
            parser.OnTextChanged(null);
            parser.ForceReparseText();
            Assert.Equal("class B { }\r\nclass C { }", DocumentText(parser));
        }

        [Fact]
        public void ListsErrorsFromTheCacheAndFromTheModel()
        {
            var parser = Editor.Open("class C\n{\n    void M() { int x = \"s\"; }\n}");
            AssertError(parser, new Point(23, 2));

            // With error handling off nothing is cached, so the errors come from the model.
            parser.Options &= ~SyntaxOptions.HandleErrors;
            // StopParsing, which the cache test below shows clears the parser's caches, runs
            // before the new text is set.
            parser.StopParsing();
            parser.Strings = Editor.Lines("class C\n{\n    void M()\n    {\n        int x = \"s\";\n    }\n}");
            parser.ForceReparseText();
            AssertError(parser, new Point(16, 4));
        }

        [Fact]
        public void LoadsFilesAndMovesTheDocumentToANewFileNameAndProject()
        {
            // The file is deleted in finally, because after loading, the checks read only the
            // parser's lines and document.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cs");
            File.WriteAllText(path, "class Loaded\r\n{\r\n}");
            var parser = new RoslynParser(new RoslynSolution());
            var parsed = new ManualResetEventSlim();
            parser.TextParsed += (_, _) => parsed.Set();
            try
            {
                // A missing file makes LoadFile return false instead of throwing.
                Assert.False(parser.LoadFile(path + ".missing", Encoding.UTF8));
                Assert.True(parser.LoadFile(path, Encoding.UTF8));
                Assert.True(parsed.Wait(30000));
            }
            finally
            {
                File.Delete(path);
            }

            Assert.Equal(3, parser.Strings!.Count);
            Assert.Equal(path, parser.Repository!.Document!.FilePath);
            Assert.Equal(3, Editor.Colours(parser, 0)[0]);

            // After the file and project are renamed and a reparse is forced, the document's path
            // and project change. The solution still holds exactly one document, so no copy is
            // left in the old project.
            parser.FileName = "Moved.cs";
            parser.ProjectName = "Other";
            parser.ForceReparseText();
            var document = parser.Repository.Document!;
            Assert.Equal("Moved.cs", document.FilePath);
            Assert.Equal("Other", document.Project.Name);
            Assert.Single(document.Project.Solution.Projects.SelectMany(p => p.Documents));
        }

        [Fact]
        public void StopParsingClearsTheCachesAndResetOptionsIsTheDefault()
        {
            var parser = Editor.Open(Fields);
            var ranges = new List<IRange>();
            Assert.NotEqual(0, parser.Outline(ranges));
            Assert.NotEqual(0, parser.GetStructureGuideLines(ranges));

            parser.StopParsing();

            Assert.Equal(0, parser.Outline(ranges));
            Assert.Equal(0, parser.GetStructureGuideLines(ranges));
            // Options that differ from the default are serialized, and ResetOptions puts back the
            // default.
            parser.Options = SyntaxOptions.None;
            Assert.True(parser.ShouldSerializeOptions());
            parser.ResetOptions();
            Assert.False(parser.ShouldSerializeOptions());
        }

        [Fact]
        public void TokenListJoinKeepsEveryLaterLineAndSplitMovesTheTail()
        {
            // Five lines each hold one token at column 0, two characters long, whose style equals
            // its line number, so Styles shows where each token ends up.
            var tokens = new RoslynParser.TokenList(5);
            for (int i = 0; i < 5; i++)
                tokens.GetTokens(i, true)!.Add(new RoslynParser.LineToken(i, 0, 2, i));

            tokens.PositionChanged(3, 1, 3, -1, '\0');
            Assert.Equal(new[] { "0", "1,2", "3", "4" }, Styles(tokens));
            Assert.Equal(3, tokens[1]![1].Start);

            tokens.PositionChanged(3, 1, -3, 1, '\0');
            Assert.Equal(new[] { "0", "1,2", "1,2", "3", "4" }, Styles(tokens));
            Assert.Equal(new[] { 0, 0 }, tokens[2]!.Select(t => t.Start));
            Assert.Equal(new[] { 0, 2 }, tokens[2]!.Select(t => t.Length));
        }

        [Fact]
        public void TokenGrowsWhenTypingAtItsEndUnlessTheCharIsPunctuation()
        {
            var tokens = new RoslynParser.TokenList(1);
            var token = new RoslynParser.LineToken(0, 0, 3, 0);
            tokens.GetTokens(0, true)!.Add(token);

            // Typing 'd' at column 3, the token's end, stretches it to 4. Typing ';' at its new
            // end leaves it at 4.
            tokens.PositionChanged(3, 0, 1, 0, 'd');
            Assert.Equal(4, token.Length);
            tokens.PositionChanged(4, 0, 1, 0, ';');
            Assert.Equal(4, token.Length);
        }

        [Fact]
        public void SpanResolverPutsTheLineBreakOnItsLineAndPositionsPastTheEndOnTheLast()
        {
            var resolver = new RoslynParser.SpanResolver(SourceText.From("ab\r\ncd\r\nef"));

            var span = resolver.GetLineSpan(new TextSpan(3, 2));
            Assert.Equal((0, 3), (span.StartLinePosition.Line, span.StartLinePosition.Character));
            Assert.Equal((1, 1), (span.EndLinePosition.Line, span.EndLinePosition.Character));

            span = resolver.GetLineSpan(new TextSpan(9, 5));
            Assert.Equal((2, 1), (span.StartLinePosition.Line, span.StartLinePosition.Character));
            Assert.Equal((2, 6), (span.EndLinePosition.Line, span.EndLinePosition.Character));
        }

        private static void AssertColoursMatchFreshParse(RoslynParser parser)
        {
            // A fresh parser on the same text supplies the expected colours for every line.
            var fresh = Editor.Open(parser.Strings!.Text);
            for (int i = 0; i < parser.Strings.Count; i++)
                Assert.Equal(Editor.Colours(fresh, i), Editor.Colours(parser, i));
        }

        /// <summary>
        /// The error must be the only CS0029 and three characters long, the length of the quoted
        /// literal, starting at the given point.
        /// </summary>
        private static void AssertError(RoslynParser parser, Point start)
        {
            var errors = new List<ISyntaxError>();
            parser.GetSyntaxErrors(errors);
            var error = Assert.Single(errors, e => e.Id == "CS0029");
            Assert.Equal(SyntaxErrorType.Error, error.ErrorType);
            Assert.Equal(start, error.Range.StartPoint);
            Assert.Equal(new Point(start.X + 3, start.Y), error.Range.EndPoint);
            Assert.Contains("string", error.Description);
        }

        private static string DocumentText(RoslynParser parser)
        {
            // This waits on the async call to read the document's current text.
            return parser.Repository!.Document!.GetTextAsync().Result.ToString();
        }

        private static IEnumerable<string> Styles(RoslynParser.TokenList tokens)
        {
            // Gives one string per line, made of that line's token styles joined by commas.
            return tokens.Select(line => string.Join(",", line!.Select(t => t.Style)));
        }
    }
}
