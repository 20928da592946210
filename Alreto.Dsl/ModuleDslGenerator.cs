using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;

namespace Alreto.Dsl;

/// <summary>
/// Compiles module DSL source at build time into C# in the calling project.
///
/// Any additional file that opts in is parsed, validated by the shape
/// checker, lowered into its plan types and emitted as C#. Diagnostics
/// surface as editor squiggles in the offending file.
///
/// Only an explicit opt-in qualifies a file: either the <c>ModuleDsl</c>
/// item metadata convention or the <c>.mdl</c> extension - auto-compiling
/// every additional file would make Content files of a consuming app
/// compile as module source.
/// </summary>
[Generator(LanguageNames.CSharp)]
public sealed class ModuleDslGenerator : IIncrementalGenerator
{
    private const string ModuleDslMetadata = "build_metadata.AdditionalFiles.ModuleDsl";
    private const string RootNamespaceProperty = "build_property.RootNamespace";
    private const string ProjectDirProperty = "build_property.MSBuildProjectDirectory";
    private const string DefaultNamespace = "Alreto.Models.Dsl";

    private static readonly char[] FolderSeparators = { '/', '\\' };

    private static readonly Dictionary<DslDiagnosticId, DiagnosticDescriptor> Descriptors =
        DslDiagnostics.All.ToDictionary(
            entry => entry.Id,
            entry => new DiagnosticDescriptor(
                entry.Code,
                entry.Title,
                "{0}",
                "Alreto.Dsl",
                DiagnosticSeverity.Error,
                isEnabledByDefault: true));

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var sources = context.AdditionalTextsProvider
            .Combine(context.AnalyzerConfigOptionsProvider)
            .Where(pair => IsDslSource(pair.Left, pair.Right))
            .Select((pair, ct) => new DslSource(pair.Left.Path, pair.Left.GetText(ct)?.ToString()))
            .Where(source => source.Text != null);

        var project = context.AnalyzerConfigOptionsProvider.Select((options, _) =>
        {
            options.GlobalOptions.TryGetValue(RootNamespaceProperty, out var rootNamespace);
            options.GlobalOptions.TryGetValue(ProjectDirProperty, out var projectDirectory);
            // Missing properties become empty strings, which Resolve and RelativeFolder treat as
            // absent.
            return new ProjectContext(rootNamespace ?? string.Empty, projectDirectory ?? string.Empty);
        });

        // Collect hands every source to a single Execute call, so one owner table covers the whole
        // compilation.
        context.RegisterSourceOutput(
            sources.Collect().Combine(project),
            (spc, pair) => Execute(spc, pair.Left, pair.Right));
    }

    /// <summary>
    /// A file compiles when it carries the <c>ModuleDsl</c> item metadata or
    /// ends in the <c>.mdl</c> extension. Anything else is left alone, so no
    /// Content file can accidentally compile as module source.
    /// </summary>
    private static bool IsDslSource(AdditionalText text, AnalyzerConfigOptionsProvider options)
    {
        // Any metadata value other than "true" (in any case) falls through to the extension test.
        if (options.GetOptions(text).TryGetValue(ModuleDslMetadata, out var metadata)
            && string.Equals(metadata, "true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return text.Path.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase);
    }

    private static void Execute(
        SourceProductionContext context,
        ImmutableArray<DslSource> sources,
        ProjectContext project)
    {
        // Which source answered for each generated module name, across the whole
        // compilation: two files that declare the same module in the same
        // namespace collide as types. Name the collision ourselves rather than
        // leave it to a duplicate-type error in someone else's file.
        var owners = new Dictionary<string, string>(StringComparer.Ordinal);

        // Sources run in collected order, and that order decides which file a collision report
        // names as the existing owner.
        foreach (var source in sources)
        {
            Generate(context, source, project, owners);
        }
    }

    private static void Generate(
        SourceProductionContext context,
        DslSource source,
        ProjectContext project,
        Dictionary<string, string> owners)
    {
        CompilationUnit unit;
        try
        {
            // Text is never null here, because sources without readable text are filtered out in
            // Initialize.
            unit = ModuleDsl.Parse(source.Text!);
        }
        catch (DslParseException ex)
        {
            context.ReportDiagnostic(Diagnostic.Create(
                Descriptors[DslDiagnosticId.ParseError],
                LocationOf(source.Path, ex.Span),
                ex.Message));
            return;
        }

        var result = ModuleDsl.Check(unit, null);
        if (!result.Success)
        {
            foreach (var diagnostic in result.Diagnostics)
            {
                context.ReportDiagnostic(Diagnostic.Create(
                    Descriptors[diagnostic.Id],
                    LocationOf(source.Path, diagnostic.Span),
                    diagnostic.Message));
            }

            return;
        }

        ModulePlan plan;
        try
        {
            plan = ModuleLowering.Lower(unit, result);
        }
        catch (LoweringException ex)
        {
            // A lowering failure carries no span, so it is reported without a location.
            context.ReportDiagnostic(Diagnostic.Create(
                Descriptors[DslDiagnosticId.LoweringError],
                Location.None,
                ex.Message));
            return;
        }

        // An empty plan emits no file and claims no module names.
        if (plan.Modules.Count == 0)
        {
            return;
        }

        var (nameSpace, hintName) = Resolve(source.Path, project);

        foreach (var module in plan.Modules)
        {
            // The key includes the resolved namespace, so equal module names in different folders
            // do not collide.
            var name = $"{nameSpace}.{module.Name}";
            // The whole plan is checked before any name is claimed. A colliding file therefore
            // emits nothing and claims none of its modules, and the file processed first keeps
            // ownership.
            if (owners.TryGetValue(name, out var owner))
            {
                context.ReportDiagnostic(Diagnostic.Create(
                    Descriptors[DslDiagnosticId.ModuleNameCollision],
                    Location.None,
                    $"The generated module '{name}' is produced by both '{owner}' and '{source.Path}'. Rename one of the declarations to resolve the collision."));
                return;
            }
        }

        // Names are recorded only after every module passed the collision check, so a rejected
        // file never blocks a later one.
        foreach (var module in plan.Modules)
        {
            owners[$"{nameSpace}.{module.Name}"] = source.Path;
        }

        var text = ModuleEmitter.Emit(plan, nameSpace);
        context.AddSource(hintName, SourceText.From(text, Encoding.UTF8));
    }

    /// <summary>
    /// The namespace is the project's root namespace; folders under the
    /// project are preserved as sub-namespaces so files in different folders
    /// cannot silently collide. <c>Alreto.Models.Dsl</c> is the fallback when
    /// neither gives a name.
    /// </summary>
    private static (string NameSpace, string HintName) Resolve(string path, ProjectContext project)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        var folders = RelativeFolder(path, project.ProjectDirectory).Split(FolderSeparators, StringSplitOptions.RemoveEmptyEntries);

        var nameSpace = project.RootNamespace;
        var relative = stem;

        if (folders.Length > 0)
        {
            var sub = string.Join(".", folders.Select(NamespaceParts));
            nameSpace = nameSpace.Length > 0 ? nameSpace + "." + sub : sub;
            relative = string.Join("/", folders) + "/" + stem;
        }

        // This happens only with no root namespace and a file directly in the project folder. That
        // file gets the fallback namespace and the hint "x.g.cs".
        if (nameSpace.Length == 0)
        {
            nameSpace = DefaultNamespace;
        }

        // The hint name keeps the folders, so equal file stems in different folders get distinct
        // AddSource names. Example: root namespace "App", project "C:/p", file "C:/p/a/b/x.mdl"
        // gives "App.a.b" and "a/b/x.g.cs".
        return (nameSpace, relative + ".g.cs");
    }

    /// <summary>
    /// A folder name as namespace parts: each dot-separated part becomes a C# identifier, with any
    /// character an identifier cannot hold turned into '_', a '_' before a leading digit or in an
    /// empty part, and '@' before a keyword. Example: "my-models" gives "my_models", "2d" "_2d".
    /// </summary>
    private static string NamespaceParts(string folder) => string.Join(".", folder.Split('.').Select(part =>
    {
        var name = new string(part.Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
        return name.Length == 0 || char.IsDigit(name[0]) ? "_" + name
            : SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None ? "@" + name : name;
    }));

    /// <summary>
    /// The folder of <paramref name="path"/> relative to the project root.
    /// Works on raw strings - Roslyn keeps MSBuild's backslashes.
    /// </summary>
    private static string RelativeFolder(string path, string projectDirectory)
    {
        // A file with no directory part yields an empty folder, and backslashes become slashes
        // before the prefix test.
        var folder = (Path.GetDirectoryName(path) ?? string.Empty).Replace('\\', '/').TrimEnd('/');
        if (folder.Length == 0)
        {
            return string.Empty;
        }

        var root = projectDirectory.Replace('\\', '/').TrimEnd('/');
        if (root.Length == 0)
        {
            // With no project directory known, the file's full folder is used.
            return folder;
        }

        // Paths are compared ignoring case, so "C:/P" and "c:/p" count as the same root.
        if (string.Equals(folder, root, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        // A folder outside the project root is returned whole, and its segments become namespace
        // parts.
        return folder.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)
            ? folder.Substring(root.Length + 1)
            : folder;
    }

    private static Location LocationOf(string path, SourceSpan span)
    {
        // Offsets are clamped so the end never precedes the start. Lines and columns drop from
        // 1-based to 0-based, floored at 0.
        var start = Math.Max(span.Start.Offset, 0);
        var end = Math.Max(span.End.Offset, start);

        return Location.Create(
            path,
            TextSpan.FromBounds(start, end),
            new LinePositionSpan(
                new LinePosition(Math.Max(span.Start.Line - 1, 0), Math.Max(span.Start.Column - 1, 0)),
                new LinePosition(Math.Max(span.End.Line - 1, 0), Math.Max(span.End.Column - 1, 0))));
    }

    private readonly struct DslSource
    {
        public DslSource(string path, string? text)
        {
            Path = path;
            Text = text;
        }

        public string Path { get; }

        public string? Text { get; }
    }

    private readonly struct ProjectContext
    {
        public ProjectContext(string rootNamespace, string projectDirectory)
        {
            RootNamespace = rootNamespace;
            ProjectDirectory = projectDirectory;
        }

        public string RootNamespace { get; }

        public string ProjectDirectory { get; }
    }
}
