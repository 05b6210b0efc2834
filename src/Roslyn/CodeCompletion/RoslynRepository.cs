/*
 * Links a RoslynParser to a Roslyn workspace through one document, whose id is kept in DocumentId
 * and which is added, replaced or removed in the workspace under a lock in ApplyChanges. Editor
 * queries, such as collapsing, guide lines, ranges at a point, declarations, references,
 * implementations, completion, formatting, indentation, brace completion and snippets, are
 * answered from that document's current syntax tree and semantic model. Editor points are 0-based,
 * X the column and Y the line: GetPos turns them into text offsets, giving -1 for a line outside
 * the text, and GetPositionFromPos turns offsets back into points. Several members block on
 * Roslyn's async calls with Result. Formatting never edits the document: it adds TextUndo entries
 * to the operations list it is given.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Completion;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.Tags;
using Microsoft.CodeAnalysis.Text;
using Veldevik.Common;
using Veldevik.Syntax.CodeCompletion;

namespace Veldevik.Syntax.Parsers.Roslyn.CodeCompletion
{
    /// <summary>
    /// Implements <see cref="IRoslynRepository"/> for C# over the workspace of an
    /// <see cref="IRoslynSolution"/>.
    /// </summary>
    public class RoslynRepository : IRoslynRepository
    {
        /// <summary>
        /// Read only for its SourceTextContainer.CurrentText, the text as typed, in
        /// ProcessAutoComplete and ProcessSnippetBody.
        /// </summary>
        private readonly RoslynParser parser;
        /// <summary>
        /// Never null after construction: a null argument is replaced by a new RoslynSolution.
        /// </summary>
        private readonly IRoslynSolution solution;
        /// <summary>
        /// Read only by GetProjectId, when projectName names no existing project.
        /// </summary>
        private readonly bool createProject;
        /// <summary>
        /// Null means the document goes into the solution's default project.
        /// </summary>
        private string? projectName;

        /// <summary>
        /// Initializes a new instance of the <see cref="RoslynRepository"/> class.
        /// </summary>
        /// <param name="parser">The parser using this repository.</param>
        /// <param name="solution">The solution; <c>null</c> makes a new <see cref="RoslynSolution"/>.</param>
        /// <param name="createProject"><c>true</c> to add a project named by
        /// <see cref="ProjectName"/> when the solution has none.</param>
        public RoslynRepository(RoslynParser parser, IRoslynSolution? solution, bool createProject)
        {
            this.parser = parser;
            this.solution = solution ?? new RoslynSolution();
            this.createProject = createProject;
        }

        /// <inheritdoc/>
        public string? ProjectName
        {
            get
            {
                return projectName;
            }

            set
            {
                // Setting the same name does nothing; a new name removes the current document and
                // clears DocumentId.
                if (projectName != value)
                {
                    projectName = value;
                    // The document moves: UpdateDocument adds it again in the new project.
                    if (DocumentId is not null)
                        RemoveDocument();
                }
            }
        }

        /// <inheritdoc/>
        public DocumentId? DocumentId { get; set; }

        /// <inheritdoc/>
        public Document? Document
        {
            get
            {
                // Looked up in the workspace's current solution on each read, so it reflects the
                // last applied change; null when there is no id or the solution no longer holds
                // it.
                return DocumentId is not null ? solution.Workspace.CurrentSolution.GetDocument(DocumentId) : null;
            }
        }

        /// <inheritdoc/>
        public SemanticModel? Model
        {
            get
            {
                // Blocks the calling thread until the semantic model is built.
                return Document?.GetSemanticModelAsync().Result;
            }
        }

        /// <inheritdoc/>
        public DocumentId AddDocument(string fileName, SourceText text)
        {
            // GetProjectId may add a project to the solution before the id is made for it.
            var id = DocumentId.CreateNewId(GetProjectId(), fileName);
            // The document is named by the file name alone, while the full path is kept as its
            // file path.
            ApplyChanges(s => s.AddDocument(id, Path.GetFileName(fileName), text, filePath: fileName));
            return id;
        }

        /// <inheritdoc/>
        public void ReplaceDocument(DocumentId id, SourceText text)
        {
            ApplyChanges(s => s.WithDocumentText(id, text));
        }

        /// <inheritdoc/>
        public void RemoveDocument()
        {
            if (DocumentId is not null)
            {
                var id = DocumentId;
                // The id is copied into a local before DocumentId is cleared, so the removal
                // lambda works on the old id.
                ApplyChanges(s => s.RemoveDocument(id));
                DocumentId = null;
            }
        }

        /// <inheritdoc/>
        public bool GetModel(out SemanticModel model, out SyntaxTree tree)
        {
            var result = Model;
            // On false both out values are null despite their non-nullable types, so callers must
            // check the result first.
            model = result!;
            tree = result?.SyntaxTree!;
            return result is not null;
        }

        /// <inheritdoc/>
        public Point GetPositionFromPos(SourceText text, int pos)
        {
            var position = text.Lines.GetLinePosition(pos);
            return new Point(position.Character, position.Line);
        }

        /// <inheritdoc/>
        public bool IsCollapsible(SyntaxTriviaList trivia, out string title, out TextSpan span)
        {
            // Every comment in the trivia list counts, and whitespace between comments is skipped
            // for the title but lies inside the span.
            var comments = trivia.Where(IsComment).ToList();
            title = string.Empty;
            span = default;
            if (comments.Count == 0)
                return false;

            // The title is the first line of the first comment, markers included: "// a\n// b"
            // gives "// a".
            title = comments[0].ToFullString().Split('\n')[0].Trim();
            // The span runs from the full start of the first comment to the full end of the last
            // one.
            span = TextSpan.FromBounds(comments[0].FullSpan.Start, comments[comments.Count - 1].FullSpan.End);
            return true;
        }

        /// <inheritdoc/>
        public bool IsCollapsible(SyntaxNode? node, out string title, out TextSpan span, bool embedded)
        {
            title = "...";
            span = default;
            // Namespaces and types always collapse; methods only with a block body; properties
            // only with an accessor list; blocks only when embedded and not the direct body of a
            // member or accessor.
            bool collapsible = node switch
            {
                BaseNamespaceDeclarationSyntax or BaseTypeDeclarationSyntax => true,
                BaseMethodDeclarationSyntax method => method.Body is not null,
                BasePropertyDeclarationSyntax property => property.AccessorList is not null,
                BlockSyntax block => embedded && (block.Parent is not MemberDeclarationSyntax)
                    && (block.Parent is not AccessorDeclarationSyntax),
                _ => false,
            };
            if (!collapsible)
                return false;

            var lines = node!.SyntaxTree.GetText().Lines;
            var firstLine = lines.GetLineFromPosition(node.SpanStart);
            // A node that starts and ends on the same line is never collapsible.
            if (lines.GetLineFromPosition(node.Span.End).LineNumber == firstLine.LineNumber)
                return false;

            span = TextSpan.FromBounds(firstLine.End, node.Span.End);
            return true;
        }

        /// <inheritdoc/>
        public bool IsStructureGuideNode(SyntaxNode node, out TextSpan span)
        {
            span = default;
            // The node needs its own '{' and a real '}'; a '}' that Roslyn marked missing gives no
            // guide.
            if (!GetBraces(node, out var open, out var close) || !close.IsKind(SyntaxKind.CloseBraceToken)
                || close.IsMissing)
                return false;

            var lines = node.SyntaxTree.GetText().Lines;
            // Braces on the same line give no guide line.
            if (lines.GetLineFromPosition(open.SpanStart).LineNumber ==
                lines.GetLineFromPosition(close.SpanStart).LineNumber)
                return false;

            span = TextSpan.FromBounds(open.SpanStart, close.Span.End);
            return true;
        }

        /// <inheritdoc/>
        public IRange? GetRangeAt(Point position)
        {
            return GetRangeAt(position, new List<IRange>());
        }

        /// <inheritdoc/>
        public IRange? GetRangeAt(Point position, IList<IRange> ranges)
        {
            // The list is cleared even when null is returned.
            ranges.Clear();
            var tree = Document?.GetSyntaxTreeAsync().Result;
            if (tree is null)
                return null;

            var text = tree.GetText();
            int pos = GetPos(text, position);
            // FindToken is not given a negative offset; a point outside the text, or in whitespace
            // or comments between tokens, then returns null.
            var token = tree.GetRoot().FindToken(Math.Max(pos, 0));
            if ((pos < 0) || !token.Span.Contains(pos))
                return null;

            // Spans are gathered innermost first, and a node with the same span as the one before
            // it, such as a name node over its single token, is skipped; ranges[0] is always the
            // token's range.
            var spans = new List<TextSpan> { token.Span };
            foreach (var node in token.Parent!.AncestorsAndSelf())
            {
                if (node.Span != spans[spans.Count - 1])
                    spans.Add(node.Span);
            }

            foreach (var span in spans)
                ranges.Add(GetRange(text, span));
            return ranges[0];
        }

        /// <inheritdoc/>
        public IRange? GetBreakpointStatementAtPosition(Point position)
        {
            var tree = Document?.GetSyntaxTreeAsync().Result;
            if (tree is null)
                return null;

            var text = tree.GetText();
            int pos = GetPos(text, position);
            if (pos < 0)
                return null;

            // Picks the nearest enclosing statement that is not a block and contains the offset,
            // so a point on a block's brace yields the statement that owns the block, such as an
            // if.
            var statement = tree.GetRoot().FindToken(pos).Parent?.AncestorsAndSelf()
                .OfType<StatementSyntax>()
                .FirstOrDefault(s => (s is not BlockSyntax) && s.Span.Contains(pos));
            return statement is not null ? GetRange(text, statement.Span) : null;
        }

        /// <inheritdoc/>
        public ISymbol? FindDeclaration(SemanticModel? model, Point position, bool originalDefinition)
        {
            if (model is null)
                return null;

            int pos = GetPos(model.SyntaxTree.GetText(), position);
            if (pos < 0)
                return null;

            // Blocks until Roslyn resolves the symbol; with originalDefinition a constructed
            // symbol such as List<int>.Add maps to List<T>.Add.
            var symbol = SymbolFinder.FindSymbolAtPositionAsync(model, pos, solution.Workspace).Result;
            return originalDefinition ? symbol?.OriginalDefinition : symbol;
        }

        /// <inheritdoc/>
        public async Task<IEnumerable<ReferencedSymbol>> FindReferences(
            ISymbol symbol, CancellationToken cancellationToken, bool allDocuments)
        {
            var document = Document;
            if (document is null)
                return Enumerable.Empty<ReferencedSymbol>();

            // A null document set makes Roslyn search the whole solution; otherwise only this
            // document is searched.
            var documents = allDocuments ? null : ImmutableHashSet.Create(document);
            return await SymbolFinder.FindReferencesAsync(symbol, document.Project.Solution, documents, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<IEnumerable<ISymbol>> FindImplementations(ISymbol symbol, CancellationToken cancellationToken)
        {
            var document = Document;
            if (document is null)
                return Enumerable.Empty<ISymbol>();

            var current = document.Project.Solution;
            if (symbol is INamedTypeSymbol type)
            {
                // For a type, an interface yields its implementations and a class yields its
                // derived classes.
                return type.TypeKind == TypeKind.Interface
                    ? await SymbolFinder.FindImplementationsAsync(type, current, true, null, cancellationToken)
                        .ConfigureAwait(false)
                    : await SymbolFinder.FindDerivedClassesAsync(type, current, true, null, cancellationToken)
                        .ConfigureAwait(false);
            }

            // For a member, an interface member yields its implementations and any other member
            // yields its overrides.
            return symbol.ContainingType?.TypeKind == TypeKind.Interface
                ? await SymbolFinder.FindImplementationsAsync(symbol, current, null, cancellationToken)
                    .ConfigureAwait(false)
                : await SymbolFinder.FindOverridesAsync(symbol, current, null, cancellationToken)
                    .ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task CodeCompletionAsync(Point position, CodeCompletionArgs e, CancellationToken cancellationToken)
        {
            var document = Document;
            if (document is null)
                return;

            var text = await document.GetTextAsync(cancellationToken).ConfigureAwait(false);
            int pos = GetPos(text, position);
            if (pos < 0)
                return;

            // Types, ExtendedMembers and Keywords use Roslyn's completion service; XmlComment and
            // Generics use the helpers below; any other type leaves e unchanged.
            switch (e.CompletionType)
            {
                case CodeCompletionType.Types:
                case CodeCompletionType.ExtendedMembers:
                case CodeCompletionType.Keywords:
                    var service = CompletionService.GetService(document);
                    if (service is null)
                        return;

                    var list = await service.GetCompletionsAsync(document, pos, cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                    var members = new ListMembers();
                    // Items are ordered by Roslyn's sort text, ignoring case.
                    foreach (var item in list.ItemsList.OrderBy(i => i.SortText, StringComparer.OrdinalIgnoreCase))
                    {
                        // Keyword completion keeps only keyword-tagged items and fetches no
                        // descriptions; the other types await one description call per item.
                        if (e.CompletionType == CodeCompletionType.Keywords)
                        {
                            if (item.Tags.Contains(WellKnownTags.Keyword))
                                members.Add(new ListMember(item.DisplayText, null));
                        }
                        else
                        {
                            var description = await service.GetDescriptionAsync(document, item, cancellationToken)
                                .ConfigureAwait(false);
                            members.Add(new ListMember(item.DisplayText, description?.Text));
                        }
                    }

                    if (e.CompletionType != CodeCompletionType.Keywords)
                    {
                        // The span is the text Roslyn would replace: typing "Con" before the point
                        // gives CompletionName "Con" and StartPosition at its 'C'.
                        e.StartPosition = GetPositionFromPos(text, list.Span.Start);
                        e.CompletionName = text.ToString(list.Span);
                    }

                    e.Provider = members;
                    break;

                case CodeCompletionType.XmlComment:
                    // The XmlComment type is answered with the overloads of the call or
                    // constructor whose argument list holds the point.
                    e.Provider = await GetOverloadsAsync(document, pos, cancellationToken).ConfigureAwait(false);
                    break;

                case CodeCompletionType.Generics:
                    e.Provider = await GetGenericsAsync(document, pos, cancellationToken).ConfigureAwait(false);
                    break;
            }
        }

        /// <inheritdoc/>
        public bool SmartFormat(ref Point pos, bool useSpaces, int spacesInTab, ITextUndoList operations)
        {
            var root = Document?.GetSyntaxRootAsync().Result;
            if (root is null)
                return false;

            var text = root.SyntaxTree.GetText();
            int offset = GetPos(text, pos);
            // At offset 0 there is no typed character to format after.
            if (offset <= 0)
                return false;

            // The key just typed closed the outermost statement or member that ends here.
            var node = root.FindToken(offset - 1).Parent?.AncestorsAndSelf()
                .LastOrDefault(n => ((n is StatementSyntax) || (n is MemberDeclarationSyntax)) && (n.Span.End == offset));
            if (node is null)
                return false;

            // Typing the '}' that ends a method body yields the method, not the block, because the
            // method also ends there and is further out.
            var changes = Format(root, node.Span, useSpaces, spacesInTab, operations);
            // The caret is shifted by the net length of changes made before it.
            pos = MovePoint(text, changes, pos);
            return changes.Count > 0;
        }

        /// <inheritdoc/>
        public bool SmartFormat(ref Point start, ref Point end, bool useSpaces, int spacesInTab, bool extended,
            ITextUndoList operations)
        {
            var root = Document?.GetSyntaxRootAsync().Result;
            if (root is null)
                return false;

            // Extended formatting covers whole lines: column 0 at the start, and a column past the
            // line end, which GetPos clamps to the end of the line.
            if (extended)
            {
                start.X = 0;
                end.X = int.MaxValue;
            }

            var text = root.SyntaxTree.GetText();
            int startPos = GetPos(text, start);
            int endPos = GetPos(text, end);
            // An end line outside the text makes endPos -1, so it is rejected as well as a
            // reversed range.
            if ((startPos < 0) || (endPos < startPos))
                return false;

            var changes = Format(root, TextSpan.FromBounds(startPos, endPos), useSpaces, spacesInTab, operations);
            start = MovePoint(text, changes, start);
            end = MovePoint(text, changes, end);
            return changes.Count > 0;
        }

        /// <inheritdoc/>
        public string GetSmartIndent(int index, bool autoIndent, bool useSpaces, int spacesInTab)
        {
            var root = Document?.GetSyntaxRootAsync().Result;
            if (root is null)
                return string.Empty;

            var lines = root.SyntaxTree.GetText().Lines;
            if (!autoIndent)
            {
                // Without auto-indent, the leading whitespace of the nearest non-blank line above
                // is copied; an index past the text starts from the last line.
                for (int i = Math.Min(index, lines.Count) - 1; i >= 0; i--)
                {
                    var line = lines[i].ToString();
                    if (!string.IsNullOrWhiteSpace(line))
                        return line.Substring(0, line.Length - line.TrimStart().Length);
                }

                return string.Empty;
            }

            // A line past the end of the text is measured at the end of the text.
            int pos = index < lines.Count ? lines[index].Start : root.FullSpan.End;
            // Counts enclosing nodes whose own '{' comes before the line and whose '}' is missing
            // or not before it: inside a method body in a class in a block namespace, the
            // namespace, the class and the body block give level 3.
            int level = root.FindToken(pos).Parent!.AncestorsAndSelf().Count(
                n => GetBraces(n, out var open, out var close) && (open.SpanStart < pos)
                    && (close.IsMissing || (close.SpanStart >= pos)));
            // A line starting with '}' drops one level, so the brace lines up with the line of its
            // '{'.
            if ((index < lines.Count) && lines[index].ToString().TrimStart().StartsWith("}"))
                level--;

            // A level below 0 gives no indentation; each level is one tab, or spacesInTab spaces.
            return string.Concat(Enumerable.Repeat(useSpaces ? new string(' ', spacesInTab) : "\t", Math.Max(level, 0)));
        }

        /// <inheritdoc/>
        public string GetXmlComment()
        {
            return "///";
        }

        /// <inheritdoc/>
        public bool ProcessAutoComplete(string text, Point position, out string? code)
        {
            code = null;
            // Only the text before the point, clamped to the line and with trailing whitespace
            // trimmed, is looked at, and it must end in '{'.
            string before = text.Substring(0, Math.Min(Math.Max(position.X, 0), text.Length)).TrimEnd();
            if (!before.EndsWith("{"))
                return false;

            // The current text, not the workspace document, which is only updated by a reparse.
            var source = parser.SourceTextContainer.CurrentText;
            // After trimming, before.Length - 1 is the column of that '{' itself.
            int pos = GetPos(source, new Point(before.Length - 1, position.Y));
            if (pos < 0)
                return false;

            // Roslyn gives a new '{' the next '}' it meets, so the brace is unmatched when any
            // brace block around it lacks its '}'.
            var brace = CSharpSyntaxTree.ParseText(source).GetRoot().FindToken(pos);
            if (!brace.IsKind(SyntaxKind.OpenBraceToken) || !brace.Parent!.AncestorsAndSelf().Any(
                n => GetBraces(n, out _, out var close) && close.IsMissing))
                return false;

            string indent = text.Substring(0, text.Length - text.TrimStart().Length);
            // Inserts a line break, an inner line one level deeper and a closing brace at the
            // line's indentation: for "    if (x) {" it adds "\r\n" + "        " + "\r\n" + "
            // }". The extra level is a tab when the indentation holds a tab, otherwise four
            // spaces.
            code = "\r\n" + indent + (indent.Contains('\t') ? "\t" : "    ") + "\r\n" + indent + "}";
            return true;
        }

        /// <inheritdoc/>
        public bool ProcessSnippetBody(string text, Point position, out string code)
        {
            var source = parser.SourceTextContainer.CurrentText;
            int pos = GetPos(source, position);
            // Finds the innermost type declaration around the point; an out-of-range point gives
            // none.
            var type = pos < 0 ? null : CSharpSyntaxTree.ParseText(source).GetRoot().FindToken(pos).Parent?
                .AncestorsAndSelf().OfType<BaseTypeDeclarationSyntax>().FirstOrDefault();

            // $classname$ becomes that type's name, or is removed when there is none, and $end$
            // and $selected$ are removed.
            code = text.Replace("$classname$", type?.Identifier.ValueText ?? string.Empty)
                .Replace("$end$", string.Empty)
                .Replace("$selected$", string.Empty);
            // True only when some placeholder was present.
            return code != text;
        }

        private static bool IsComment(SyntaxTrivia trivia)
        {
            return trivia.IsKind(SyntaxKind.SingleLineCommentTrivia) || trivia.IsKind(SyntaxKind.MultiLineCommentTrivia)
                || trivia.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia)
                || trivia.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia);
        }

        /// <summary>
        /// Gets the node's own '{' and '}'; true when it has a '{' that is not missing.
        /// </summary>
        private static bool GetBraces(SyntaxNode node, out SyntaxToken open, out SyntaxToken close)
        {
            // The first '{' and last '}' among the node's direct tokens; close is a default token
            // when there is none.
            open = node.ChildTokens().FirstOrDefault(t => t.IsKind(SyntaxKind.OpenBraceToken));
            close = node.ChildTokens().LastOrDefault(t => t.IsKind(SyntaxKind.CloseBraceToken));
            return open.IsKind(SyntaxKind.OpenBraceToken) && !open.IsMissing;
        }

        private static int GetPos(SourceText text, Point position)
        {
            // A line outside the text gives -1.
            if ((position.Y < 0) || (position.Y >= text.Lines.Count))
                return -1;

            var line = text.Lines[position.Y];
            // The column is clamped to the line, line break excluded: Point(99, 2) on a
            // 5-character line starting at offset 10 gives 15.
            return line.Start + Math.Min(Math.Max(position.X, 0), line.Span.Length);
        }

        private static async Task<ListMembers?> GetOverloadsAsync(
            Document document, int pos, CancellationToken cancellationToken)
        {
            var model = await document.GetSemanticModelAsync(cancellationToken).ConfigureAwait(false);
            // At offset 0 there is no token before the point.
            if ((model is null) || (pos == 0))
                return null;

            // The argument list that the point stands in, after its '(' and up to its ')'.
            var arguments = model.SyntaxTree.GetRoot(cancellationToken).FindToken(pos - 1).Parent?
                .AncestorsAndSelf().OfType<ArgumentListSyntax>()
                .FirstOrDefault(a => (pos > a.OpenParenToken.SpanStart)
                    && (a.CloseParenToken.IsMissing || (pos <= a.CloseParenToken.SpanStart)));

            var symbols = new List<ISymbol>();
            // A call lists its method group, every overload of the name; when that is empty and
            // the callee is a delegate, its Invoke method is used instead.
            if (arguments?.Parent is InvocationExpressionSyntax invocation)
            {
                symbols.AddRange(model.GetMemberGroup(invocation.Expression, cancellationToken));
                if ((symbols.Count == 0) && (model.GetTypeInfo(invocation.Expression, cancellationToken).Type
                    is INamedTypeSymbol { DelegateInvokeMethod: { } invoke }))
                    symbols.Add(invoke);
            }
            else if ((arguments?.Parent is BaseObjectCreationExpressionSyntax creation) &&
                (model.GetTypeInfo(creation, cancellationToken).Type is INamedTypeSymbol type))
            {
                // An object creation lists every instance constructor of the created type.
                symbols.AddRange(type.InstanceConstructors);
            }

            var members = new ListMembers();
            foreach (var method in symbols.OfType<IMethodSymbol>())
            {
                // Constructors and delegate Invoke methods are listed under their type's name.
                var name = method.MethodKind is MethodKind.Constructor or MethodKind.DelegateInvoke
                    ? method.ContainingType.Name : method.Name;
                members.Add(new ListMember(name, method.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat)));
            }

            return members;
        }

        private static async Task<ListMembers?> GetGenericsAsync(
            Document document, int pos, CancellationToken cancellationToken)
        {
            var model = await document.GetSemanticModelAsync(cancellationToken).ConfigureAwait(false);
            if ((model is null) || (pos == 0))
                return null;

            var token = model.SyntaxTree.GetRoot(cancellationToken).FindToken(pos - 1);
            // At "List<" the '<' is stepped over, back to the name before it.
            if (token.IsKind(SyntaxKind.LessThanToken))
                token = token.GetPreviousToken();
            if (!token.IsKind(SyntaxKind.IdentifierToken))
                return null;

            var members = new ListMembers();
            // Only symbols with that exact name, visible at the identifier, are looked up, and
            // only generic types and generic methods among them are kept.
            foreach (var symbol in model.LookupSymbols(token.SpanStart, name: token.ValueText))
            {
                if (symbol is INamedTypeSymbol { IsGenericType: true } or IMethodSymbol { IsGenericMethod: true })
                    members.Add(new ListMember(symbol.Name, symbol.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat)));
            }

            return members;
        }

        private IRange GetRange(SourceText text, TextSpan span)
        {
            return new Common.Range(GetPositionFromPos(text, span.Start), GetPositionFromPos(text, span.End));
        }

        /// <summary>
        /// Formats the span and adds each change to operations as a TextUndo, last change first, so
        /// that applying them in list order keeps the earlier ranges valid.
        /// </summary>
        private IList<TextChange> Format(SyntaxNode root, TextSpan span, bool useSpaces, int spacesInTab,
            ITextUndoList operations)
        {
            var workspace = solution.Workspace;
            // The workspace options are overridden for this call: tabs unless useSpaces,
            // spacesInTab for both tab and indent size, and "\r\n" line breaks.
            var options = workspace.CurrentSolution.Options
                .WithChangedOption(FormattingOptions.UseTabs, LanguageNames.CSharp, !useSpaces)
                .WithChangedOption(FormattingOptions.TabSize, LanguageNames.CSharp, spacesInTab)
                .WithChangedOption(FormattingOptions.IndentationSize, LanguageNames.CSharp, spacesInTab)
                .WithChangedOption(FormattingOptions.NewLine, LanguageNames.CSharp, "\r\n");
            // The indentation of the span's first line is trivia of the token before it, so the span
            // starts where that token ends.
            int start = Math.Min(span.Start, root.FindToken(span.Start).GetPreviousToken().Span.End);
            // The changes are only computed here; the document itself is left as it is.
            var changes = Formatter.GetFormattedTextChanges(root, TextSpan.FromBounds(start, span.End), workspace, options);

            var text = root.SyntaxTree.GetText();
            foreach (var change in changes.OrderByDescending(c => c.Span.Start))
                operations.Add(new TextUndo(GetRange(text, change.Span), change.NewText ?? string.Empty));
            return changes;
        }

        /// <summary>
        /// Moves a point of the text by the changes made before it.
        /// </summary>
        private Point MovePoint(SourceText text, IList<TextChange> changes, Point point)
        {
            int pos = GetPos(text, point);
            // Adds the net length of every change that ends at or before the point: at offset 20,
            // a change at [4,8) replaced by 2 characters gives 18. A change that spans the point
            // is not counted.
            int moved = pos + changes.Where(c => c.Span.End <= pos).Sum(c => (c.NewText?.Length ?? 0) - c.Span.Length);
            // The shifted offset is turned back into a point in the changed text.
            return GetPositionFromPos(text.WithChanges(changes), moved);
        }

        private ProjectId GetProjectId()
        {
            if (projectName is null)
                return solution.DefaultProjectId;

            // The first project with that name is used; a missing one is added only when
            // createProject is set, otherwise the default project is used.
            var project = solution.Workspace.CurrentSolution.Projects.FirstOrDefault(p => p.Name == projectName);
            if (project is not null)
                return project.Id;

            return createProject ? solution.AddProject(projectName) : solution.DefaultProjectId;
        }

        private void ApplyChanges(Func<Solution, Solution> change)
        {
            // Parsers sharing the solution apply their changes one at a time.
            var workspace = solution.Workspace;
            lock (workspace)
            {
                workspace.TryApplyChanges(change(workspace.CurrentSolution));
            }
        }
    }
}
