using System.Collections.Generic;
using System.Drawing;
using Veldevik.Common;

namespace Veldevik.Syntax
{
    /// <summary>
    /// Specifies the severity of a syntax error.
    /// </summary>
    public enum SyntaxErrorType
    {
        /// <summary>
        /// An error.
        /// </summary>
        Error,

        /// <summary>
        /// A warning.
        /// </summary>
        Warning,

        /// <summary>
        /// An information message.
        /// </summary>
        Information,

        /// <summary>
        /// A hidden message.
        /// </summary>
        Hidden,
    }

    /// <summary>
    /// Represents an error found in the text.
    /// </summary>
    public interface ISyntaxError
    {
        /// <summary>
        /// Gets the range of text holding the error.
        /// </summary>
        IRange Range { get; }

        /// <summary>
        /// Gets the description of the error.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets the hint shown for the error.
        /// </summary>
        string Hint { get; }

        /// <summary>
        /// Gets the id of the error.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets or sets the severity of the error.
        /// </summary>
        SyntaxErrorType ErrorType { get; set; }
    }

    /// <summary>
    /// Represents a list of errors.
    /// </summary>
    public interface ISyntaxErrors : IList<ISyntaxError>
    {
    }

    /// <summary>
    /// Implements <see cref="ISyntaxError"/>.
    /// </summary>
    public class SyntaxError : ISyntaxError
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SyntaxError"/> class whose range starts and
        /// ends at the position.
        /// </summary>
        /// <param name="position">The position of the error.</param>
        /// <param name="description">The description of the error.</param>
        /// <param name="hint">The hint shown for the error.</param>
        /// <param name="id">The id of the error.</param>
        public SyntaxError(Point position, string description, string hint, string id)
        {
            Range = new Range(position, position);
            Description = description;
            Hint = hint;
            Id = id;
        }

        /// <inheritdoc/>
        public IRange Range { get; }

        /// <inheritdoc/>
        public string Description { get; }

        /// <inheritdoc/>
        public string Hint { get; }

        /// <inheritdoc/>
        public string Id { get; }

        /// <inheritdoc/>
        public SyntaxErrorType ErrorType { get; set; }
    }

    /// <summary>
    /// Implements <see cref="ISyntaxErrors"/>.
    /// </summary>
    public class SyntaxErrors : List<ISyntaxError>, ISyntaxErrors
    {
    }
}
