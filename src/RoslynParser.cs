/*
 * Drives syntax colouring, outlining, structure guide lines, content dividers, diagnostics,
 * completion and symbol navigation for an editor buffer through Roslyn. Edited text is kept in
 * SourceTextContainer; UpdateDocument pushes it into the repository's Roslyn Document, and
 * ReparseTextAsync then runs a syntax pass followed by a semantic pass, cancelling any earlier run
 * through parseTokenSource. The syntax pass turns classified spans into per-line LineTokens in the
 * Tokenizer, which ParseText paints into colour data and PositionChanged shifts between reparses.
 * The semantic pass fills the error, outline, divider and guide-line caches on pool threads, each
 * under its own lock, and the matching getters copy them out. Completion, formatting, declaration
 * and reference lookups go to Repository, which most members dereference with the null-forgiving
 * operator, so a Roslyn repository must exist before they are called.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Veldevik.Syntax.CodeCompletion;
using Veldevik.Common;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Classification;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Text;

namespace Veldevik.Syntax.Parsers.Roslyn
{
    /// <summary>
    /// Implements parser for syntax editor based on Roslyn.
    /// </summary>
    public class RoslynParser : SyntaxParser
    {
        /// <summary>
        /// Created in the constructor through the virtual CreateTokenizer; it holds the token lists
        /// that ParseText reads and that PositionChanged shifts while the user types.
        /// </summary>
        private Tokenizer tokenizer;
        /// <summary>
        /// Token for the parse run started by ReparseTextAsync; each new run cancels and replaces
        /// it, and StopParsing cancels and clears it.
        /// </summary>
        private CancellationTokenSource? parseTokenSource;
        /// <summary>
        /// Replaced on every CodeCompletion call after the previous source is cancelled, so only
        /// the newest completion request keeps running.
        /// </summary>
        private CancellationTokenSource? completionTokenSource;
        /// <summary>
        /// Same pattern as completionTokenSource, for the background highlight run started by
        /// FindReferences(Point).
        /// </summary>
        private CancellationTokenSource? referenceTokenSource;
        /// <summary>
        /// One lock object per cache below: background tasks rebuild a cache while holding its
        /// lock, and the public getters take the same lock to copy it, so a reader never sees a
        /// half-filled list.
        /// </summary>
        private readonly object cachedErrorsSync = new object();
        private readonly object cachedOutlineRangesSync = new object();
        private readonly object cachedDividersSync = new object();
        private readonly object cachedGuideLinesSync = new object();
        /// <summary>
        /// Filled by DoGetSyntaxErrors; while it is null, GetSyntaxErrors computes diagnostics
        /// directly from the repository's model instead.
        /// </summary>
        private ISyntaxErrors? cachedErrors;
        /// <summary>
        /// Null when outlining is switched off or after StopParsing; Outline then leaves the
        /// caller's list unchanged.
        /// </summary>
        private IList<IRange>? cachedOutlineRanges;
        /// <summary>
        /// Null when content dividers are not supported; GetContentDividers then returns an empty
        /// list.
        /// </summary>
        private IList<int>? cachedDividers;
        /// <summary>
        /// Null when HandleStruct is off or after StopParsing.
        /// </summary>
        private RangeList? cachedGuideLines;
        private string? projectName;

        /// <summary>
        /// Re-entry guard for UpdateDocument: while it is set, a nested call returns the
        /// repository's current document instead of pushing the text again.
        /// </summary>
        private bool updateInProgress;

        /// <summary>
        /// Represents a colored token located on a single line of text.
        /// </summary>
        public class LineToken
        {
            /// <summary>
            /// Start and Length are columns on Line; Style holds a RoslynLexToken value. A token
            /// that runs past the end of its line is stored with Start + Length equal to
            /// int.MaxValue, which PositionChangedX relies on.
            /// </summary>
            public LineToken(int line, int start, int len, int style)
            {
                Line = line;
                Start = start;
                Length = len;
                Style = style;
            }

            public int Line { get; set; }

            public int Start { get; set; }

            public int Style { get; set; }

            public int Length { get; set; }

            /// <summary>
            /// Line splits and joins copy tokens through Clone, so two lines never share a token
            /// object that PositionChangedX would then shift twice.
            /// </summary>
            public LineToken Clone()
            {
                return new LineToken(Line, Start, Length, Style);
            }
        }

        /// <summary>
        /// Represents a list holding the tokens of each line of the text buffer.
        /// </summary>
        public class TokenList : List<IList<LineToken>?>
        {
            /// <summary>
            /// Capacity only reserves space; Count starts at zero and GetTokens pads the list with
            /// null entries on demand. The index is the line number and a null entry means that
            /// line has no tokens.
            /// </summary>
            public TokenList(int capacity)
            {
                Capacity = capacity;
            }

            public void PositionChangedY(int x, int y, int deltaY)
            {
                // A zero delta or a line outside the list leaves every entry untouched.
                if ((deltaY == 0) || (y < 0) || (y >= Count))
                    return;

                if (deltaY > 0)
                {
                    for (int i = 0; i < deltaY; i++)
                        Add(null);
                    // Walks from the end so each slot is read before it is overwritten.
                    for (int i = Count - 1; i >= y + deltaY; i--)
                        this[i] = this[i - deltaY];
                    // Lines created entirely by the insertion carry no tokens until the next
                    // reparse.
                    for (int i = y + 1; i < y + deltaY; i++)
                        this[i] = null;
                    this[y] = CopyNextTokens(y, x);
                }
                else
                {
                    for (int i = y; i < Count + deltaY; i++)
                    {
                        if (i == y)
                            this[i] = CopyPrevTokens(this[i], i - deltaY, x);
                        else
                        {
                            this[i] = this[i - deltaY];
                        }
                    }

                    // Trims the -deltaY slots freed by the join from the end; the Count check stops
                    // it on an empty list.
                    for (int i = 0; i < -deltaY; i++)
                    {
                        if (Count == 0)
                            break;
                        RemoveAt(Count - 1);
                    }
                }
            }

            /// <summary>
            /// Adjusts tokens on line y after deltaX characters are inserted at column x (positive)
            /// or the range [x + deltaX, x) is deleted (negative). Tokens at or after x move,
            /// tokens starting inside a deleted range shrink, and tokens spanning x grow or shrink.
            /// Example: a token at 4 with length 3 ends at 7; typing 2 characters at x 7 extends it
            /// to length 5 unless ch is punctuation or a separator.
            /// </summary>
            public void PositionChangedX(int x, int y, int deltaX, char ch)
            {
                if ((deltaX == 0) || (y < 0) || (y >= Count))
                    return;

                var tokens = this[y];
                if (tokens != null)
                {
                    foreach (var token in tokens)
                    {
                        // Start is clamped at 0 so a large deletion cannot produce a negative
                        // column.
                        if (token.Start >= x)
                        {
                            // A token that runs to end of line still ends at int.MaxValue.
                            bool toEnd = token.Start + token.Length == int.MaxValue;
                            token.Start += deltaX;
                            token.Start = Math.Max(token.Start, 0);
                            if (toEnd)
                                token.Length = int.MaxValue - token.Start;
                        }
                        else if ((deltaX < 0) && (token.Start >= x + deltaX))
                        {
                            token.Length += deltaX;
                            token.Length = Math.Max(token.Length, 0);
                        }
                        else if (((token.Start + token.Length >= x) && (deltaX > 0)) ||
                            ((token.Start + token.Length > x) && (deltaX < 0)))
                        {
                            // Typing a stop character right at a token's end leaves the token its
                            // old length, so a following '.' or space is not painted in the
                            // token's style.
                            if (!((token.Start + token.Length == x) && (deltaX > 0))
                                || !IsStopChar(ch))
                            {
                                // Tokens that run to end of line end at int.MaxValue; adding
                                // to them would overflow, so they keep that length.
                                token.Length +=
                                    token.Start + token.Length == int.MaxValue
                                    ? 0
                                    : deltaX;
                                token.Length = Math.Max(token.Length, 0);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Splits, joins or shifts tokens for one edit; negative coordinates are ignored. On a
            /// split the column shift is applied to line y + deltaY, which now holds the text that
            /// followed x. On a join the shift is applied from column 0 to the last joined line
            /// before merging, so CopyPrevTokens copies tokens that already have their new columns.
            /// </summary>
            public void PositionChanged(int x, int y, int deltaX, int deltaY, char ch)
            {
                if ((y < 0) || (x < 0))
                    return;

                if (deltaY > 0)
                {
                    PositionChangedY(x, y, deltaY);
                    PositionChangedX(x, y + deltaY, deltaX, ch);
                }
                else if (deltaY < 0)
                {
                    PositionChangedX(0, y - deltaY, deltaX, ch);
                    PositionChangedY(x, y, deltaY);
                }
                else
                {
                    PositionChangedX(x, y, deltaX, ch);
                }
            }

            /// <summary>
            /// Negative index returns null. Any index at or past Count pads the list with nulls
            /// first, even when add is false, so reading a line can grow the list. With add true a
            /// missing entry is replaced by a new empty list, so the result is never null.
            /// </summary>
            public IList<LineToken>? GetTokens(int index, bool add)
            {
                if (index < 0)
                    return null;

                while (index >= Count)
                    Add(null);

                var result = this[index];

                if ((result == null) && add)
                {
                    result = new List<LineToken>();
                    this[index] = result;
                }

                return result;
            }

            /// <summary>
            /// Returns clones of the tokens starting at or before column start, or null when the
            /// line has no list.
            /// </summary>
            private IList<LineToken>? CopyNextTokens(int index, int start)
            {
                if (this[index] == null)
                    return null;

                IList<LineToken> result = new List<LineToken>();
                foreach (var token in this[index]!)
                {
                    if (token.Start <= start)
                        result.Add(token.Clone());
                }

                return result;
            }

            /// <summary>
            /// Appends clones of line index's tokens that start at or after column start to tokens,
            /// changing that list in place when it exists. A new list is made only when tokens is
            /// null and the source line has tokens; when both are null the result is null.
            /// </summary>
            private IList<LineToken>? CopyPrevTokens(
                IList<LineToken>? tokens, int index, int start)
            {
                var result =
                    (tokens == null) &&
                    (this[index] != null) ?
                    new List<LineToken>() : tokens;
                if (result != null)
                {
                    if (this[index] != null)
                    {
                        foreach (var token in this[index]!)
                        {
                            if (token.Start >= start)
                                result.Add(token.Clone());
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// '\0', which GetCurrentChar returns off the text, is never a stop character;
            /// characters such as '.', ',' or a space are.
            /// </summary>
            private bool IsStopChar(char ch)
            {
                return ch > 0 && (char.IsPunctuation(ch) || char.IsSeparator(ch));
            }
        }

        /// <summary>
        /// Represents a class that provides processing of SourceText location lines.
        /// </summary>
        public class SpanResolver
        {
            /// <summary>
            /// Line spans in line order; FindLineSpan searches them with SpanComparer.
            /// </summary>
            private SortList<LineSpan> lines;
            /// <summary>
            /// Last line span found; lookups close to each other skip the search. Its default value
            /// (End 0) never matches a key, because the comparer needs End greater than the key's
            /// Start.
            /// </summary>
            private LineSpan lastSpan;
            private IComparer<LineSpan> spanComparer = new SpanComparer();

            /// <summary>
            /// End is widened by two past the line content so offsets on a CR LF break still
            /// resolve to the line they end; with CR LF, line.End + 2 equals the next line's Start.
            /// </summary>
            public SpanResolver(SourceText text)
            {
                lines = new SortList<LineSpan>();
                foreach (var line in text.Lines)
                    lines.Add(new LineSpan(line.LineNumber, line.Start, line.End + 2));
            }

            /// <summary>
            /// Converts absolute offsets to line and column pairs, with an empty file path.
            /// Example: lines "ab\r\n" (span 0..4) and "cd" (span 4..8): TextSpan 1..5 becomes
            /// start (0, 1) and end (1, 1).
            /// </summary>
            public FileLinePositionSpan GetLineSpan(TextSpan span)
            {
                var s = FindLineSpan(span.Start);
                var e = FindLineSpan(span.End);

                return new FileLinePositionSpan(
                    string.Empty,
                    new LinePosition(s.Line, span.Start - s.Start),
                    new LinePosition(e.Line, span.End - e.Start));
            }

            private LineSpan FindLineSpan(int position)
            {
                LineSpan key = new LineSpan(0, position, 0);

                // The key is the second argument because the comparer tests whether the second
                // span's Start lies inside the first span.
                if (spanComparer.Compare(lastSpan, key) == 0)
                    return lastSpan;

                if (lines.FindFirst(key, out int index, spanComparer))
                {
                    lastSpan = lines[index];
                    return lastSpan;
                }

                if (lines.Count > 0)
                {
                    lastSpan = lines[lines.Count - 1];
                    return lastSpan;
                }

                return new LineSpan(0, 0, int.MaxValue);
            }

            private struct LineSpan
            {
                public int Line;
                public int Start;
                public int End;

                public LineSpan(int line, int start, int end)
                {
                    Line = line;
                    Start = start;
                    End = end;
                }
            }

            /// <summary>
            /// Returns 0 when y.Start falls in x's range [Start, End); otherwise orders by Start.
            /// Text offsets are non-negative, so the subtraction cannot overflow.
            /// </summary>
            private class SpanComparer : IComparer<LineSpan>
            {
                public int Compare(LineSpan x, LineSpan y)
                {
                    if ((x.Start <= y.Start) && (x.End > y.Start))
                        return 0;
                    return x.Start - y.Start;
                }
            }
        }

        /// <summary>
        /// Orders ranges by file name (only when both are IFileRange), then by start line, start
        /// column, end line and end column; equal ranges compare as 0, which
        /// SortAndRemoveDuplicates uses to drop repeats.
        /// </summary>
        internal class ReferencesComparer : IComparer<IRange>
        {
            public int Compare(IRange? x, IRange? y)
            {
                int result = 0;
                var a = x as IFileRange;
                var b = y as IFileRange;

                if ((a != null) && (b != null))
                {
                    result = string.Compare(a.FileName, b.FileName);
                    if (result != 0)
                        return result;
                }

                // The null-forgiving dereference throws NullReferenceException if either range is
                // null.
                result = x!.StartPoint.Y - y!.StartPoint.Y;
                if (result == 0)
                    result = x.StartPoint.X - y.StartPoint.X;
                if (result == 0)
                    result = x.EndPoint.Y - y.EndPoint.Y;
                if (result == 0)
                    result = x.EndPoint.X - y.EndPoint.X;
                return result;
            }
        }

        /// <summary>
        /// Represents a parser that highlights C# or Visual Basic tokens,
        /// using Roslyn services.
        /// </summary>
        public class Tokenizer : IUpdate
        {
            /// <summary>
            /// False until Tokens or Symbols is assigned; RoslynParser.ParseText leaves colour data
            /// untouched until then.
            /// </summary>
            private bool initialized;
            /// <summary>
            /// Nesting count changed with Interlocked; while it is above zero, ReparseSyntax
            /// returns without doing anything.
            /// </summary>
            private int updateCount;

            private RoslynParser parser;

            /// <summary>
            /// Classification tokens, replaced as a whole by each reparse rather than edited.
            /// </summary>
            private TokenList tokens = new TokenList(0);
            /// <summary>
            /// A second layer painted over Tokens by ParseText.
            /// </summary>
            private TokenList symbols = new TokenList(0);

            public Tokenizer(RoslynParser parser)
            {
                this.parser = parser;
            }

            /// <summary>
            /// Represents a collection of the tokens,
            /// generated from the semantics of the C# or Visual Basic source code.
            /// </summary>
            public virtual TokenList Tokens
            {
                get
                {
                    return tokens;
                }

                // Assigning swaps the whole list, so a parse never edits the list the editor is
                // painting from.
                set
                {
                    tokens = value;
                    initialized = true;
                }
            }

            /// <summary>
            /// Represents a collection of the symbols,
            /// generated from the semantics of the C# or Visual Basic source code.
            /// </summary>
            public virtual TokenList Symbols
            {
                get
                {
                    return symbols;
                }

                set
                {
                    symbols = value;
                    initialized = true;
                }
            }

            public bool Initialized => initialized;

            public int UpdateCount => updateCount;

            /// <summary>
            /// Fills one line's colour data: each entry is reset to 0, then every token's columns
            /// are set to Style + 1, so 0 still means no style. Example: Style 2 at Start 4 with
            /// Length 3 on a 6-column line sets entries 4 and 5 to 3. End-of-line tokens reach
            /// int.MaxValue and are cut at the array length.
            /// </summary>
            public void ParseText(int line, ref StringItemInfo[] colorData)
            {
                // Clear
                for (int i = 0; i < colorData.Length; i++)
                {
                    colorData[i].Data = 0;
                    colorData[i].TextStyle = 0;
                }

                if (this.tokens is null)
                    return;

                // GetTokens with add false still pads the list up to this line with null entries.
                var tokens = this.tokens.GetTokens(line, false);

                if (tokens is not null)
                {
                    int len = colorData.Length;
                    foreach (var token in tokens)
                    {
                        for (int i = token.Start; i < Math.Min(len, token.Start + token.Length); i++)
                            colorData[i].Data = (byte)(token.Style + 1);
                    }
                }

                // Painted after Tokens, so a symbol token overrides the classification colour on
                // the same columns.
                if (symbols is not null)
                {
                    tokens = symbols.GetTokens(line, false);

                    if (tokens is not null)
                    {
                        int len = colorData.Length;
                        foreach (var token in tokens)
                        {
                            for (int i = token.Start; i < Math.Min(len, token.Start + token.Length); i++)
                                colorData[i].Data = (byte)(token.Style + 1);
                        }
                    }
                }
            }

            /// <summary>
            /// Synchronous reparse that blocks on Roslyn's tasks; it returns at once while another
            /// update, such as ParseSyntaxAsync, holds the counter.
            /// </summary>
            public void ReparseSyntax(Document document)
            {
                if (updateCount > 0)
                    return;

                BeginUpdate();
                try
                {
                    // Result blocks the calling thread until the text is available.
                    var text = document.GetTextAsync().Result;
                    if (text is null)
                        return;

                    var spans = Classifier.GetClassifiedSpansAsync(
                        document,
                        new TextSpan(0, text.Length),
                        CancellationToken.None).Result;

                    if (spans is null)
                        return;

                    var syntax = new TokenList(text.Lines.Count);

                    AddSyntaxTokens(syntax, new SpanResolver(text), spans);
                    Tokens = syntax;
                }
                finally
                {
                    // Runs even on the early returns above, so the update count always returns to
                    // its value before the call.
                    EndUpdate();
                }
            }

            /// <summary>
            /// Asynchronously converts the classified spans of the <see cref="SourceText" />
            /// into a list of line tokens.
            /// </summary>
            /// <param name="text">The <see cref="SourceText"/> instance (the source code).</param>
            /// <param name="spans">The collection of the <see cref="ClassifiedSpan"/> items.</param>
            /// <param name="cancellationToken">The cancellation token.</param>
            /// <returns>Token list.</returns>
            public virtual Task<TokenList> AsyncGetTokens(
                SourceText text,
                IEnumerable<ClassifiedSpan> spans,
                CancellationToken cancellationToken)
            {
                // The token only stops the work if it is cancelled before the task starts;
                // GetTokens itself does not check it.
                return Task.Run(
                    () =>
                    {
                        return GetTokens(text, spans);
                    },
                    cancellationToken);
            }

            /// <summary>
            /// Converts the classified spans of the <see cref="SourceText" /> into a list of line tokens.
            /// </summary>
            /// <param name="text">The <see cref="SourceText"/> instance (the source code).</param>
            /// <param name="spans">The collection of the <see cref="ClassifiedSpan"/> items.</param>
            /// <returns>Token list.</returns>
            public virtual TokenList GetTokens(
                SourceText text,
                IEnumerable<ClassifiedSpan> spans)
            {
                // Builds a new list without touching Tokens; the caller decides whether to publish
                // it.
                var result = new TokenList(text.Lines.Count);

                AddSyntaxTokens(result, new SpanResolver(text), spans);

                return result;
            }

            /// <summary>
            /// Each list is locked on itself while it is shifted; ParseText reads without taking
            /// these locks.
            /// </summary>
            public void PositionChanged(int x, int y, int deltaX, int deltaY, char ch)
            {
                if (tokens is not null)
                {
                    lock (tokens)
                    {
                        tokens.PositionChanged(x, y, deltaX, deltaY, ch);
                    }
                }

                if (symbols is not null)
                {
                    lock (symbols)
                    {
                        symbols.PositionChanged(x, y, deltaX, deltaY, ch);
                    }
                }
            }

            /// <summary>
            /// Paired with EndUpdate; EndUpdate calls Update when the count drops back to zero.
            /// </summary>
            public int BeginUpdate()
            {
                return Interlocked.Increment(ref updateCount);
            }

            public int EndUpdate()
            {
                int count = Interlocked.Decrement(ref updateCount);
                if (count == 0)
                    Update();
                return count;
            }

            /// <summary>
            /// Same counter as BeginUpdate, but EnableUpdate never calls Update.
            /// </summary>
            public int DisableUpdate()
            {
                return Interlocked.Increment(ref updateCount);
            }

            public int EnableUpdate()
            {
                return Interlocked.Decrement(ref updateCount);
            }

            /// <summary>
            /// Called by EndUpdate when the outermost update ends; it has no body in this class.
            /// </summary>
            public void Update()
            {
            }

            /// <summary>
            /// Maps a Roslyn classification name to a RoslynLexToken value; -1 tells AddSyntaxToken
            /// to skip the span.
            /// </summary>
            protected virtual int GetSyntaxToken(ClassifiedSpan span)
            {
                switch (span.ClassificationType)
                {
                    case ClassificationTypeNames.Comment:
                        return (int)RoslynLexToken.Comment;

                    case ClassificationTypeNames.Identifier:
                        return (int)RoslynLexToken.Identifier;

                    case ClassificationTypeNames.Keyword:
                        return (int)RoslynLexToken.Keyword;

                    case ClassificationTypeNames.NumericLiteral:
                        return (int)RoslynLexToken.Number;

                    case ClassificationTypeNames.PreprocessorKeyword:
                        return (int)RoslynLexToken.Directive;

                    // Preprocessor text is coloured as a string, not as a directive.
                    case ClassificationTypeNames.PreprocessorText:
                        return (int)RoslynLexToken.String;

                    case ClassificationTypeNames.Punctuation:
                        return (int)RoslynLexToken.Operator;

                    case ClassificationTypeNames.StringLiteral:
                    case ClassificationTypeNames.VerbatimStringLiteral:
                    case ClassificationTypeNames.Text:
                        return (int)RoslynLexToken.String;

                    case ClassificationTypeNames.XmlDocCommentAttributeName:
                    case ClassificationTypeNames.XmlDocCommentAttributeQuotes:
                    case ClassificationTypeNames.XmlDocCommentAttributeValue:
                    case ClassificationTypeNames.XmlDocCommentCDataSection:
                    case ClassificationTypeNames.XmlDocCommentComment:
                    case ClassificationTypeNames.XmlDocCommentDelimiter:
                    case ClassificationTypeNames.XmlDocCommentEntityReference:
                    case ClassificationTypeNames.XmlDocCommentName:
                    case ClassificationTypeNames.XmlDocCommentProcessingInstruction:

                    case ClassificationTypeNames.XmlLiteralAttributeName:
                    case ClassificationTypeNames.XmlLiteralAttributeQuotes:
                    case ClassificationTypeNames.XmlLiteralAttributeValue:
                    case ClassificationTypeNames.XmlLiteralCDataSection:
                    case ClassificationTypeNames.XmlLiteralComment:
                    case ClassificationTypeNames.XmlLiteralDelimiter:
                    case ClassificationTypeNames.XmlLiteralEmbeddedExpression:
                    case ClassificationTypeNames.XmlLiteralEntityReference:
                    case ClassificationTypeNames.XmlLiteralName:
                    case ClassificationTypeNames.XmlLiteralProcessingInstruction:
                    case ClassificationTypeNames.XmlLiteralText:
                        return (int)RoslynLexToken.Xml;

                    // Plain text inside documentation comments keeps the comment colour rather
                    // than the XML one.
                    case ClassificationTypeNames.XmlDocCommentText:
                        return (int)RoslynLexToken.Comment;

                    case ClassificationTypeNames.ClassName:
                    case ClassificationTypeNames.DelegateName:
                    case ClassificationTypeNames.EnumName:
                    case ClassificationTypeNames.InterfaceName:
                    case ClassificationTypeNames.ModuleName:
                    case ClassificationTypeNames.TypeParameterName:
                    case ClassificationTypeNames.StructName:
                        return (int)RoslynLexToken.TypeName;

                    case ClassificationTypeNames.ExcludedCode:
                        return (int)RoslynLexToken.ExcludedCode;

                    case ClassificationTypeNames.MethodName:
                    case ClassificationTypeNames.ExtensionMethodName:
                        return (int)RoslynLexToken.MethodName;

                    case ClassificationTypeNames.ControlKeyword:
                        return (int)RoslynLexToken.ControlKeyword;

                    // Roslyn reports StaticSymbol as an additive classification over a span that
                    // also has its own classification, so skipping it keeps that span's primary
                    // colour.
                    case ClassificationTypeNames.StaticSymbol:
                        return -1;

                    // WhiteSpace, LocalName, ...
                    default:
                        return (int)RoslynLexToken.Text;
                }
            }

            protected void AddSyntaxToken(
                TokenList tokens,
                FileLinePositionSpan linePosition,
                int style)
            {
                // Any single Roslyn token can span multiple lines
                for (int j = linePosition.StartLinePosition.Line;
                    j <= linePosition.EndLinePosition.Line; j++)
                {
                    // add is true, so the list for line j exists afterwards.
                    var line = tokens.GetTokens(j, true);

                    int start =
                        j == linePosition.StartLinePosition.Line
                        ? linePosition.StartLinePosition.Character : 0;
                    int end =
                        j == linePosition.EndLinePosition.Line
                        ? linePosition.EndLinePosition.Character : int.MaxValue;

                    // Skips empty pieces, such as a span that ends at column 0 of its last line.
                    if (end > start)
                        line!.Add(new LineToken(j, start, end - start, style));
                }
            }

            /// <summary>
            /// Style is computed once per span; a negative style adds nothing.
            /// </summary>
            protected virtual void AddSyntaxToken(
                TokenList tokens,
                SpanResolver resolver,
                ClassifiedSpan span)
            {
                int style = GetSyntaxToken(span);
                if (style >= 0)
                {
                    AddSyntaxToken(
                        tokens,
                        resolver.GetLineSpan(span.TextSpan),
                        style);
                }
            }

            /// <summary>
            /// Tokens are added in span order, and ParseText paints them in that order, so a later
            /// overlapping token wins.
            /// </summary>
            protected virtual void AddSyntaxTokens(
                TokenList tokens,
                SpanResolver resolver,
                IEnumerable<ClassifiedSpan> spans)
            {
                foreach (var span in spans)
                    AddSyntaxToken(tokens, resolver, span);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RoslynParser"/> class.
        /// </summary>
        /// <param name="roslynSolution">The instance of the <see cref="IRoslynSolution"/>.</param>
        public RoslynParser(IRoslynSolution roslynSolution)
        {
            // RoslynSolution is set before the tokenizer and text container are created.
            RoslynSolution = roslynSolution;
            // CreateTokenizer is virtual and is called here, so an override runs before any
            // derived constructor body.
            tokenizer = CreateTokenizer();
            SourceTextContainer = new RoslynTextContainer();
            Delimiters = ParserConsts.DefaultDelimiters.ToCharArray();
        }

        /// <summary>
        /// Represents a repository containing completion information
        /// regarding all documentation comments in the workspace.
        /// </summary>
        [Browsable(false)]
        public IRoslynRepository? Repository
        {
            // Null when there is no completion repository or it is not an IRoslynRepository; the
            // members that use Repository! then throw NullReferenceException.
            get
            {
                return CompletionRepository as IRoslynRepository;
            }
        }

        /// <summary>
        /// Represents a name of the workspace's project associated with this parser.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string? ProjectName
        {
            get
            {
                return projectName;
            }

            // Forwarded only when a repository exists; CreateRepository copies the name when it
            // builds one, so either order works.
            set
            {
                if (projectName != value)
                {
                    projectName = value;
                    if (HasCompletionRepository)
                        Repository!.ProjectName = value;
                }
            }
        }

        public override string? FileName
        {
            get => base.FileName;

            // Before the name changes, the document registered in the repository under the old
            // name is removed; setting the same name does nothing.
            set
            {
                if (base.FileName != value)
                {
                    if (HasCompletionRepository && (Repository!.DocumentId is not null))
                    {
                        Repository.RemoveDocument();
                    }

                    base.FileName = value;
                }
            }
        }

        /// <summary>
        /// Represents a string collection instance to save/load to/from the file.
        /// </summary>
        public override IStringList? Strings
        {
            get
            {
                return base.Strings;
            }

            // Only a different list instance is stored, and its text is then copied into
            // SourceTextContainer.
            set
            {
                if (!ReferenceEquals(base.Strings, value))
                {
                    base.Strings = value;
                    SetSourceText(value);
                }
            }
        }

        /// <summary>
        /// Represents an instance of the <see cref="RoslynTextContainer"/>
        /// associated with this parser.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RoslynTextContainer SourceTextContainer { get; set; }

        /// <summary>
        /// Gets or sets an instance of the <see cref="IRoslynSolution"/>.
        /// </summary>
        protected IRoslynSolution? RoslynSolution { get; set; }

        /// <summary>
        /// Sets and gets the <see cref="SourceText"/> content.
        /// </summary>
        [Obsolete]
        protected SourceText? SourceText
        {
            // Reads and writes go to SourceTextContainer; a null value writes empty text.
            get
            {
                return SourceTextContainer.CurrentText;
            }

            set
            {
                SourceTextContainer.UpdateText(value is not null ? value.ToString() : string.Empty);
            }
        }

        /// <inheritdoc/>
        public override void Prepare(string fileName, IStringList lines, ISyntaxTree syntaxTree, bool useThread,
            PrepareReason reason = default)
        {
            // Once the base has stored the lines, their text is copied into SourceTextContainer so
            // the next UpdateDocument sees it.
            base.Prepare(fileName, lines, syntaxTree, useThread, reason);
            SetSourceText(lines);
        }

        /// <inheritdoc/>
        public override bool IsCodeCompletionChar(char ch, byte style, ref int interval)
        {
            // When the base accepts the character, the listed completion kinds get the default
            // completion delay. Example: '.' maps to ExtendedMembers, so interval becomes
            // ParserConsts.DefaultCodeCompletionDelay.
            bool result = base.IsCodeCompletionChar(ch, style, ref interval);
            if (result)
            {
                switch (GetCompletionType(ch))
                {
                    case CodeCompletionType.Types:
                    case CodeCompletionType.Events:
                    case CodeCompletionType.ExtendedMembers:
                    case CodeCompletionType.XmlComment:
                    case CodeCompletionType.Generics:
                        interval = ParserConsts.DefaultCodeCompletionDelay;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Does the code completion.
        /// </summary>
        /// <param name="position">The position inside the text.</param>
        /// <param name="e">The <see cref="CodeCompletionArgs"/> instance.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="async"><c>true</c> to run completion asynchronously; otherwise, <c>false</c>.</param>
        public async void DoCodeCompletion(
            Point position,
            CodeCompletionArgs e,
            CancellationToken cancellationToken,
            bool async)
        {
            // Sets the completion kind, optionally refreshes the Roslyn document, asks the
            // repository to fill e, then adjusts how the list is shown for that kind and raises
            // Notify when there is something to show. Cancellation at any stage ends it quietly.
            try
            {
                e.CompletionType = GetCompletionType(e);

                if (e.CompletionType == CodeCompletionType.None)
                    return;

                // Compared after completion to see whether the repository moved the start
                // position.
                var savedStartPos = e.StartPosition;

                if (async)
                {
                    try
                    {
                        // Task.Run with an async delegate waits for the inner task too, so the
                        // document refresh finishes before the repository is queried.
                        await Task.Run(() =>
                        {
                            return TryCodeCompletion(position, e, cancellationToken);
                        });

                        cancellationToken.ThrowIfCancellationRequested();
                        await Repository!.CodeCompletionAsync(position, e, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
                else
                {
                    try
                    {
                        // Wait with the token throws OperationCanceledException when the token is
                        // cancelled, which the catch below absorbs.
                        TryCodeCompletion(position, e, cancellationToken).Wait(cancellationToken);
                        Repository!.CodeCompletionAsync(position, e, cancellationToken).Wait(cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }

                switch (e.CompletionType)
                {
                    case CodeCompletionType.Snippets:
                        e.Provider = CodeSnippets;
                        e.Interval = 0;
                        break;

                    case CodeCompletionType.Keywords:
                        e.Interval = 0;
                        break;

                    case CodeCompletionType.Types:
                    case CodeCompletionType.ExtendedMembers:
                        // Types and member lists show descriptions but hide result types and
                        // qualifiers.
                        if (e.Provider is IListMembers members)
                        {
                            members.ShowDescriptions = true;
                            members.ShowResults = false;
                            members.ShowQualifiers = false;

                            if (e.CompletionType == CodeCompletionType.Types &&
                                !string.IsNullOrEmpty(e.CompletionName))
                            {
                                int index = 0;
                                // The matching entry is selected only when the list already had a
                                // selection or the repository moved the start position.
                                if ((members.Count > 0) && FindMember(e.CompletionName, members, out index))
                                {
                                    if ((members.SelIndex >= 0) || !e.StartPosition.Equals(savedStartPos))
                                    {
                                        e.SelIndex = index;
                                    }
                                }
                            }
                        }

                        e.Interval = 0;
                        break;

                    case CodeCompletionType.XmlComment:
                        if (e.Provider is IListMembers xmlMembers)
                        {
                            xmlMembers.ShowParams = true;
                            xmlMembers.ShowQualifiers = false;
                        }

                        break;

                    default:
                        // Every kind not listed above, such as Generics, uses the default
                        // completion delay.
                        e.Interval = SyntaxConsts.DefaultCompletionDelay;
                        break;
                }

                // NeedShow is set only when the provider has at least one item.
                e.NeedShow = (e.Provider is not null) && (e.Provider.Count > 0);
                if (e.NeedShow && e.Notify)
                    Notify(e);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <inheritdoc/>
        public override int ParseText(int state, int line, string str, ref StringItemInfo[] colorData)
        {
            // Colours come entirely from the tokenizer, and the line state is returned unchanged
            // because this parser keeps no state between lines.
            if (tokenizer.Initialized)
                tokenizer.ParseText(line, ref colorData);
            return state;
        }

        /// <inheritdoc/>
        public override ICodeCompletionRepository? CreateRepository()
        {
            // The new repository gets the current ProjectName, because the ProjectName setter only
            // forwards to an existing repository.
            var result = new Parsers.Roslyn.CodeCompletion.RoslynRepository(this, RoslynSolution, true);
            result.ProjectName = ProjectName;
            return result;
        }

        /// <summary>
        /// Calls Roslyn parser to classify all document tokens asynchronously.
        /// </summary>
        /// <param name="document">The instance of the <see cref="Document"/>.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task to wait for.</returns>
        public virtual async Task ParseSyntaxAsync(
            Document document,
            CancellationToken cancellationToken)
        {
            // Classifies the whole document and publishes new Tokens unless the run is cancelled.
            // The BeginUpdate/EndUpdate bracket makes Tokenizer.ReparseSyntax return at once while
            // this runs.
            var text = await document.GetTextAsync(cancellationToken).ConfigureAwait(false);
            if (text is null)
                return;

            cancellationToken.ThrowIfCancellationRequested();
            tokenizer.BeginUpdate();
            try
            {
                var spans = await Classifier.GetClassifiedSpansAsync(
                    document,
                    new TextSpan(0, text.Length),
                    cancellationToken).ConfigureAwait(false);

                if (spans is null)
                    return;

                var syntax = await tokenizer.AsyncGetTokens(text, spans, cancellationToken)
                    .ConfigureAwait(false);

                // Checked again after conversion so a cancelled run never replaces colours
                // published by a newer run.
                cancellationToken.ThrowIfCancellationRequested();
                tokenizer.Tokens = syntax;
            }
            finally
            {
                tokenizer.EndUpdate();
            }
        }

        /// <summary>
        /// Starts asynchronous task to parse semantics of the C# or Visual Basic file.
        /// </summary>
        /// <param name="document">The instance of the <see cref="Document"/>.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task to wait for.</returns>
        public virtual async Task ParseSemanticAsync(
            Document document,
            CancellationToken cancellationToken)
        {
            // Nothing runs, not even the error refresh, unless outlining, structure guides or
            // dividers are wanted.
            bool dividers = SupportsContentDividers();

            if (((Options & SyntaxOptions.HandleOutlining) == 0) &&
                ((Options & SyntaxOptions.HandleStruct) == 0) && !dividers)
            {
                return;
            }

            var text = await document.GetTextAsync(cancellationToken).ConfigureAwait(false);
            if (text is null)
                return;

            cancellationToken.ThrowIfCancellationRequested();
            // Runs two branches in parallel: one builds outline, divider and guide-line caches
            // from the syntax tree on three further tasks, each under its own lock, and the other
            // refreshes the cached diagnostics.
            await Task.WhenAll(
                Task.Run(
                    async () =>
                    {
                        if (((Options & SyntaxOptions.HandleOutlining) != 0) ||
                                ((Options & SyntaxOptions.HandleStruct) != 0) || dividers)
                        {
                            var tree = await document.GetSyntaxTreeAsync(cancellationToken)
                            .ConfigureAwait(false);
                            if (tree is null)
                                return;

                            cancellationToken.ThrowIfCancellationRequested();
                            await Task.WhenAll(
                                Task.Run(
                                    () =>
                                    {
                                        DoOutline(text, tree);
                                    }),
                                Task.Run(
                                    () =>
                                    {
                                        DoProcessDividers(text, dividers, tree);
                                    }),
                                Task.Run(
                                    () =>
                                    {
                                        DoProcessGuideLines(text, tree);
                                    }));
                        }
                        },
                    cancellationToken),
                Task.Run(
                    () =>
                    {
                        return DoGetSyntaxErrors(document, text, cancellationToken);
                    },
                    cancellationToken)).ConfigureAwait(false);
        }

        /// <summary>
        /// The three arguments are not used; the current text is pushed into Roslyn and a
        /// background parse starts, returning before it finishes.
        /// </summary>
        public override void ReparseText(bool useThread, int first, int last)
        {
            var document = UpdateDocument();
            if (document is null)
                return;

            ReparseTextAsync(document);
        }

        public override void ReparseText()
        {
            ReparseText(false, 0, int.MaxValue);
        }

        /// <summary>
        /// Reparse text and all associated features.
        /// </summary>
        /// <param name="withSemantic">If set to false will not process semantic info.</param>
        public void ForceReparseText(bool withSemantic = true)
        {
            // Blocks until syntax and, when asked, semantic parsing end. It does not cancel a
            // parse started by ReparseTextAsync.
            var document = UpdateDocument();
            if (document is null)
                return;

            ParseSyntaxAsync(document, CancellationToken.None).Wait();
            if (withSemantic)
                ParseSemanticAsync(document, CancellationToken.None).Wait();

            if ((Options & SyntaxOptions.HandleAsync) != 0)
                Notify(new SyntaxParserEventArgs(true, withSemantic, 0, int.MaxValue));
        }

        public override void StopParsing()
        {
            // Cancels running parse, reference and completion work and drops the error, outline
            // and guide-line caches; the divider cache is kept.
            base.StopParsing();

            parseTokenSource?.Cancel();
            parseTokenSource = null;

            lock (cachedErrorsSync)
            {
                cachedErrors = null;
            }

            lock (cachedOutlineRangesSync)
            {
                cachedOutlineRanges = null;
            }

            lock (cachedGuideLinesSync)
            {
                cachedGuideLines = null;
            }

            referenceTokenSource?.Cancel();
            referenceTokenSource = null;

            completionTokenSource?.Cancel();
            completionTokenSource = null;
        }

        /// <inheritdoc/>
        public override void ReparseText(bool useThread)
        {
            // StopParseException is swallowed only on the threaded path; otherwise it reaches the
            // caller.
            if (useThread)
            {
                try
                {
                   ReparseText();
                }
                catch (StopParseException)
                {
                }
            }
            else
                ReparseText();
        }

        public override void OnTextChanged(ITextUndo? operation)
        {
            // The container keeps CurrentText in step with the editor, and UpdateDocument reads
            // it.
            SourceTextContainer.OnTextChanged(this, operation);
        }

        /// <inheritdoc/>
        public override object? FindDeclaration(string text, Point position)
        {
            // The text argument is not used; the result is the Roslyn symbol at the position, or
            // null.
            return Repository!.FindDeclaration(Repository.Model, position, true);
        }

        /// <summary>
        ///  Finds declaration for the element in the specified position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns>Range to jump (the location of the declaration).</returns>
        public virtual SymbolLocation? FindDeclaration(Point position)
        {
            // Uses the symbol's first location in a source file; a symbol found only in metadata
            // yields null. The GetTextAsync().Result call blocks while the text is loaded.
            SymbolLocation result = new SymbolLocation();
            var symbol = Repository!.FindDeclaration(Repository.Model, position, true);

            if (symbol is not null)
            {
                result.Symbol = symbol;
                foreach (var location in symbol.Locations)
                {
                    if (location.Kind == LocationKind.SourceFile)
                    {
                        SourceText st = location.SourceTree!.GetTextAsync().Result;
                        Point pt = Repository.GetPositionFromPos(st, location.SourceSpan.Start);

                        result.FileName = location.SourceTree!.FilePath;
                        result.Column = pt.X;
                        result.Line = pt.Y;

                        return result;
                    }
                }
            }

            return null;
        }

        /// <inheritdoc/>
        public override int FindReferences(Point position, IRangeList references, bool allDocuments = false)
        {
            // Blocks until the search ends; results are appended without clearing, so the returned
            // count includes entries already in the list.
            var results = AsyncFindReferences(position, CancellationToken.None, allDocuments).Result;
            if (results is not null)
            {
                foreach (var rng in results)
                    references.Add(rng);
            }

            return references.Count;
        }

        /// <summary>
        /// Finds the list of implementations of the source code elements in the specified position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="references">The list of all implementations: updated by this method.</param>
        /// <param name="allDocuments">if set to <c>true</c> [all documents].</param>
        /// <returns>The number of implementations found.</returns>
        public virtual int FindImplementations(Point position, IRangeList references, bool allDocuments = true)
        {
            // Same as FindReferences, but allDocuments defaults to true here and the symbol's own
            // declaration is not added.
            var results = AsyncFindImplementations(position, CancellationToken.None, allDocuments).Result;
            if (results is not null)
            {
                foreach (var rng in results)
                    references.Add(rng);
            }

            return references.Count;
        }

        /// <inheritdoc/>
        public override async void FindReferences(Point position)
        {
            // Searches only the current document and raises a highlight event unless a newer call
            // cancelled this one.
            if (referenceTokenSource is not null)
                referenceTokenSource.Cancel();
            referenceTokenSource = new CancellationTokenSource();
            var cancellationToken = referenceTokenSource.Token;
            try
            {
                var references = await Task.Run(() =>
                {
                    return AsyncFindReferences(position, cancellationToken, false);
                }, cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                    return;

                if (references is not null)
                    Notify(new HighlightReferencesEventArgs(references));
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <inheritdoc/>
        public override int GetContentDividers(IList<int> dividers)
        {
            // The output list is cleared even when there is no cache, so a missing cache gives an
            // empty list.
            lock (cachedDividersSync)
            {
                dividers.Clear();
                if (cachedDividers is not null)
                {
                    foreach (int p in cachedDividers)
                        dividers.Add(p);
                    return dividers.Count;
                }
            }

            return 0;
        }

        /// <inheritdoc/>
        public override IRange? GetRangeAt(Point position)
        {
            return Repository!.GetRangeAt(position);
        }

        /// <inheritdoc/>
        public override IRange? GetActiveStatementAt(Point position)
        {
            return Repository!.GetBreakpointStatementAtPosition(position);
        }

        /// <inheritdoc/>
        public override IRange? GetRangeAt(Point position, IList<IRange> ranges)
        {
            return Repository!.GetRangeAt(position, ranges);
        }

        /// <inheritdoc/>
        public override int Outline(IList<IRange> ranges)
        {
            // Unlike GetContentDividers, a missing cache leaves the caller's list as it was.
            lock (cachedOutlineRangesSync)
            {
                if (cachedOutlineRanges is not null)
                {
                    ranges.Clear();
                    foreach (var rng in cachedOutlineRanges)
                        ranges.Add(rng);
                    return ranges.Count;
                }
            }

            return 0;
        }

        /// <inheritdoc/>
        public override void ResetOptions()
        {
            // ShouldSerializeOptions compares against this same value.
            Options = ParserConsts.DefaultSyntaxOptions | SyntaxOptions.HandleStruct;
        }

        /// <inheritdoc/>
        public override CodeCompletionType GetCompletionType(char ch)
        {
            // '.' asks for members, '(' and ',' give XmlComment, '<' gives Generics; any other
            // character in CodeCompletionChars also asks for members, and everything else goes to
            // the base class.
            switch (ch)
            {
                case '.':
                    return CodeCompletionType.ExtendedMembers;

                case '(':
                case ',':
                    return CodeCompletionType.XmlComment;

                case '<':
                    return CodeCompletionType.Generics;

                default:
                    if (Array.IndexOf(CodeCompletionChars, ch) >= 0)
                        return CodeCompletionType.ExtendedMembers;
                    return base.GetCompletionType(ch);
            }
        }

        /// <inheritdoc/>
        public override void CodeCompletion(
            string? text, StringItemInfo[] textData, Point position, CodeCompletionArgs e)
        {
            // text and textData are not used; the position and e carry everything DoCodeCompletion
            // needs.
            if (completionTokenSource is not null)
            {
                completionTokenSource.Cancel();
            }

            completionTokenSource = new CancellationTokenSource();
            DoCodeCompletion(position, e, completionTokenSource.Token, e.AllowAsync);
        }

        /// <inheritdoc/>
        public override int GetSyntaxErrors(IList<ISyntaxError> errors)
        {
            // Uses the cache when present; otherwise it computes diagnostics synchronously from
            // the repository's model, appending to errors without clearing them.
            lock (cachedErrorsSync)
            {
                if (cachedErrors is not null)
                {
                    errors.Clear();
                    foreach (var error in cachedErrors)
                        errors.Add(error);
                    return errors.Count;
                }
            }

            if (!Repository!.GetModel(out SemanticModel model, out SyntaxTree tree))
                return 0;

            GetSyntaxErrorsInternal(
                model, new SpanResolver(tree.GetText()), errors);
            return errors.Count;
        }

        /// <inheritdoc/>
        public override bool SmartFormat(ref Point pos, bool useSpaces, int spacesInTab, ITextUndoList operations,
            string key)
        {
            // The document is synced first so formatting works on the current text; key is not
            // used.
            UpdateDocument();
            return Repository!.SmartFormat(ref pos, useSpaces, spacesInTab, operations);
        }

        /// <inheritdoc/>
        public override bool SmartFormat(
            ref Point start, ref Point end,
            bool useSpaces, int spacesInTab, bool extended, ITextUndoList operations)
        {
            UpdateDocument();
            return Repository!.SmartFormat(ref start, ref end, useSpaces, spacesInTab, extended, operations);
        }

        /// <inheritdoc/>
        public override string GetSmartIndentString(int index, bool autoIndent, bool useSpaces, int spacesInTab)
        {
            UpdateDocument();
            return Repository!.GetSmartIndent(index, autoIndent, useSpaces, spacesInTab);
        }

        /// <inheritdoc/>
        public override bool ProcessAutoComplete(string text, Point position, out string? code)
        {
            // When the line starts with the documentation comment prefix, pressing Enter continues
            // it on a new line unless the caret sits right after a trailing prefix with a blank
            // next line and no comment two lines down; that case and all others go to the
            // repository.
            var startComment = Repository!.GetXmlComment();
            if (startComment != string.Empty)
            {
                if (IsCommentStartAt(text, startComment) &&
                    (!IsCommentEndAt(text, startComment, position.X) ||
                    ((Strings is not null) && ((position.Y + 1 < Strings.Count) &&
                    !string.IsNullOrWhiteSpace(Strings[position.Y + 1]))) ||
                    ((Strings is not null) && (position.Y + 2 < Strings.Count) &&
                    (IsCommentStartAt(Strings[position.Y + 2], startComment)))))
                {
                    // The continuation is a line break, the prefix and one space.
                    code = "\r\n" + startComment + " ";
                    return true;
                }
            }

            return Repository.ProcessAutoComplete(text, position, out code);
        }

        /// <inheritdoc/>
        public override bool ProcessSnippetBody(string text, Point position, out string code)
        {
            return Repository!.ProcessSnippetBody(text, position, out code);
        }

        /// <inheritdoc/>
        public override void PositionChanged(int x, int y, int deltaX, int deltaY)
        {
            // The character now at (x, y) decides whether a token just before the edit grows with
            // it; GetCurrentChar returns '\0' off the text.
            base.PositionChanged(x, y, deltaX, deltaY);
            tokenizer.PositionChanged(x, y, deltaX, deltaY, GetCurrentChar(x, y));
        }

        /// <inheritdoc/>
        public override bool SupportsAsyncParsing()
        {
            return true;
        }

        /// <inheritdoc/>
        public override bool SupportsTextChanges()
        {
            return true;
        }

        /// <inheritdoc/>
        public override void ResetParseInterval()
        {
            ParseInterval = ParserConsts.DefaultSyntaxInterval;
        }

        /// <inheritdoc/>
        public override bool ShouldSerializeParseInterval()
        {
            return ParseInterval != ParserConsts.DefaultSyntaxInterval;
        }

        /// <inheritdoc/>
        public override bool LoadFile(string fileName, Encoding encoding)
        {
            // FileName is set before the base loads, so the old name's document is removed first.
            FileName = fileName;
            return base.LoadFile(fileName, encoding);
        }

        /// <inheritdoc/>
        public override bool ShouldSerializeOptions()
        {
            // The serialization default includes HandleStruct, as ResetOptions does.
            return Options != (ParserConsts.DefaultSyntaxOptions | SyntaxOptions.HandleStruct);
        }

        /// <inheritdoc/>
        public override int GetStructureGuideLines(IList<IRange> guideLines)
        {
            // Cleared first, so a missing cache returns 0 and an empty list.
            guideLines.Clear();
            lock (cachedGuideLinesSync)
            {
                if (cachedGuideLines is not null)
                    cachedGuideLines.GetRanges(guideLines);
            }

            return guideLines.Count;
        }

        /// <summary>
        /// Called after file is loaded.
        /// Performs additional initialization.
        /// </summary>
        protected override void AfterLoad()
        {
            // The loaded lines are copied into SourceTextContainer before the base class finishes
            // loading.
            SetSourceText(Strings);
            base.AfterLoad();
        }

        /// <summary>
        /// Determines if the specified text contains comment start characters.
        /// </summary>
        /// <param name="text">The text to check.</param>
        /// <param name="comment">The comment string to search in text.</param>
        /// <returns><c>true</c> if text contains comment start characters; otherwise, <c>false</c>.</returns>
        protected virtual bool IsCommentStartAt(string text, string comment)
        {
            // Leading whitespace is ignored, so an indented comment still counts.
            return text.TrimStart().StartsWith(comment);
        }

        /// <summary>
        /// Determines if the specified text at the specified position have comment end chars.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="comment">The comment start string.</param>
        /// <param name="position">The position.</param>
        /// <returns><c>true</c> if text at the position have comment end chars; otherwise, <c>false</c>.</returns>
        protected virtual bool IsCommentEndAt(string text, string comment, int position)
        {
            // The caret must be at the trimmed end or one column past it. Example: text "  xx "
            // with comment "xx" trims to length 4, so positions 4 and 5 return true.
            string txt = text.TrimEnd();
            return ((position == txt.Length) || (position == txt.Length + 1)) &&
                txt.EndsWith(comment);
        }

        /// <summary>
        /// Collects the symbol's declaration locations and then every found reference, then sorts
        /// and deduplicates them. Missing model or tree gives an empty list; cancellation gives
        /// null.
        /// </summary>
        protected virtual async Task<IRangeList?> AsyncFindReferences(
            Point position,
            CancellationToken cancellationToken,
            bool allDocuments)
        {
            try
            {
                IRangeList references = new RangeList();
                var model = Repository!.Model;
                if (model is null)
                    return references;

                cancellationToken.ThrowIfCancellationRequested();
                var tree = model.SyntaxTree;
                if (tree is null)
                    return references;

                var symbol = Repository.FindDeclaration(model, position, true);
                if (symbol is not null)
                {
                    // The declaration is added first so it is listed even when the reference
                    // search returns nothing for it.
                    AddSymbolReferences(references, ImmutableArray<ISymbol>.Empty.Add(symbol), tree, allDocuments);

                    var symbols = await Repository.FindReferences(symbol, cancellationToken, allDocuments)
                        .ConfigureAwait(false);

                    cancellationToken.ThrowIfCancellationRequested();

                    AddSymbolReferences(references, symbols, tree, allDocuments);
                }

                SortAndRemoveDuplicates(references);
                return references;
            }
            catch (OperationCanceledException)
            {
            }

            return null;
        }

        /// <summary>
        /// Like AsyncFindReferences, but it lists only implementations, without the declaration
        /// itself.
        /// </summary>
        protected virtual async Task<IRangeList?> AsyncFindImplementations(
            Point position,
            CancellationToken cancellationToken,
            bool allDocuments)
        {
            try
            {
                IRangeList references = new RangeList();
                var model = Repository!.Model;
                if (model is null)
                    return references;

                cancellationToken.ThrowIfCancellationRequested();
                var tree = model.SyntaxTree;
                if (tree is null)
                    return references;

                var symbol = Repository.FindDeclaration(model, position, true);
                if (symbol is not null)
                {
                    var symbols = await Repository.FindImplementations(symbol, cancellationToken)
                        .ConfigureAwait(false);

                    cancellationToken.ThrowIfCancellationRequested();

                    AddSymbolReferences(references, symbols, tree, allDocuments);
                }

                SortAndRemoveDuplicates(references);
                return references;
            }
            catch (OperationCanceledException)
            {
            }

            return null;
        }

        /// <summary>
        /// Runs syntax then semantic parsing on the pool, notifying after each when HandleAsync is
        /// set, and calls OnTextParsed at the end unless this run was cancelled.
        /// </summary>
        protected async void ReparseTextAsync(Document document)
        {
            // The earlier parse is cancelled first, so it cannot finish last and put stale
            // colours back.
            parseTokenSource?.Cancel();
            parseTokenSource = new CancellationTokenSource();
            var cancellationToken = parseTokenSource.Token;
            try
            {
                await Task.Run(() =>
                {
                    return ParseSyntaxAsync(document, cancellationToken);
                });

                // The syntax notification is sent before the cancellation check, so a cancelled
                // run can still report its colours.
                if ((Options & SyntaxOptions.HandleAsync) != 0)
                    Notify(new SyntaxParserEventArgs(false, true, 0, int.MaxValue));

                if (cancellationToken.IsCancellationRequested)
                    return;

                await Task.Run(() =>
                {
                    return ParseSemanticAsync(document, cancellationToken);
                });

                if (cancellationToken.IsCancellationRequested)
                    return;

                if ((Options & SyntaxOptions.HandleAsync) != 0)
                    Notify(new SyntaxParserEventArgs(true, true, 0, int.MaxValue));

                OnTextParsed();
            }
            catch (OperationCanceledException)
            {
            }
        }


        protected virtual void SetSourceText(string? text)
        {
            SourceTextContainer.UpdateText(text);
        }

        protected virtual void SetSourceText(IStringList? lines)
        {
            // Null lines are written as empty text.
            SetSourceText(lines is not null ? lines.Text : string.Empty);
        }

        /// <summary>
        /// Creates the tokenizer instance.
        /// </summary>
        /// <returns>The instance of the <see cref="Tokenizer"/>.</returns>
        protected virtual Tokenizer CreateTokenizer()
        {
            return new Tokenizer(this);
        }

        /// <inheritdoc/>
        protected override void InitLexer()
        {
            // The six extra styles follow the order of RoslynLexToken values 12 to 17, TypeName
            // through ExcludedCode.
            base.InitLexer();

            InitDefaultStyles();

            AddStyle("Types", ParserConsts.DefaultTypeForeColor);
            AddStyle("Warnings", ParserConsts.DefaultWarningsForeColor);
            AddStyle("XmlParams", ParserConsts.DefaultXmlParamsForeColor);
            AddStyle("Methods", ParserConsts.DefaultMethodForeColor);
            AddStyle("ControlKeyword", ParserConsts.DefaultControlKeywordForeColor);
            AddStyle("ExcludedCode", ParserConsts.DefaultExcludedCodeForeColor);
        }

        protected virtual void GetSyntaxErrorsInternal
            (SemanticModel model, SpanResolver resolver, IList<ISyntaxError> errors)
        {
            // Diagnostics are capped at ParserConsts.MaxDiagnosticCount when that is positive;
            // zero or less keeps them all.
            IEnumerable<Diagnostic> items = model.GetDiagnostics();

            if (ParserConsts.MaxDiagnosticCount > 0)
                items = items.Take(ParserConsts.MaxDiagnosticCount);

            foreach (var diag in items)
            {
                var pos = resolver.GetLineSpan(diag.Location.SourceSpan);
                // Point takes column then line. The diagnostic message is used for both text
                // fields and the diagnostic Id is kept as the code.
                var err = new SyntaxError(
                    new Point(
                        pos.StartLinePosition.Character,
                        pos.StartLinePosition.Line),
                        diag.GetMessage(),
                        diag.GetMessage(),
                        diag.Id);
                err.Range.EndPoint = new Point(
                    pos.EndLinePosition.Character,
                    pos.EndLinePosition.Line);

                // A severity not matched here leaves ErrorType at the SyntaxError default.
                switch (diag.Severity)
                {
                    case DiagnosticSeverity.Error:
                        err.ErrorType = SyntaxErrorType.Error;
                        break;

                    case DiagnosticSeverity.Warning:
                        err.ErrorType = SyntaxErrorType.Warning;
                        break;

                    case DiagnosticSeverity.Info:
                        err.ErrorType = SyntaxErrorType.Information;
                        break;

                    case DiagnosticSeverity.Hidden:
                        err.ErrorType = SyntaxErrorType.Hidden;
                        break;
                }

                errors.Add(err);
            }
        }

        protected virtual void OutlineInternal
            (SyntaxTree tree, SourceText text, IList<IRange> ranges)
        {
            // Regions are collected before node ranges; OutlineRegions has no body in this class.
            OutlineRegions(ranges, new SpanResolver(text), tree.GetRoot(), 0);
            OutlineNodes(ranges, new SpanResolver(text), tree.GetRoot(), 0);
        }

        protected virtual void ProcessDividersInternal
            (SyntaxTree tree, SourceText text, IList<int> dividers)
        {
            ProcessDividers(dividers, new SpanResolver(text), tree.GetRoot());
        }

        protected virtual void ProcessGuideLinesInternal
            (SyntaxTree tree, SourceText text, IList<IRange> guideLines)
        {
            ProcessGuideLines(guideLines, new SpanResolver(text), tree.GetRoot());
        }

        /// <summary>
        /// Has no body in this class, so dividers stay empty unless a subclass fills them.
        /// </summary>
        protected virtual void ProcessDividers(IList<int> dividers, SpanResolver resolver, SyntaxNode node)
        {
        }

        /// <summary>
        /// Depth-first walk over all syntax nodes; the repository decides which nodes get a guide
        /// line.
        /// </summary>
        protected virtual void ProcessGuideLines(IList<IRange> ranges, SpanResolver resolver, SyntaxNode? node)
        {
            if (node is null)
                return;

            if (Repository!.IsStructureGuideNode(node, out TextSpan span))
            {
                var lp = resolver.GetLineSpan(span);
                ranges.Add(new Common.Range(
                    new Point(lp.StartLinePosition.Character, lp.StartLinePosition.Line),
                    new Point(lp.EndLinePosition.Character, lp.EndLinePosition.Line)));
            }

            foreach (var child in node.ChildNodes())
            {
                ProcessGuideLines(ranges, resolver, child);
            }
        }

        /// <summary>
        /// Has no body in this class; OutlineInternal calls it before OutlineNodes.
        /// </summary>
        protected virtual void OutlineRegions(IList<IRange> ranges, SpanResolver resolver, SyntaxNode? node, int level)
        {
        }

        /// <summary>
        /// Walks nodes and tokens depth first. Collapsible leading or trailing trivia blocks become
        /// ranges only when they cover more than one line; collapsible nodes always become ranges,
        /// and their children get level + 1.
        /// </summary>
        protected virtual void OutlineNodes
            (IList<IRange> ranges, SpanResolver resolver, SyntaxNodeOrToken nodeOrToken, int level)
        {
            if (nodeOrToken == default)
                return;

            if (nodeOrToken.IsToken)
            {
                var token = nodeOrToken.AsToken();
                if (Repository!.IsCollapsible(token.LeadingTrivia, out string title, out TextSpan span))
                {
                    var lp = resolver.GetLineSpan(span);
                    if (lp.EndLinePosition.Line > lp.StartLinePosition.Line)
                    {
                        // A span ending at column 0 stops right after a line break; dropping its
                        // last character moves the end back onto the previous line.
                        if (lp.EndLinePosition.Character == 0)
                        {
                            lp = resolver.GetLineSpan(
                                new TextSpan(span.Start, span.Length - 1));
                        }

                        ranges.Add(new OutlineRange(
                            new Point(lp.StartLinePosition.Character, lp.StartLinePosition.Line),
                            new Point(lp.EndLinePosition.Character, lp.EndLinePosition.Line),
                            level,
                            title));
                    }
                }

                if (Repository.IsCollapsible(token.TrailingTrivia, out title, out span))
                {
                    var lp = resolver.GetLineSpan(span);
                    if (lp.EndLinePosition.Line > lp.StartLinePosition.Line)
                    {
                        if (lp.EndLinePosition.Character == 0)
                        {
                            lp = resolver.GetLineSpan(
                                new TextSpan(span.Start, span.Length - 1));
                        }

                        ranges.Add(new OutlineRange(
                            new Point(lp.StartLinePosition.Character, lp.StartLinePosition.Line),
                            new Point(lp.EndLinePosition.Character, lp.EndLinePosition.Line),
                            level,
                            title));
                    }
                }
            }

            if (nodeOrToken.IsNode &&
                Repository!.IsCollapsible(
                    nodeOrToken.AsNode(), out string nodeTitle, out TextSpan nodeSpan, (Options & SyntaxOptions.HandleEmbedded) != 0))
            {
                var lp = resolver.GetLineSpan(nodeSpan);
                ranges.Add(new OutlineRange(
                    new Point(lp.StartLinePosition.Character, lp.StartLinePosition.Line),
                    new Point(lp.EndLinePosition.Character, lp.EndLinePosition.Line),
                    level,
                    nodeTitle));
                // Only nodes that produced a range raise the nesting level seen by their children.
                level++;
            }

            foreach (var child in nodeOrToken.ChildNodesAndTokens())
            {
                OutlineNodes(ranges, resolver, child, level);
            }
        }

        /// <summary>
        /// Pushes CurrentText into the repository, replacing the existing document or adding one
        /// under FileName the first time, and returns the repository's document.
        /// </summary>
        protected Document? UpdateDocument()
        {
            if (updateInProgress)
                return Repository!.Document;

            updateInProgress = true;
            try
            {
                if (Repository!.DocumentId is not null)
                    Repository.ReplaceDocument(Repository.DocumentId, SourceTextContainer.CurrentText);
                else
                    Repository.DocumentId = Repository.AddDocument(FileName!, SourceTextContainer.CurrentText);
            }
            finally
            {
                updateInProgress = false;
            }

            return Repository.Document;
        }

        /// <summary>
        /// Synchronous colour refresh that skips work while an async syntax parse holds the
        /// tokenizer's update counter.
        /// </summary>
        protected void ReparseSyntax()
        {
            var document = UpdateDocument();
            if (document is not null)
                tokenizer.ReparseSyntax(document);
        }

        /// <summary>
        /// Gets current character of the source text located at the specified x and y location.
        /// </summary>
        /// <param name="x">The x coordinate on the text.</param>
        /// <param name="y">The y.</param>
        /// <returns>The instance of the character.</returns>
        protected char GetCurrentChar(int x, int y)
        {
            // Returns '\0' for any coordinate outside Strings.
            if (Strings is not null && (y >= 0) && (y < Strings.Count))
            {
                var text = Strings[y];
                if ((x >= 0) && (x < text.Length))
                    return text[x];
            }

            return '\0';
        }

        private async Task DoGetSyntaxErrors(Document document, SourceText text,
            CancellationToken cancellationToken)
        {
            // With HandleErrors off, the previous cache is left as it was.
            if ((Options & SyntaxOptions.HandleErrors) != 0)
            {
                var model = await document.GetSemanticModelAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (model is not null)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The new list is filled while the lock is held, so GetSyntaxErrors never
                    // copies a partial list.
                    lock (cachedErrorsSync)
                    {
                        cachedErrors = new SyntaxErrors();
                        GetSyntaxErrorsInternal(
                        model, new SpanResolver(text), cachedErrors);
                    }
                }
            }
        }

        private void DoProcessGuideLines(SourceText text, SyntaxTree tree)
        {
            lock (cachedGuideLinesSync)
            {
                // Turning HandleStruct off clears the cache on the next semantic pass.
                if ((Options & SyntaxOptions.HandleStruct) != 0)
                {
                    cachedGuideLines = new RangeList();
                    ProcessGuideLinesInternal(tree, text, cachedGuideLines);
                }
                else
                {
                    cachedGuideLines = null;
                }
            }
        }

        private void DoProcessDividers(SourceText text, bool dividers, SyntaxTree tree)
        {
            lock (cachedDividersSync)
            {
                // The dividers flag comes from SupportsContentDividers at the start of the
                // semantic pass.
                if (dividers)
                {
                    cachedDividers = new List<int>();
                    ProcessDividersInternal(tree, text, cachedDividers);
                }
                else
                    cachedDividers = null;
            }
        }

        private void DoOutline(SourceText text, SyntaxTree tree)
        {
            lock (cachedOutlineRangesSync)
            {
                // Turning outlining off clears the cache on the next semantic pass.
                if ((Options & SyntaxOptions.HandleOutlining) != 0)
                {
                    cachedOutlineRanges = new List<IRange>();
                    OutlineInternal(tree, text, cachedOutlineRanges);
                }
                else
                    cachedOutlineRanges = null;
            }
        }

        /// <summary>
        /// Sorts a copy with ReferencesComparer and keeps each range that differs from the one
        /// before it; after sorting, equal ranges are adjacent, so every duplicate goes. Example: a
        /// declaration found both among the symbol's locations and by the reference search is kept
        /// once.
        /// </summary>
        private void SortAndRemoveDuplicates(IList<IRange> references)
        {
            List<IRange> copy = new List<IRange>();
            copy.AddRange(references);
            ReferencesComparer comparer = new ReferencesComparer();
            copy.Sort(comparer);

            references.Clear();

            IRange? refPrev = null;

            foreach (var reference in copy)
            {
                if (refPrev is null || comparer.Compare(reference, refPrev) != 0)
                    references.Add(reference);
                refPrev = reference;
            }
        }

        /// <summary>
        /// The SourceText of each tree is fetched once per call and reused from trees. Locations
        /// outside source are skipped, and unless allDocuments is set only locations in tree are
        /// kept. Each range also stores its start line's text.
        /// </summary>
        private void AddSymbolReferences
            (IList<IRange> references, IEnumerable<ISymbol> symbols, SyntaxTree tree, bool allDocuments)
        {
            Dictionary<SyntaxTree, SourceText> trees
                = new Dictionary<SyntaxTree, SourceText>();
            foreach (var symbol in symbols)
            {
                foreach (var location in symbol.Locations)
                {
                    if (!location.IsInSource)
                        continue;
                    var sourceTree = location.SourceTree;

                    if (allDocuments || sourceTree == tree)
                    {
                        SourceText text;
                        if (!trees.TryGetValue(sourceTree!, out text!))
                        {
                            text = sourceTree!.GetTextAsync().Result;
                            trees.Add(location.SourceTree!, text);
                        }

                        TextSpan span = location.SourceSpan;

                        Point s = Repository!.GetPositionFromPos(text, span.Start);
                        Point e = Repository.GetPositionFromPos(text, span.End);

                        references.Add(new FileRange(
                            s, e, sourceTree!.FilePath, GetLineText(text, s.Y)));
                    }
                }
            }
        }

        /// <summary>
        /// Same as the overload above, but each entry is a ReferencedSymbol whose Locations are its
        /// reference locations.
        /// </summary>
        private void AddSymbolReferences(IList<IRange> references,
            IEnumerable<ReferencedSymbol> symbols, SyntaxTree tree, bool allDocuments)
        {
            Dictionary<SyntaxTree, SourceText> trees
                = new Dictionary<SyntaxTree, SourceText>();
            foreach (var symbol in symbols)
            {
                foreach (var location in symbol.Locations)
                {
                    if (!location.Location.IsInSource)
                        continue;
                    var sourceTree = location.Location.SourceTree;

                    if (allDocuments || sourceTree == tree)
                    {
                        SourceText text;
                        if (!trees.TryGetValue(sourceTree!, out text!))
                        {
                            text = sourceTree!.GetTextAsync().Result;
                            trees.Add(sourceTree!, text);
                        }

                        TextSpan span = location.Location.SourceSpan;

                        Point s = Repository!.GetPositionFromPos(text, span.Start);
                        Point e = Repository.GetPositionFromPos(text, span.End);

                        references.Add(new FileRange(
                            s, e, sourceTree!.FilePath, GetLineText(text, s.Y)));
                    }
                }
            }
        }

        /// <summary>
        /// Each element is cast to IFileRange by foreach, so an element of another type throws
        /// InvalidCastException.
        /// </summary>
        private bool ReferencesContainRange(IList<IRange> references, IFileRange rng)
        {
            foreach (IFileRange r in references)
            {
                if (r.Equals(rng))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only when e.NeedReparse is set: pushes current text into Roslyn and waits for its text
        /// and syntax tree, so the repository's completion sees up-to-date code; cancellation is
        /// swallowed.
        /// </summary>
        private async Task TryCodeCompletion(Point position, CodeCompletionArgs e,
            CancellationToken cancellationToken)
        {
            if (e.NeedReparse)
            {
                var document = UpdateDocument();
                if (document is null)
                    return;

                try
                {
                    await document.GetTextAsync(cancellationToken)
                        .ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    await document.GetSyntaxTreeAsync(cancellationToken)
                        .ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// An index outside the text gives an empty string.
        /// </summary>
        private string GetLineText(SourceText text, int index)
        {
            if ((index >= 0) && (index < text.Lines.Count))
                return text.Lines[index].ToString();

            return string.Empty;
        }

        /// <summary>
        /// Values stored in LineToken.Style; ParseText writes the value plus one, and values 9 to
        /// 11 are not defined here.
        /// </summary>
        private enum RoslynLexToken
        {
            Identifier = 0,
            Number = 1,
            Keyword = 2,
            Comment = 3,
            Xml = 4,
            Operator = 5,
            Text = 6,
            String = 7,
            Directive = 8,
            TypeName = 12,
            Warning = 13,
            XmlParams = 14,
            MethodName = 15,
            ControlKeyword = 16,
            ExcludedCode = 17,
        }
    }
}
