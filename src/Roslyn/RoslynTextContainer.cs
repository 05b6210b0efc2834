using Microsoft.CodeAnalysis.Text;

namespace Veldevik.Syntax.Parsers.Roslyn
{
    /// <summary>
    /// Holds the source text that the parser hands to the Roslyn workspace.
    /// </summary>
    public class RoslynTextContainer
    {
        /// <summary>
        /// Gets the current source text.
        /// </summary>
        public SourceText CurrentText { get; private set; } = SourceText.From(string.Empty);

        /// <summary>
        /// Replaces the current source text.
        /// </summary>
        /// <param name="text">The new text; <c>null</c> gives an empty text.</param>
        public void UpdateText(string? text)
        {
            CurrentText = SourceText.From(text ?? string.Empty);
        }

        /// <summary>
        /// Called after the text of the parser is changed: takes the text from the parser's
        /// strings, which already hold the edit.
        /// </summary>
        /// <param name="parser">The parser.</param>
        /// <param name="operation">The edit.</param>
        public void OnTextChanged(SyntaxParser parser, ITextUndo? operation)
        {
            UpdateText(parser.Strings?.Text);
        }
    }
}
