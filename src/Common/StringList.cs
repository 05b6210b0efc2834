using System.Collections.Generic;

namespace Veldevik.Common
{
    /// <summary>
    /// Represents the lines of a text.
    /// </summary>
    public interface IStringList
    {
        /// <summary>
        /// Gets the number of lines.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Gets the line at the specified index.
        /// </summary>
        /// <param name="index">The line index.</param>
        string this[int index] { get; }

        /// <summary>
        /// Gets the whole text, the lines joined by "\r\n".
        /// </summary>
        string Text { get; }
    }

    /// <summary>
    /// Implements <see cref="IStringList"/>.
    /// </summary>
    public class StringList : List<string>, IStringList
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringList"/> class.
        /// </summary>
        /// <param name="lines">The lines of the text.</param>
        public StringList(IEnumerable<string> lines)
            : base(lines)
        {
        }

        /// <inheritdoc/>
        public string Text => string.Join("\r\n", this);
    }
}
