using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Veldevik.Syntax.Parsers.Roslyn
{
    /// <summary>
    /// Represents the Roslyn workspace shared by the parsers of an editor.
    /// </summary>
    public interface IRoslynSolution
    {
        /// <summary>
        /// Gets the workspace.
        /// </summary>
        Workspace Workspace { get; }

        /// <summary>
        /// Gets the project that documents go to by default.
        /// </summary>
        ProjectId DefaultProjectId { get; }

        /// <summary>
        /// Adds a project.
        /// </summary>
        /// <param name="name">The name of the project.</param>
        /// <returns>The id of the project.</returns>
        ProjectId AddProject(string name);
    }

    /// <summary>
    /// Implements <see cref="IRoslynSolution"/> with an ad hoc workspace whose C# library projects
    /// reference the assemblies of the running framework.
    /// </summary>
    public class RoslynSolution : IRoslynSolution
    {
        private static readonly Lazy<MetadataReference[]> FrameworkReferences = new Lazy<MetadataReference[]>(
            () =>
            {
                var folder = Path.GetDirectoryName(typeof(object).Assembly.Location);
                var assemblies = ((string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES"))?
                    .Split(Path.PathSeparator) ?? Array.Empty<string>();
                return assemblies
                    .Where(path => Path.GetDirectoryName(path) == folder)
                    .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
                    .ToArray();
            });

        private readonly AdhocWorkspace workspace = new AdhocWorkspace();

        /// <summary>
        /// Initializes a new instance of the <see cref="RoslynSolution"/> class with one project.
        /// </summary>
        public RoslynSolution()
        {
            DefaultProjectId = AddProject("Default");
        }

        /// <inheritdoc/>
        public Workspace Workspace => workspace;

        /// <inheritdoc/>
        public ProjectId DefaultProjectId { get; }

        /// <inheritdoc/>
        public ProjectId AddProject(string name)
        {
            var project = ProjectInfo.Create(
                ProjectId.CreateNewId(name),
                VersionStamp.Create(),
                name,
                name,
                LanguageNames.CSharp,
                compilationOptions: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary),
                metadataReferences: FrameworkReferences.Value);
            lock (workspace)
            {
                return workspace.AddProject(project).Id;
            }
        }
    }
}
