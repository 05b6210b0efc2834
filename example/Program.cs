/*
 * Loads the C# file named by the first argument into a RoslynParser with a new RoslynSolution,
 * then prints what an editor would read from it: coloured runs per line, outline ranges, structure
 * guide lines and syntax errors. When a line and a column are also given, it prints completion
 * items and references at that point. The parser works with 0-based points, X the column and Y the
 * line, and Where prints them 1-based.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Veldevik.Common;
using Veldevik.Syntax;
using Veldevik.Syntax.CodeCompletion;
using Veldevik.Syntax.Parsers.Roslyn;

// Plays the editor's part: loads a C# file into a RoslynParser and prints what the parser gives an
// editor. Usage: FILE.cs [LINE COLUMN], LINE and COLUMN 1-based.
if ((args.Length == 0) || !File.Exists(args[0]))
{
    Console.WriteLine($"File not found: {(args.Length > 0 ? args[0] : "(none given)")}");
    return 1;
}

var parser = new RoslynParser(new RoslynSolution());
parser.LoadFile(Path.GetFullPath(args[0]), Encoding.UTF8);
parser.ForceReparseText();
var lines = parser.Strings!;

Console.WriteLine("Colours:");
for (int i = 0; i < lines.Count; i++)
{
    var data = new StringItemInfo[lines[i].Length];
    parser.ParseText(0, i, lines[i], ref data);
    var runs = new List<string>();
    // Splits the line into runs of equal Data values: for Data 0,0,3,3,3,0 the runs are [0,2),
    // [2,5) and [5,6).
    for (int start = 0, end; start < data.Length; start = end)
    {
        for (end = start + 1; (end < data.Length) && (data[end].Data == data[start].Data); end++)
        {
        }

        // Data 0 is printed as no style, and Data n is printed with the name of Styles[n - 1], so
        // only the [2,5) run of the example above is shown.
        if (data[start].Data > 0)
            runs.Add($"{lines[i].Substring(start, end - start).Trim()}: {parser.Styles[data[start].Data - 1].Name}");
    }

    Console.WriteLine($"{i + 1,4}  {string.Join(" | ", runs)}");
}

var ranges = new List<IRange>();
parser.Outline(ranges);
Console.WriteLine("Outline:");
foreach (OutlineRange range in ranges)
    Console.WriteLine($"  level {range.Level}: {Where(range.StartPoint)} - {Where(range.EndPoint)} {range.Text}");

parser.GetStructureGuideLines(ranges);
Console.WriteLine("Structure guide lines:");
foreach (var range in ranges)
    Console.WriteLine($"  {Where(range.StartPoint)} - {Where(range.EndPoint)}");

var errors = new List<ISyntaxError>();
parser.GetSyntaxErrors(errors);
Console.WriteLine("Errors:");
foreach (var error in errors)
    Console.WriteLine($"  {Where(error.Range.StartPoint)} {error.ErrorType} {error.Id}: {error.Description}");

if (args.Length >= 3)
{
    // Point takes X first, so the column argument becomes X and the line argument becomes Y:
    // arguments 5 10 give Point(9, 4).
    var point = new Point(int.Parse(args[2]) - 1, int.Parse(args[1]) - 1);
    // The character just before the point picks the completion type; at column 0, or when it
    // yields None, Types is asked for.
    var type = point.X > 0 ? parser.GetCompletionType(lines[point.Y][point.X - 1]) : CodeCompletionType.None;
    var e = new CodeCompletionArgs { CompletionType = type == CodeCompletionType.None ? CodeCompletionType.Types : type };
    parser.CodeCompletion(lines[point.Y], Array.Empty<StringItemInfo>(), point, e);
    Console.WriteLine($"Completion ({e.CompletionType}) at {Where(point)}:");
    if (e.Provider is IListMembers members)
    {
        for (int i = 0; i < members.Count; i++)
            Console.WriteLine($"  {members[i].Name}  {members[i].Description?.Split('\n')[0]}");
    }

    var references = new RangeList();
    parser.FindReferences(point, references);
    Console.WriteLine($"References at {Where(point)}:");
    foreach (IFileRange reference in references)
        Console.WriteLine($"  {Where(reference.StartPoint)}  {reference.LineText.Trim()}");
}

return 0;

// Turns a 0-based point into "line:column", 1-based: Point(9, 4) prints as 5:10.
static string Where(Point point) => $"{point.Y + 1}:{point.X + 1}";
