using System;
using System.Drawing;
using Veldevik.Common;

namespace Veldevik.Syntax
{
    /// <summary>
    /// Reports the progress of a parse.
    /// </summary>
    public class SyntaxParserEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SyntaxParserEventArgs"/> class.
        /// </summary>
        /// <param name="finished"><c>true</c> when the parse is finished.</param>
        /// <param name="semantic"><c>true</c> when semantic information is processed.</param>
        /// <param name="first">The first line parsed.</param>
        /// <param name="last">The last line parsed.</param>
        public SyntaxParserEventArgs(bool finished, bool semantic, int first, int last)
        {
            Finished = finished;
            Semantic = semantic;
            First = first;
            Last = last;
        }

        /// <summary>
        /// Gets a value indicating whether the parse is finished.
        /// </summary>
        public bool Finished { get; }

        /// <summary>
        /// Gets a value indicating whether semantic information is processed.
        /// </summary>
        public bool Semantic { get; }

        /// <summary>
        /// Gets the first line parsed.
        /// </summary>
        public int First { get; }

        /// <summary>
        /// Gets the last line parsed.
        /// </summary>
        public int Last { get; }
    }

    /// <summary>
    /// Carries the references to highlight.
    /// </summary>
    public class HighlightReferencesEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HighlightReferencesEventArgs"/> class.
        /// </summary>
        /// <param name="references">The ranges of the references.</param>
        public HighlightReferencesEventArgs(IRangeList references)
        {
            References = references;
        }

        /// <summary>
        /// Gets the ranges of the references.
        /// </summary>
        public IRangeList References { get; }
    }

    /// <summary>
    /// Thrown to stop a parse.
    /// </summary>
    public class StopParseException : Exception
    {
    }

    /// <summary>
    /// Represents a collapsible range of text.
    /// </summary>
    public class OutlineRange : Common.Range
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OutlineRange"/> class.
        /// </summary>
        /// <param name="start">The start of the range.</param>
        /// <param name="end">The end of the range.</param>
        /// <param name="level">The nesting level.</param>
        /// <param name="text">The text shown when the range is collapsed.</param>
        public OutlineRange(Point start, Point end, int level, string text)
            : base(start, end)
        {
            Level = level;
            Text = text;
        }

        /// <summary>
        /// Gets the nesting level.
        /// </summary>
        public int Level { get; }

        /// <summary>
        /// Gets the text shown when the range is collapsed.
        /// </summary>
        public string Text { get; }
    }
}
