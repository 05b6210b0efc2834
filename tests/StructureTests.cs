/*
 * Tests of the parser's structure features on one sample file: outline regions with their levels,
 * brace guide lines, the ranges that enclose a point, and the statement at a point. The outline
 * and guide-line tests also clear the matching SyntaxOptions flag and force a reparse, and then
 * expect nothing.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Veldevik.Common;
using Xunit;

namespace Veldevik.Syntax.Parsers.Roslyn.Tests
{
    public class StructureTests
    {
        private const string Shapes = @"using System;

namespace Demo
{
    // Shapes
    // with areas
    public class Shape
    {
        public int Sides
        {
            get { return 0; }
        }

        public virtual double Area(int scale)
        {
            if (scale > 1)
            {
                return scale;
            }

            return Math.Max(1,
                2);
        }
    }
}";

        [Fact]
        public void OutlinesNamespaceTypeMembersAndCommentsWithLevels()
        {
            var parser = Editor.Open(Shapes);
            var ranges = new List<IRange>();

            parser.Outline(ranges);
            // Tuples are (line, column, end line, level, text). Member regions start at the end of
            // their header line, for example column 45 after "        public virtual double
            // Area(int scale)". The two comment lines form one region titled by the first line.
            Assert.Equal(
                new[] { (2, 14, 24, 0, "..."), (4, 4, 5, 2, "// Shapes"), (6, 22, 23, 1, "..."), (8, 24, 11, 2, "..."), (13, 45, 22, 2, "...") },
                Outlines(ranges));

            parser.Options |= SyntaxOptions.HandleEmbedded;
            parser.ForceReparseText();
            parser.Outline(ranges);
            Assert.Contains((16, 13, 18, 3, "..."), Outlines(ranges));

            parser.Options &= ~SyntaxOptions.HandleOutlining;
            parser.ForceReparseText();
            Assert.Equal(0, parser.Outline(ranges));
        }

        [Fact]
        public void GuideLinesRunFromEachOpenBraceToItsCloseBraceOnAnotherLine()
        {
            var parser = Editor.Open(Shapes);
            var lines = new List<IRange>();

            parser.GetStructureGuideLines(lines);
            // Tuples are (column, line, end column, end line). Each guide line runs from an open
            // brace to one column past its close brace. The get accessor's braces share a line and
            // produce no guide line.
            Assert.Equal(
                new[] { (0, 3, 1, 24), (4, 7, 5, 23), (8, 9, 9, 11), (8, 14, 9, 22), (12, 16, 13, 18) },
                lines.Select(r => (r.StartPoint.X, r.StartPoint.Y, r.EndPoint.X, r.EndPoint.Y)).OrderBy(r => r.Item2));

            parser.Options &= ~SyntaxOptions.HandleStruct;
            parser.ForceReparseText();
            Assert.Equal(0, parser.GetStructureGuideLines(lines));
        }

        [Fact]
        public void RangeAtAPointIsTheTokenThenEachEnclosingNode()
        {
            var parser = Editor.Open(Shapes);
            var point = Editor.At(parser, "scale > 1", 0, 2);

            Assert.Equal((new Point(16, 15), new Point(21, 15)), Ends(parser.GetRangeAt(point)!));
            Assert.Null(parser.GetRangeAt(new Point(2, 14)));

            var ranges = new List<IRange>();
            Assert.Equal((new Point(16, 15), new Point(21, 15)), Ends(parser.GetRangeAt(point, ranges)!));
            Assert.Equal((new Point(16, 15), new Point(25, 15)), Ends(ranges[1]));
            Assert.Equal((new Point(12, 15), new Point(13, 18)), Ends(ranges[2]));
            Assert.Equal(ranges.Count, ranges.Select(Ends).Distinct().Count());
        }

        [Fact]
        public void ActiveStatementIsTheWholeStatementAtThePoint()
        {
            var parser = Editor.Open(Shapes);

            Assert.Equal((new Point(16, 17), new Point(29, 17)), Ends(parser.GetActiveStatementAt(Editor.At(parser, "scale;"))!));
            Assert.Equal((new Point(12, 20), new Point(19, 21)), Ends(parser.GetActiveStatementAt(new Point(16, 21))!));
            Assert.Null(parser.GetActiveStatementAt(Editor.At(parser, "virtual")));
        }

        private static IEnumerable<(int, int, int, int, string)> Outlines(IList<IRange> ranges)
        {
            // Sorted by start line so the comparison doesn't depend on the order in which Outline
            // adds regions.
            return ranges.Cast<OutlineRange>()
                .Select(r => (r.StartPoint.Y, r.StartPoint.X, r.EndPoint.Y, r.Level, r.Text))
                .OrderBy(r => r.Item1);
        }

        private static (Point, Point) Ends(IRange range)
        {
            return (range.StartPoint, range.EndPoint);
        }
    }
}
