using System;
using System.Collections.Generic;
using System.Drawing;

namespace Veldevik.Syntax.CodeCompletion
{
    /// <summary>
    /// Specifies the kind of code completion.
    /// </summary>
    public enum CodeCompletionType
    {
        /// <summary>
        /// No completion.
        /// </summary>
        None,

        /// <summary>
        /// The names in scope.
        /// </summary>
        Types,

        /// <summary>
        /// The members of an expression.
        /// </summary>
        ExtendedMembers,

        /// <summary>
        /// The parameter list of the call being typed.
        /// </summary>
        XmlComment,

        /// <summary>
        /// The generic types and methods.
        /// </summary>
        Generics,

        /// <summary>
        /// The keywords.
        /// </summary>
        Keywords,

        /// <summary>
        /// The code snippets.
        /// </summary>
        Snippets,

        /// <summary>
        /// The events.
        /// </summary>
        Events,
    }

    /// <summary>
    /// Represents a source of completion items.
    /// </summary>
    public interface ICodeCompletionProvider
    {
        /// <summary>
        /// Gets the number of items.
        /// </summary>
        int Count { get; }
    }

    /// <summary>
    /// Represents one completion item.
    /// </summary>
    public interface IListMember
    {
        /// <summary>
        /// Gets the name of the item.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the description of the item.
        /// </summary>
        string? Description { get; }
    }

    /// <summary>
    /// Represents a list of completion items.
    /// </summary>
    public interface IListMembers : ICodeCompletionProvider
    {
        /// <summary>
        /// Gets the item at the specified index.
        /// </summary>
        /// <param name="index">The index of the item.</param>
        IListMember this[int index] { get; }

        /// <summary>
        /// Gets or sets a value indicating whether descriptions are shown.
        /// </summary>
        bool ShowDescriptions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether result types are shown.
        /// </summary>
        bool ShowResults { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether qualifiers are shown.
        /// </summary>
        bool ShowQualifiers { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether parameters are shown.
        /// </summary>
        bool ShowParams { get; set; }

        /// <summary>
        /// Gets or sets the index of the selected item; -1 means none.
        /// </summary>
        int SelIndex { get; set; }
    }

    /// <summary>
    /// Represents a repository of completion information.
    /// </summary>
    public interface ICodeCompletionRepository
    {
    }

    /// <summary>
    /// Implements <see cref="IListMember"/>.
    /// </summary>
    public class ListMember : IListMember
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ListMember"/> class.
        /// </summary>
        /// <param name="name">The name of the item.</param>
        /// <param name="description">The description of the item.</param>
        public ListMember(string name, string? description)
        {
            Name = name;
            Description = description;
        }

        /// <inheritdoc/>
        public string Name { get; }

        /// <inheritdoc/>
        public string? Description { get; }
    }

    /// <summary>
    /// Implements <see cref="IListMembers"/>.
    /// </summary>
    public class ListMembers : List<IListMember>, IListMembers
    {
        /// <inheritdoc/>
        public bool ShowDescriptions { get; set; }

        /// <inheritdoc/>
        public bool ShowResults { get; set; }

        /// <inheritdoc/>
        public bool ShowQualifiers { get; set; }

        /// <inheritdoc/>
        public bool ShowParams { get; set; }

        /// <inheritdoc/>
        public int SelIndex { get; set; } = -1;
    }

    /// <summary>
    /// Describes a code completion request and carries its result.
    /// </summary>
    public class CodeCompletionArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the character typed; '\0' when completion is asked for directly.
        /// </summary>
        public char KeyChar { get; set; }

        /// <summary>
        /// Gets or sets the kind of completion.
        /// </summary>
        public CodeCompletionType CompletionType { get; set; }

        /// <summary>
        /// Gets or sets the start of the word being completed.
        /// </summary>
        public Point StartPosition { get; set; }

        /// <summary>
        /// Gets or sets the text of the word being completed.
        /// </summary>
        public string? CompletionName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the text is reparsed before completion.
        /// </summary>
        public bool NeedReparse { get; set; } = true;

        /// <summary>
        /// Gets or sets the completion items.
        /// </summary>
        public ICodeCompletionProvider? Provider { get; set; }

        /// <summary>
        /// Gets or sets the delay, in milliseconds, before the items are shown.
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// Gets or sets the index of the item to select; -1 means none.
        /// </summary>
        public int SelIndex { get; set; } = -1;

        /// <summary>
        /// Gets or sets a value indicating whether there is anything to show.
        /// </summary>
        public bool NeedShow { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the parser raises a notification when there is
        /// anything to show.
        /// </summary>
        public bool Notify { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether completion may run asynchronously.
        /// </summary>
        public bool AllowAsync { get; set; }
    }
}
