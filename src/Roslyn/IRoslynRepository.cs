using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Text;
using Veldevik.Common;
using Veldevik.Syntax.CodeCompletion;

namespace Veldevik.Syntax.Parsers.Roslyn
{
    /// <summary>
    /// Represents the repository that does the parser's language work over a Roslyn workspace.
    /// Positions are <c>Point(column, line)</c> in the current document.
    /// </summary>
    public interface IRoslynRepository : ICodeCompletionRepository
    {
        /// <summary>
        /// Gets or sets the name of the project holding the document; <c>null</c> means the
        /// default project.
        /// </summary>
        string? ProjectName { get; set; }

        /// <summary>
        /// Gets or sets the id of the document.
        /// </summary>
        DocumentId? DocumentId { get; set; }

        /// <summary>
        /// Gets the document as it stands in the workspace.
        /// </summary>
        Document? Document { get; }

        /// <summary>
        /// Gets the semantic model of the document.
        /// </summary>
        SemanticModel? Model { get; }

        /// <summary>
        /// Adds a document to the project.
        /// </summary>
        /// <param name="fileName">The file path of the document.</param>
        /// <param name="text">The text of the document.</param>
        /// <returns>The id of the document.</returns>
        DocumentId AddDocument(string fileName, SourceText text);

        /// <summary>
        /// Replaces the text of a document.
        /// </summary>
        /// <param name="id">The id of the document.</param>
        /// <param name="text">The new text.</param>
        void ReplaceDocument(DocumentId id, SourceText text);

        /// <summary>
        /// Removes the document from the workspace.
        /// </summary>
        void RemoveDocument();

        /// <summary>
        /// Gets the semantic model and syntax tree of the document.
        /// </summary>
        /// <param name="model">The semantic model.</param>
        /// <param name="tree">The syntax tree.</param>
        /// <returns><c>true</c> if there is a model; otherwise, <c>false</c>.</returns>
        bool GetModel(out SemanticModel model, out SyntaxTree tree);

        /// <summary>
        /// Converts an offset in a text into a point.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="pos">The offset.</param>
        /// <returns>The point.</returns>
        Point GetPositionFromPos(SourceText text, int pos);

        /// <summary>
        /// Determines whether a trivia list holds a collapsible comment block.
        /// </summary>
        /// <param name="trivia">The trivia list.</param>
        /// <param name="title">The title of the block.</param>
        /// <param name="span">The span of the block.</param>
        /// <returns><c>true</c> if it does; otherwise, <c>false</c>.</returns>
        bool IsCollapsible(SyntaxTriviaList trivia, out string title, out TextSpan span);

        /// <summary>
        /// Determines whether a node is collapsible.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="title">The title of the node.</param>
        /// <param name="span">The collapsible span.</param>
        /// <param name="embedded"><c>true</c> to include blocks inside member bodies.</param>
        /// <returns><c>true</c> if it is; otherwise, <c>false</c>.</returns>
        bool IsCollapsible(SyntaxNode? node, out string title, out TextSpan span, bool embedded);

        /// <summary>
        /// Determines whether a node gets a structure guide line.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="span">The span from its '{' to its '}'.</param>
        /// <returns><c>true</c> if it does; otherwise, <c>false</c>.</returns>
        bool IsStructureGuideNode(SyntaxNode node, out TextSpan span);

        /// <summary>
        /// Gets the range of the token at the position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns>The range, or <c>null</c>.</returns>
        IRange? GetRangeAt(Point position);

        /// <summary>
        /// Gets the ranges of the token at the position and of each node holding it.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="ranges">The list receiving the ranges, innermost first.</param>
        /// <returns>The innermost range, or <c>null</c>.</returns>
        IRange? GetRangeAt(Point position, IList<IRange> ranges);

        /// <summary>
        /// Gets the range of the innermost statement at the position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns>The range, or <c>null</c>.</returns>
        IRange? GetBreakpointStatementAtPosition(Point position);

        /// <summary>
        /// Finds the symbol declared or referenced at the position.
        /// </summary>
        /// <param name="model">The semantic model.</param>
        /// <param name="position">The position.</param>
        /// <param name="originalDefinition"><c>true</c> to return the original definition.</param>
        /// <returns>The symbol, or <c>null</c>.</returns>
        ISymbol? FindDeclaration(SemanticModel? model, Point position, bool originalDefinition);

        /// <summary>
        /// Finds the references of a symbol.
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="allDocuments"><c>true</c> to search all documents; otherwise, only the
        /// current one.</param>
        /// <returns>The references.</returns>
        Task<IEnumerable<ReferencedSymbol>> FindReferences(
            ISymbol symbol, CancellationToken cancellationToken, bool allDocuments);

        /// <summary>
        /// Finds the implementations, overrides or derived classes of a symbol.
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The implementing symbols.</returns>
        Task<IEnumerable<ISymbol>> FindImplementations(ISymbol symbol, CancellationToken cancellationToken);

        /// <summary>
        /// Fills <see cref="CodeCompletionArgs.Provider"/> for the completion type of the request.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="e">The request.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task to wait for.</returns>
        Task CodeCompletionAsync(Point position, CodeCompletionArgs e, CancellationToken cancellationToken);

        /// <summary>
        /// Formats the statement or member that ends at the position.
        /// </summary>
        /// <param name="pos">The position, moved with the changes.</param>
        /// <param name="useSpaces"><c>true</c> to indent with spaces.</param>
        /// <param name="spacesInTab">The number of spaces in a tab.</param>
        /// <param name="operations">The list receiving the edits, last change first.</param>
        /// <returns><c>true</c> if anything changed; otherwise, <c>false</c>.</returns>
        bool SmartFormat(ref Point pos, bool useSpaces, int spacesInTab, ITextUndoList operations);

        /// <summary>
        /// Formats the code between start and end.
        /// </summary>
        /// <param name="start">The start, moved with the changes.</param>
        /// <param name="end">The end, moved with the changes.</param>
        /// <param name="useSpaces"><c>true</c> to indent with spaces.</param>
        /// <param name="spacesInTab">The number of spaces in a tab.</param>
        /// <param name="extended"><c>true</c> to format whole lines.</param>
        /// <param name="operations">The list receiving the edits, last change first.</param>
        /// <returns><c>true</c> if anything changed; otherwise, <c>false</c>.</returns>
        bool SmartFormat(ref Point start, ref Point end, bool useSpaces, int spacesInTab, bool extended,
            ITextUndoList operations);

        /// <summary>
        /// Gets the indentation of a line.
        /// </summary>
        /// <param name="index">The line index.</param>
        /// <param name="autoIndent"><c>true</c> to indent by the brace blocks around the line.</param>
        /// <param name="useSpaces"><c>true</c> to indent with spaces.</param>
        /// <param name="spacesInTab">The number of spaces in a tab.</param>
        /// <returns>The indentation.</returns>
        string GetSmartIndent(int index, bool autoIndent, bool useSpaces, int spacesInTab);

        /// <summary>
        /// Gets the start of a documentation comment line.
        /// </summary>
        /// <returns>The comment start.</returns>
        string GetXmlComment();

        /// <summary>
        /// Gets the code to insert when Enter is pressed.
        /// </summary>
        /// <param name="text">The text of the line.</param>
        /// <param name="position">The position.</param>
        /// <param name="code">The code to insert, or <c>null</c>.</param>
        /// <returns><c>true</c> if there is code to insert; otherwise, <c>false</c>.</returns>
        bool ProcessAutoComplete(string text, Point position, out string? code);

        /// <summary>
        /// Fills the placeholders of a snippet body.
        /// </summary>
        /// <param name="text">The snippet body.</param>
        /// <param name="position">The position where the snippet is inserted.</param>
        /// <param name="code">The filled body.</param>
        /// <returns><c>true</c> if anything was replaced; otherwise, <c>false</c>.</returns>
        bool ProcessSnippetBody(string text, Point position, out string code);
    }
}
