using System;
using System.Drawing;

namespace Veldevik.Syntax
{
    /// <summary>
    /// Holds the colouring of one character of a line.
    /// </summary>
    public struct StringItemInfo
    {
        /// <summary>
        /// The style index plus one; 0 means no style.
        /// </summary>
        public byte Data;

        /// <summary>
        /// The text style of the character.
        /// </summary>
        public byte TextStyle;
    }

    /// <summary>
    /// Represents the syntax tree an editor keeps for its text.
    /// </summary>
    public interface ISyntaxTree
    {
    }

    /// <summary>
    /// Specifies why a parser is prepared.
    /// </summary>
    public enum PrepareReason
    {
        /// <summary>
        /// No particular reason.
        /// </summary>
        None,
    }

    /// <summary>
    /// Specifies the features a parser handles.
    /// </summary>
    [Flags]
    public enum SyntaxOptions
    {
        /// <summary>
        /// No features.
        /// </summary>
        None = 0,

        /// <summary>
        /// Collects syntax errors.
        /// </summary>
        HandleErrors = 1,

        /// <summary>
        /// Collects structure guide lines.
        /// </summary>
        HandleStruct = 2,

        /// <summary>
        /// Collects outline ranges.
        /// </summary>
        HandleOutlining = 4,

        /// <summary>
        /// Outlines blocks embedded in member bodies.
        /// </summary>
        HandleEmbedded = 8,

        /// <summary>
        /// Reports parsing progress through notifications.
        /// </summary>
        HandleAsync = 16,
    }

    /// <summary>
    /// Holds the default values of the parser settings.
    /// </summary>
    public static class SyntaxConsts
    {
        /// <summary>
        /// The default delay, in milliseconds, before code completion is shown.
        /// </summary>
        public const int DefaultCompletionDelay = 500;

        /// <summary>
        /// The default syntax options.
        /// </summary>
        public const SyntaxOptions DefaultSyntaxOptions = SyntaxOptions.None;

        /// <summary>
        /// The default interval, in milliseconds, between reparses.
        /// </summary>
        public const int DefaultParseInterval = 100;
    }

    /// <summary>
    /// Represents a lexical style.
    /// </summary>
    public class LexStyle
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LexStyle"/> class.
        /// </summary>
        /// <param name="name">The name of the style.</param>
        /// <param name="foreColor">The text colour of the style.</param>
        public LexStyle(string name, Color foreColor)
        {
            Name = name;
            ForeColor = foreColor;
        }

        /// <summary>
        /// Gets or sets the name of the style.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the text colour of the style.
        /// </summary>
        public Color ForeColor { get; set; }
    }
}
