using Microsoft.CodeAnalysis;

namespace Veldevik.Syntax.Parsers.Roslyn
{
    /// <summary>
    /// Represents the location where a symbol is declared.
    /// </summary>
    public class SymbolLocation
    {
        /// <summary>
        /// Gets or sets the symbol.
        /// </summary>
        public ISymbol? Symbol { get; set; }

        /// <summary>
        /// Gets or sets the name of the file that declares the symbol.
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Gets or sets the line of the declaration.
        /// </summary>
        public int Line { get; set; }

        /// <summary>
        /// Gets or sets the column of the declaration.
        /// </summary>
        public int Column { get; set; }
    }
}
