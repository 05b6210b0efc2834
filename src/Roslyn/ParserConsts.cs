using System.Drawing;

namespace Veldevik.Syntax.Parsers.Roslyn
{
    /// <summary>
    /// Holds the default values of the Roslyn parser settings.
    /// </summary>
    public static class ParserConsts
    {
        /// <summary>
        /// The characters that delimit words in C#.
        /// </summary>
        public const string DefaultDelimiters = " \t.,;:()[]{}<>+-*/%&|^!~=?\"'@#\\";

        /// <summary>
        /// The delay, in milliseconds, before member, parameter and generic lists are shown.
        /// </summary>
        public const int DefaultCodeCompletionDelay = 100;

        /// <summary>
        /// The default syntax options.
        /// </summary>
        public const SyntaxOptions DefaultSyntaxOptions =
            SyntaxOptions.HandleOutlining | SyntaxOptions.HandleErrors | SyntaxOptions.HandleAsync;

        /// <summary>
        /// The default interval, in milliseconds, between reparses.
        /// </summary>
        public const int DefaultSyntaxInterval = 500;

        /// <summary>
        /// The most diagnostics listed; 0 means no limit.
        /// </summary>
        public const int MaxDiagnosticCount = 1000;

        /// <summary>
        /// The default colour of type names.
        /// </summary>
        public static readonly Color DefaultTypeForeColor = Color.Teal;

        /// <summary>
        /// The default colour of warnings.
        /// </summary>
        public static readonly Color DefaultWarningsForeColor = Color.Olive;

        /// <summary>
        /// The default colour of xml parameters.
        /// </summary>
        public static readonly Color DefaultXmlParamsForeColor = Color.Gray;

        /// <summary>
        /// The default colour of method names.
        /// </summary>
        public static readonly Color DefaultMethodForeColor = Color.DarkGoldenrod;

        /// <summary>
        /// The default colour of control keywords.
        /// </summary>
        public static readonly Color DefaultControlKeywordForeColor = Color.Purple;

        /// <summary>
        /// The default colour of excluded code.
        /// </summary>
        public static readonly Color DefaultExcludedCodeForeColor = Color.Gray;
    }
}
