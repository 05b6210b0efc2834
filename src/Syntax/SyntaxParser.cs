using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Veldevik.Common;
using Veldevik.Syntax.CodeCompletion;

namespace Veldevik.Syntax
{
    /// <summary>
    /// The base class of the parsers that colour, outline and complete the text of an editor.
    /// </summary>
    public class SyntaxParser
    {
        private string? fileName;
        private IStringList? strings;
        private ICodeCompletionRepository? completionRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="SyntaxParser"/> class.
        /// </summary>
        public SyntaxParser()
        {
            InitLexer();
            ResetOptions();
            ResetParseInterval();
        }

        /// <summary>
        /// Occurs when the parser has something to tell the editor, such as a finished parse.
        /// </summary>
        public event EventHandler? Notification;

        /// <summary>
        /// Occurs when the text is parsed.
        /// </summary>
        public event EventHandler? TextParsed;

        /// <summary>
        /// Gets or sets the name of the file being parsed.
        /// </summary>
        public virtual string? FileName
        {
            get => fileName;
            set => fileName = value;
        }

        /// <summary>
        /// Gets or sets the lines of the text being parsed.
        /// </summary>
        public virtual IStringList? Strings
        {
            get => strings;
            set => strings = value;
        }

        /// <summary>
        /// Gets or sets the characters that delimit words.
        /// </summary>
        public char[] Delimiters { get; set; } = Array.Empty<char>();

        /// <summary>
        /// Gets or sets the extra characters that start code completion.
        /// </summary>
        public char[] CodeCompletionChars { get; set; } = Array.Empty<char>();

        /// <summary>
        /// Gets or sets the features the parser handles.
        /// </summary>
        public SyntaxOptions Options { get; set; }

        /// <summary>
        /// Gets or sets the interval, in milliseconds, between reparses.
        /// </summary>
        public int ParseInterval { get; set; }

        /// <summary>
        /// Gets or sets the code snippets offered by code completion.
        /// </summary>
        public ICodeCompletionProvider? CodeSnippets { get; set; }

        /// <summary>
        /// Gets the lexical styles; a style index is a position in this list.
        /// </summary>
        public IList<LexStyle> Styles { get; } = new List<LexStyle>();

        /// <summary>
        /// Gets the code completion repository, created on first use.
        /// </summary>
        public ICodeCompletionRepository? CompletionRepository
        {
            get
            {
                if (completionRepository is null)
                    completionRepository = CreateRepository();
                return completionRepository;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the code completion repository is created.
        /// </summary>
        public bool HasCompletionRepository => completionRepository is not null;

        /// <summary>
        /// Prepares the parser for the text of a file.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="lines">The lines of the text.</param>
        /// <param name="syntaxTree">The syntax tree of the editor.</param>
        /// <param name="useThread"><c>true</c> to parse in a thread.</param>
        /// <param name="reason">The reason.</param>
        public virtual void Prepare(string fileName, IStringList lines, ISyntaxTree syntaxTree, bool useThread,
            PrepareReason reason = default)
        {
            FileName = fileName;
            Strings = lines;
        }

        /// <summary>
        /// Loads the lines of a file into <see cref="Strings"/>.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="encoding">The encoding of the file.</param>
        /// <returns><c>false</c> if the file does not exist; otherwise, <c>true</c>.</returns>
        public virtual bool LoadFile(string fileName, Encoding encoding)
        {
            if (!File.Exists(fileName))
                return false;

            Strings = new StringList(File.ReadAllLines(fileName, encoding));
            AfterLoad();
            return true;
        }

        /// <summary>
        /// Creates the code completion repository.
        /// </summary>
        /// <returns>The repository, or <c>null</c> when the parser has none.</returns>
        public virtual ICodeCompletionRepository? CreateRepository()
        {
            return null;
        }

        /// <summary>
        /// Colours one line of text.
        /// </summary>
        /// <param name="state">The state at the start of the line.</param>
        /// <param name="line">The line index.</param>
        /// <param name="str">The text of the line.</param>
        /// <param name="colorData">The colours of the line's characters.</param>
        /// <returns>The state at the end of the line.</returns>
        public virtual int ParseText(int state, int line, string str, ref StringItemInfo[] colorData)
        {
            return state;
        }

        /// <summary>
        /// Reparses the text.
        /// </summary>
        public virtual void ReparseText()
        {
        }

        /// <summary>
        /// Reparses the text.
        /// </summary>
        /// <param name="useThread"><c>true</c> to parse in a thread.</param>
        public virtual void ReparseText(bool useThread)
        {
        }

        /// <summary>
        /// Reparses the lines from first to last.
        /// </summary>
        /// <param name="useThread"><c>true</c> to parse in a thread.</param>
        /// <param name="first">The first line.</param>
        /// <param name="last">The last line.</param>
        public virtual void ReparseText(bool useThread, int first, int last)
        {
        }

        /// <summary>
        /// Stops parsing.
        /// </summary>
        public virtual void StopParsing()
        {
        }

        /// <summary>
        /// Called after the text is changed.
        /// </summary>
        /// <param name="operation">The edit.</param>
        public virtual void OnTextChanged(ITextUndo? operation)
        {
        }

        /// <summary>
        /// Called after text is inserted or deleted at a position.
        /// </summary>
        /// <param name="x">The column of the edit.</param>
        /// <param name="y">The line of the edit.</param>
        /// <param name="deltaX">The change in columns.</param>
        /// <param name="deltaY">The change in lines.</param>
        public virtual void PositionChanged(int x, int y, int deltaX, int deltaY)
        {
        }

        /// <summary>
        /// Finds the declaration of the element at the position.
        /// </summary>
        /// <param name="text">The text of the element.</param>
        /// <param name="position">The position.</param>
        /// <returns>The declaration, or <c>null</c>.</returns>
        public virtual object? FindDeclaration(string text, Point position)
        {
            return null;
        }

        /// <summary>
        /// Finds the references of the element at the position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="references">The list receiving the references.</param>
        /// <param name="allDocuments"><c>true</c> to search all documents.</param>
        /// <returns>The number of references.</returns>
        public virtual int FindReferences(Point position, IRangeList references, bool allDocuments = false)
        {
            return 0;
        }

        /// <summary>
        /// Finds the references of the element at the position to highlight them.
        /// </summary>
        /// <param name="position">The position.</param>
        public virtual void FindReferences(Point position)
        {
        }

        /// <summary>
        /// Gets the lines that divide the content.
        /// </summary>
        /// <param name="dividers">The list receiving the lines.</param>
        /// <returns>The number of dividers.</returns>
        public virtual int GetContentDividers(IList<int> dividers)
        {
            return 0;
        }

        /// <summary>
        /// Gets the range of the element at the position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns>The range, or <c>null</c>.</returns>
        public virtual IRange? GetRangeAt(Point position)
        {
            return null;
        }

        /// <summary>
        /// Gets the ranges of the element at the position and of the elements holding it.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="ranges">The list receiving the ranges.</param>
        /// <returns>The innermost range, or <c>null</c>.</returns>
        public virtual IRange? GetRangeAt(Point position, IList<IRange> ranges)
        {
            return null;
        }

        /// <summary>
        /// Gets the range of the statement at the position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns>The range, or <c>null</c>.</returns>
        public virtual IRange? GetActiveStatementAt(Point position)
        {
            return null;
        }

        /// <summary>
        /// Gets the collapsible ranges of the text.
        /// </summary>
        /// <param name="ranges">The list receiving the ranges.</param>
        /// <returns>The number of ranges.</returns>
        public virtual int Outline(IList<IRange> ranges)
        {
            return 0;
        }

        /// <summary>
        /// Gets the structure guide lines of the text.
        /// </summary>
        /// <param name="guideLines">The list receiving the guide lines.</param>
        /// <returns>The number of guide lines.</returns>
        public virtual int GetStructureGuideLines(IList<IRange> guideLines)
        {
            return 0;
        }

        /// <summary>
        /// Gets the errors of the text.
        /// </summary>
        /// <param name="errors">The list receiving the errors.</param>
        /// <returns>The number of errors.</returns>
        public virtual int GetSyntaxErrors(IList<ISyntaxError> errors)
        {
            return 0;
        }

        /// <summary>
        /// Determines whether the character starts code completion.
        /// </summary>
        /// <param name="ch">The character.</param>
        /// <param name="style">The style at the character.</param>
        /// <param name="interval">The delay before completion is shown.</param>
        /// <returns><c>true</c> if the character starts code completion; otherwise, <c>false</c>.</returns>
        public virtual bool IsCodeCompletionChar(char ch, byte style, ref int interval)
        {
            return GetCompletionType(ch) != CodeCompletionType.None;
        }

        /// <summary>
        /// Gets the kind of completion that the character starts.
        /// </summary>
        /// <param name="ch">The character.</param>
        /// <returns>The kind of completion.</returns>
        public virtual CodeCompletionType GetCompletionType(char ch)
        {
            return CodeCompletionType.None;
        }

        /// <summary>
        /// Gets the kind of completion of a request: the one the typed character starts, else the
        /// one asked for.
        /// </summary>
        /// <param name="e">The request.</param>
        /// <returns>The kind of completion.</returns>
        public CodeCompletionType GetCompletionType(CodeCompletionArgs e)
        {
            return e.KeyChar != '\0' ? GetCompletionType(e.KeyChar) : e.CompletionType;
        }

        /// <summary>
        /// Does the code completion.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="textData">The colours of the text.</param>
        /// <param name="position">The position.</param>
        /// <param name="e">The request.</param>
        public virtual void CodeCompletion(
            string? text, StringItemInfo[] textData, Point position, CodeCompletionArgs e)
        {
        }

        /// <summary>
        /// Formats the code that ends at the position.
        /// </summary>
        /// <param name="pos">The position, moved with the changes.</param>
        /// <param name="useSpaces"><c>true</c> to indent with spaces.</param>
        /// <param name="spacesInTab">The number of spaces in a tab.</param>
        /// <param name="operations">The list receiving the edits.</param>
        /// <param name="key">The key typed.</param>
        /// <returns><c>true</c> if anything changed; otherwise, <c>false</c>.</returns>
        public virtual bool SmartFormat(ref Point pos, bool useSpaces, int spacesInTab, ITextUndoList operations,
            string key)
        {
            return false;
        }

        /// <summary>
        /// Formats the code between start and end.
        /// </summary>
        /// <param name="start">The start, moved with the changes.</param>
        /// <param name="end">The end, moved with the changes.</param>
        /// <param name="useSpaces"><c>true</c> to indent with spaces.</param>
        /// <param name="spacesInTab">The number of spaces in a tab.</param>
        /// <param name="extended"><c>true</c> to format whole lines.</param>
        /// <param name="operations">The list receiving the edits.</param>
        /// <returns><c>true</c> if anything changed; otherwise, <c>false</c>.</returns>
        public virtual bool SmartFormat(
            ref Point start, ref Point end,
            bool useSpaces, int spacesInTab, bool extended, ITextUndoList operations)
        {
            return false;
        }

        /// <summary>
        /// Gets the indentation of a line.
        /// </summary>
        /// <param name="index">The line index.</param>
        /// <param name="autoIndent"><c>true</c> to indent by the code structure.</param>
        /// <param name="useSpaces"><c>true</c> to indent with spaces.</param>
        /// <param name="spacesInTab">The number of spaces in a tab.</param>
        /// <returns>The indentation.</returns>
        public virtual string GetSmartIndentString(int index, bool autoIndent, bool useSpaces, int spacesInTab)
        {
            return string.Empty;
        }

        /// <summary>
        /// Gets the code to insert when Enter is pressed.
        /// </summary>
        /// <param name="text">The text of the line.</param>
        /// <param name="position">The position.</param>
        /// <param name="code">The code to insert.</param>
        /// <returns><c>true</c> if there is code to insert; otherwise, <c>false</c>.</returns>
        public virtual bool ProcessAutoComplete(string text, Point position, out string? code)
        {
            code = null;
            return false;
        }

        /// <summary>
        /// Fills the placeholders of a snippet body.
        /// </summary>
        /// <param name="text">The snippet body.</param>
        /// <param name="position">The position where the snippet is inserted.</param>
        /// <param name="code">The filled body.</param>
        /// <returns><c>true</c> if anything was replaced; otherwise, <c>false</c>.</returns>
        public virtual bool ProcessSnippetBody(string text, Point position, out string code)
        {
            code = string.Empty;
            return false;
        }

        /// <summary>
        /// Determines whether the parser parses asynchronously.
        /// </summary>
        /// <returns><c>true</c> if it does; otherwise, <c>false</c>.</returns>
        public virtual bool SupportsAsyncParsing()
        {
            return false;
        }

        /// <summary>
        /// Determines whether the parser follows text changes.
        /// </summary>
        /// <returns><c>true</c> if it does; otherwise, <c>false</c>.</returns>
        public virtual bool SupportsTextChanges()
        {
            return false;
        }

        /// <summary>
        /// Determines whether the parser divides the content.
        /// </summary>
        /// <returns><c>true</c> if it does; otherwise, <c>false</c>.</returns>
        public virtual bool SupportsContentDividers()
        {
            return false;
        }

        /// <summary>
        /// Resets <see cref="Options"/> to the parser's default.
        /// </summary>
        public virtual void ResetOptions()
        {
        }

        /// <summary>
        /// Determines whether <see cref="Options"/> differs from its default.
        /// </summary>
        /// <returns><c>true</c> if it differs; otherwise, <c>false</c>.</returns>
        public virtual bool ShouldSerializeOptions()
        {
            return Options != SyntaxConsts.DefaultSyntaxOptions;
        }

        /// <summary>
        /// Resets <see cref="ParseInterval"/> to the parser's default.
        /// </summary>
        public virtual void ResetParseInterval()
        {
        }

        /// <summary>
        /// Determines whether <see cref="ParseInterval"/> differs from its default.
        /// </summary>
        /// <returns><c>true</c> if it differs; otherwise, <c>false</c>.</returns>
        public virtual bool ShouldSerializeParseInterval()
        {
            return ParseInterval != SyntaxConsts.DefaultParseInterval;
        }

        /// <summary>
        /// Called after a file is loaded.
        /// </summary>
        protected virtual void AfterLoad()
        {
            ReparseText();
        }

        /// <summary>
        /// Initializes the styles.
        /// </summary>
        protected virtual void InitLexer()
        {
            Styles.Clear();
        }

        /// <summary>
        /// Adds the twelve default styles.
        /// </summary>
        protected virtual void InitDefaultStyles()
        {
            AddStyle("Identifiers", Color.Black);
            AddStyle("Numbers", Color.Navy);
            AddStyle("Reserved words", Color.Blue);
            AddStyle("Comments", Color.Green);
            AddStyle("Xml comments", Color.Gray);
            AddStyle("Symbols", Color.Gray);
            AddStyle("Whitespace", Color.Black);
            AddStyle("Strings", Color.Maroon);
            AddStyle("Directives", Color.Blue);
            AddStyle("Labels", Color.Black);
            AddStyle("Escapes", Color.Maroon);
            AddStyle("Urls", Color.Blue);
        }

        /// <summary>
        /// Appends a style.
        /// </summary>
        /// <param name="name">The name of the style.</param>
        /// <param name="color">The text colour of the style.</param>
        protected void AddStyle(string name, Color color)
        {
            Styles.Add(new LexStyle(name, color));
        }

        /// <summary>
        /// Raises <see cref="Notification"/>.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected void Notify(EventArgs e)
        {
            Notification?.Invoke(this, e);
        }

        /// <summary>
        /// Raises <see cref="TextParsed"/>.
        /// </summary>
        protected void OnTextParsed()
        {
            TextParsed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Finds the first member whose name starts with the specified name, ignoring case.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="members">The members.</param>
        /// <param name="index">The index of the member found.</param>
        /// <returns><c>true</c> if a member is found; otherwise, <c>false</c>.</returns>
        protected bool FindMember(string name, IListMembers members, out int index)
        {
            for (index = 0; index < members.Count; index++)
            {
                if (members[index].Name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            index = -1;
            return false;
        }
    }
}
