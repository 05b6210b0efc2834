/*
 * Drives RoslynParser's code completion over a small program that is left unfinished on purpose.
 * Each test opens the text through Editor, picks a point in it, and passes that line's text and
 * colours to CodeCompletion through the Complete helper. It then checks what the parser wrote back
 * into the CodeCompletionArgs: the provider, whether to show it, the start position, the typed
 * name and the selected index. One test also checks that the Notification event fires when
 * completion runs with AllowAsync and Notify set.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using Veldevik.Syntax.CodeCompletion;
using Xunit;

namespace Veldevik.Syntax.Parsers.Roslyn.Tests
{
    public class CompletionTests
    {
        private const string Program = @"using System;
using System.Collections.Generic;

class Program
{
    static void Main()
    {
        var a = Math.Max(1, 2);
        Console.
        var list = new List<
        Conso
        if (
    }
}";

        [Fact]
        public void CompletionCharsMapToTheirCompletionTypes()
        {
            var parser = new RoslynParser(new RoslynSolution()) { CodeCompletionChars = new[] { '#' } };
            int interval = 0;

            // '#' maps to ExtendedMembers only because it was added through CodeCompletionChars.
            // '(' and ',' map to the same kind, and 'a' maps to None.
            Assert.Equal(
                new[] { CodeCompletionType.ExtendedMembers, CodeCompletionType.XmlComment, CodeCompletionType.XmlComment, CodeCompletionType.Generics, CodeCompletionType.ExtendedMembers, CodeCompletionType.None },
                ".(,<#a".Select(parser.GetCompletionType));
            Assert.True(parser.IsCodeCompletionChar('.', 0, ref interval));
            // A trigger character must also write the parser's default delay into the interval
            // passed by ref.
            Assert.Equal(ParserConsts.DefaultCodeCompletionDelay, interval);
            Assert.False(parser.IsCodeCompletionChar('a', 0, ref interval));

            // GetCompletionType(CodeCompletionArgs) prefers a nonzero KeyChar, so 'a' resolves to
            // None and no provider is set, even with a null text.
            var e = new CodeCompletionArgs { KeyChar = 'a' };
            parser.CodeCompletion(null, Array.Empty<StringItemInfo>(), new Point(0, 0), e);
            Assert.Null(e.Provider);
        }

        [Fact]
        public void ListsMembersAfterADotAndNotifies()
        {
            var parser = Editor.Open(Program);
            var e = new CodeCompletionArgs { KeyChar = '.', AllowAsync = true, Notify = true };
            var shown = new ManualResetEventSlim();
            // The handler compares the EventArgs with e itself, so the parser is expected to raise
            // Notification with the request object as its data.
            parser.Notification += (_, args) =>
            {
                if (args == e)
                    shown.Set();
            };

            Complete(parser, Editor.At(parser, "Console.", 0, 8), e);

            // The results may arrive asynchronously, so the test waits up to 30000 ms for the
            // notification before it reads the provider.
            Assert.True(shown.Wait(30000));
            var members = (IListMembers)e.Provider!;
            Assert.True(e.NeedShow && members.ShowDescriptions);
            Assert.Contains(Enumerable.Range(0, members.Count), i => members[i].Name == "WriteLine" && members[i].Description!.Contains("WriteLine"));
        }

        [Fact]
        public void ListsTheOverloadsOfTheCallAfterAnOpenParenOrAComma()
        {
            var parser = Editor.Open(Program);

            // Both points use KeyChar ',' because '(' and ',' resolve to the same completion kind.
            // The first point follows "Max(" and the second follows ", ". Each must list only Max
            // overloads.
            foreach (var point in new[] { Editor.At(parser, "Max(", 0, 4), Editor.At(parser, ", 2", 0, 1) })
            {
                var e = new CodeCompletionArgs { KeyChar = ',' };
                Complete(parser, point, e);
                var members = (IListMembers)e.Provider!;
                Assert.True(e.NeedShow && members.ShowParams);
                Assert.All(Enumerable.Range(0, members.Count), i => Assert.Equal("Max", members[i].Name));
                Assert.Contains(Enumerable.Range(0, members.Count), i => members[i].Description == "int Math.Max(int val1, int val2)");
            }
        }

        [Fact]
        public void ListsGenericTypesAfterALessThan()
        {
            var parser = Editor.Open(Program);
            var e = new CodeCompletionArgs { KeyChar = '<' };

            Complete(parser, Editor.At(parser, "List<", 0, 5), e);

            var members = (IListMembers)e.Provider!;
            Assert.Contains(Enumerable.Range(0, members.Count), i => members[i].Name == "List" && members[i].Description == "List<T>");
        }

        [Fact]
        public void CompletesTheWordBeingTypedAndSelectsTheMatch()
        {
            var parser = Editor.Open(Program);
            // No KeyChar is set, so GetCompletionType(CodeCompletionArgs) falls back to the
            // requested Types kind.
            var e = new CodeCompletionArgs { CompletionType = CodeCompletionType.Types };

            Complete(parser, Editor.At(parser, "Conso", 1, 5), e);

            Assert.Equal(new Point(8, 10), e.StartPosition);
            Assert.Equal("Conso", e.CompletionName);
            Assert.Equal("Console", ((IListMembers)e.Provider!)[e.SelIndex].Name);
        }

        [Fact]
        public void ListsKeywordsAndTheCallersSnippets()
        {
            var parser = Editor.Open(Program);
            var e = new CodeCompletionArgs { CompletionType = CodeCompletionType.Keywords };

            Complete(parser, Editor.At(parser, "var a"), e);
            var keywords = (IListMembers)e.Provider!;
            Assert.Contains(Enumerable.Range(0, keywords.Count), i => keywords[i].Name == "return");
            // The keyword list must not contain type names such as Console.
            Assert.DoesNotContain(Enumerable.Range(0, keywords.Count), i => keywords[i].Name == "Console");

            parser.CodeSnippets = new ListMembers { new ListMember("for", "for loop") };
            e = new CodeCompletionArgs { CompletionType = CodeCompletionType.Snippets };
            Complete(parser, Editor.At(parser, "var a"), e);
            // For snippets the provider is the caller's CodeSnippets instance itself, not a copy.
            Assert.Same(parser.CodeSnippets, e.Provider);
            Assert.True(e.NeedShow);
        }

        [Fact]
        public void ShowsNothingWhereNoCompletionApplies()
        {
            var parser = Editor.Open(Program);
            var e = new CodeCompletionArgs { KeyChar = '(', Notify = true };
            bool notified = false;
            parser.Notification += (_, _) => notified = true;

            // The '(' follows "if" rather than a call, so there are no overloads. Nothing is shown
            // and, even with Notify set, no notification fires.
            Complete(parser, Editor.At(parser, "if (", 0, 4), e);

            Assert.False(e.NeedShow);
            Assert.False(notified);
        }

        private static void Complete(RoslynParser parser, Point point, CodeCompletionArgs e)
        {
            // Each colour byte from Editor.Colours becomes a StringItemInfo.Data, which holds the
            // style index plus one.
            parser.CodeCompletion(parser.Strings![point.Y], Editor.Colours(parser, point.Y).Select(d => new StringItemInfo { Data = d }).ToArray(), point, e);
        }
    }
}
