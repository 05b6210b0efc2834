using System.Collections.Generic;
using Veldevik.Common;

namespace Veldevik.Syntax
{
    /// <summary>
    /// Represents one edit: the text of Range becomes Text.
    /// </summary>
    public interface ITextUndo
    {
        /// <summary>
        /// Gets the range of text that is replaced.
        /// </summary>
        IRange Range { get; }

        /// <summary>
        /// Gets the text that replaces the range.
        /// </summary>
        string Text { get; }
    }

    /// <summary>
    /// Represents a list of edits.
    /// </summary>
    public interface ITextUndoList : IList<ITextUndo>
    {
    }

    /// <summary>
    /// Implements <see cref="ITextUndo"/>.
    /// </summary>
    public class TextUndo : ITextUndo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TextUndo"/> class.
        /// </summary>
        /// <param name="range">The range of text that is replaced.</param>
        /// <param name="text">The text that replaces the range.</param>
        public TextUndo(IRange range, string text)
        {
            Range = range;
            Text = text;
        }

        /// <inheritdoc/>
        public IRange Range { get; }

        /// <inheritdoc/>
        public string Text { get; }
    }

    /// <summary>
    /// Implements <see cref="ITextUndoList"/>.
    /// </summary>
    public class TextUndoList : List<ITextUndo>, ITextUndoList
    {
    }
}
