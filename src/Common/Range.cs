using System.Collections.Generic;
using System.Drawing;

namespace Veldevik.Common
{
    /// <summary>
    /// Represents a range of text: X is the column and Y the line, both 0-based.
    /// </summary>
    public interface IRange
    {
        /// <summary>
        /// Gets or sets the start of the range.
        /// </summary>
        Point StartPoint { get; set; }

        /// <summary>
        /// Gets or sets the end of the range.
        /// </summary>
        Point EndPoint { get; set; }
    }

    /// <summary>
    /// Represents a range of text located in a file.
    /// </summary>
    public interface IFileRange : IRange
    {
        /// <summary>
        /// Gets the name of the file holding the range.
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// Gets the text of the line where the range starts.
        /// </summary>
        string LineText { get; }
    }

    /// <summary>
    /// Represents a list of ranges.
    /// </summary>
    public interface IRangeList : IList<IRange>
    {
    }

    /// <summary>
    /// Implements <see cref="IRange"/>.
    /// </summary>
    public class Range : IRange
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Range"/> class.
        /// </summary>
        /// <param name="startPoint">The start of the range.</param>
        /// <param name="endPoint">The end of the range.</param>
        public Range(Point startPoint, Point endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        /// <inheritdoc/>
        public Point StartPoint { get; set; }

        /// <inheritdoc/>
        public Point EndPoint { get; set; }
    }

    /// <summary>
    /// Implements <see cref="IFileRange"/>.
    /// </summary>
    public class FileRange : Range, IFileRange
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileRange"/> class.
        /// </summary>
        /// <param name="start">The start of the range.</param>
        /// <param name="end">The end of the range.</param>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="lineText">The text of the line where the range starts.</param>
        public FileRange(Point start, Point end, string fileName, string lineText)
            : base(start, end)
        {
            FileName = fileName;
            LineText = lineText;
        }

        /// <inheritdoc/>
        public string FileName { get; }

        /// <inheritdoc/>
        public string LineText { get; }
    }

    /// <summary>
    /// Implements <see cref="IRangeList"/>.
    /// </summary>
    public class RangeList : List<IRange>, IRangeList
    {
        /// <summary>
        /// Adds the ranges of this list to the specified list.
        /// </summary>
        /// <param name="ranges">The list receiving the ranges.</param>
        /// <returns>The number of ranges in the receiving list.</returns>
        public int GetRanges(IList<IRange> ranges)
        {
            foreach (var range in this)
                ranges.Add(range);
            return ranges.Count;
        }
    }
}
