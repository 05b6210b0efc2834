/*
 * Tests of the Roslyn parser's navigation: going to declarations, finding references in one
 * document or across a shared solution, the background reference highlight, and finding
 * implementations, overrides and derived classes. Each test opens a parser through Editor.Open and
 * finds a word with Editor.At. It then compares the results with fixed zero-based (column, line)
 * points in the sample text.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Veldevik.Common;
using Xunit;

namespace Veldevik.Syntax.Parsers.Roslyn.Tests
{
    public class NavigationTests
    {
        /// <summary>
        /// The expected points in these tests count from zero into these lines, so changing the
        /// text means recounting them.
        /// </summary>
        private const string Shapes = @"using System;

interface IShape
{
    double Area();
}

class Square : IShape
{
    public virtual double Area() { return 1; }
}

class Cube : Square
{
    public override double Area() { return Twice(3); }

    int Twice(int value) { var result = value * 2; return result; }
}";

        [Fact]
        public void FindsTheDeclarationOfMethodsLocalsAndTypes()
        {
            var parser = Editor.Open(Shapes);

            var method = parser.FindDeclaration(Editor.At(parser, "Twice(3)"))!;
            Assert.Equal(("Test.cs", 16, 8), (method.FileName, method.Line, method.Column));
            Assert.Equal((16, 31), Where(parser.FindDeclaration(Editor.At(parser, "result", 1))!));
            Assert.Equal((7, 6), Where(parser.FindDeclaration(Editor.At(parser, "Square", 1))!));
            Assert.Null(parser.FindDeclaration(Editor.At(parser, "double")));
            // The overload that takes a name returns an object that can be cast to a Roslyn
            // ISymbol.
            Assert.Equal("Twice", ((ISymbol)parser.FindDeclaration("Twice", Editor.At(parser, "Twice(3)"))!).Name);
        }

        [Fact]
        public void FindsEachReferenceOnceSortedWithItsLineText()
        {
            var parser = Editor.Open(Shapes);
            var references = new RangeList();

            Assert.Equal(2, parser.FindReferences(Editor.At(parser, "Twice", 1), references));
            Assert.Equal(new[] { new Point(43, 14), new Point(8, 16) }, references.Select(r => r.StartPoint));
            var use = (IFileRange)references[0];
            Assert.Equal(("Test.cs", "    public override double Area() { return Twice(3); }"), (use.FileName, use.LineText));
        }

        [Fact]
        public void FindsReferencesInEveryDocumentOfTheSolutionOnlyWhenAsked()
        {
            var solution = new RoslynSolution();
            // Both parsers share one RoslynSolution, so B.cs can refer to Lib in A.cs.
            var library = Editor.Open("class Lib { public static int Twice(int v) => v * 2; }", solution, "A.cs");
            Editor.Open("class User { int M() => Lib.Twice(1); }", solution, "B.cs");
            var point = Editor.At(library, "Twice");

            var references = new RangeList();
            // Passing true searches every document in the solution, while the default searches
            // only the parser's own document.
            library.FindReferences(point, references, true);
            Assert.Equal(new[] { "A.cs", "B.cs" }, references.Cast<IFileRange>().Select(r => r.FileName));

            references.Clear();
            library.FindReferences(point, references);
            Assert.Equal(new[] { "A.cs" }, references.Cast<IFileRange>().Select(r => r.FileName));
        }

        [Fact]
        public void HighlightsOnlyTheReferencesOfTheLatestRequest()
        {
            var parser = Editor.Open(Shapes);
            var highlights = new List<HighlightReferencesEventArgs>();
            var raised = new ManualResetEventSlim();
            parser.Notification += (_, e) =>
            {
                if (e is HighlightReferencesEventArgs args)
                {
                    lock (highlights)
                        highlights.Add(args);
                    raised.Set();
                }
            };

            // Without a list, the search runs in the background and reports through Notification.
            // The second request follows at once, and only its result is expected.
            parser.FindReferences(Editor.At(parser, "Twice"));
            parser.FindReferences(Editor.At(parser, "result"));

            Assert.True(raised.Wait(30000));
            // The extra second gives a highlight left over from the first request time to arrive
            // before Assert.Single counts the highlights.
            Thread.Sleep(1000);
            var expected = new RangeList();
            parser.FindReferences(Editor.At(parser, "result"), expected);
            var highlight = Assert.Single(highlights);
            Assert.Equal(expected.Select(r => r.StartPoint), highlight.References.Select(r => r.StartPoint));
        }

        [Fact]
        public void FindsImplementationsOverridesAndDerivedClasses()
        {
            var parser = Editor.Open(Shapes);

            // Occurrence 0 is IShape.Area; only Square.Area at (26, 9) is checked among its
            // results. Square.Area's one override is at (27, 14), and Square's one derived class,
            // Cube, is at (6, 12).
            Assert.Contains(new Point(26, 9), Implementations(parser, Editor.At(parser, "Area")));
            Assert.Equal(new[] { new Point(27, 14) }, Implementations(parser, Editor.At(parser, "Area", 1)));
            Assert.Equal(new[] { new Point(6, 12) }, Implementations(parser, Editor.At(parser, "Square")));
        }

        private static (int, int) Where(SymbolLocation location)
        {
            return (location.Line, location.Column);
        }

        private static IEnumerable<Point> Implementations(RoslynParser parser, Point point)
        {
            var references = new RangeList();
            parser.FindImplementations(point, references);
            return references.Select(r => r.StartPoint);
        }
    }
}
