/*
 * Runs ModuleDslGenerator in memory the way the C# compiler drives it: Run builds an empty
 * compilation that references the runtime's assemblies and the framework, wraps each Source as an
 * additional file, and passes per-file options that mark the opted-in files. The global options
 * set the root namespace App and the project directory /p, and the generated namespaces follow
 * from these two values together with each file's folder. The generator's diagnostics come back
 * beside the updated compilation, so tests can check generated types, emitted assemblies and error
 * locations.
 */
using System.Collections.Immutable;
using Alreto.Dsl;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;

namespace Alreto.Tests;

/// <summary><see cref="ModuleDslGenerator"/> driven the way the C# compiler drives it.</summary>
public class GeneratorTests
{
    private const string Speaker = """
        model MelSpeaker(sample_rate: int, n_fft: int, hop: int, n_mels: int, channels: int, dilation: int, embedding_dim: int) {
            in wav : [n, samples]
            out : [n, embedding_dim]
            out = wav |> MelSpectrogram(sample_rate, n_fft, hop, n_mels) |> EcapaTdnn(n_mels, channels, dilation, embedding_dim)
        }
        """;

    private const string Scaled = "module Scaled(d: int) {\n in x : [n, d]\n out : [n, d]\n out = 2.0 * (x |> Linear(d))\n}";

    [Fact]
    public void ModuleFilesBecomeModuleClassesThatCompileAgainstTheFramework()
    {
        // Files ending in .mdl are picked up by their extension, and extra.txt only because it
        // opts in. The folders my-models/2d become App.my_models._2d, so the two speaker.mdl files
        // land in different namespaces and do not collide.
        var (compilation, diagnostics) = Run(
            new Source("/p/models.mdl", DslTests.Source),
            new Source("/p/Speech/speaker.mdl", Speaker),
            new Source("/p/extra.txt", Scaled, OptIn: true),
            new Source("/p/my-models/2d/speaker.mdl", Speaker));

        Assert.Empty(diagnostics);
        Assert.Empty(compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
        foreach (var name in new[] { "App.FeedForward", "App.CausalBlock", "App.CausalLM", "App.Gate", "App.Speech.MelSpeaker", "App.Scaled", "App.my_models._2d.MelSpeaker" })
        {
            Assert.NotNull(compilation.GetTypeByMetadataName(name));
        }

        using var image = new MemoryStream();
        Assert.True(compilation.Emit(image).Success);
        // The generated assembly is loaded and CausalBlock is built by reflection with d_model 32,
        // heads 4, hidden 64 and p 0.1; the two nulls fill its remaining parameters.
        var block = (Alreto.NN.Module)Activator.CreateInstance(
            System.Reflection.Assembly.Load(image.ToArray()).GetType("App.CausalBlock")!, 32, 4, 64, 0.1, null, null)!;
        Assert.Equal("CausalDecoderLayer", block.ToSpec().TypeName);
        // The precompiled CausalBlock in Alreto.Models.Dsl lowers to the same framework layer as
        // the freshly generated one.
        Assert.Equal("CausalDecoderLayer", new Alreto.Models.Dsl.CausalBlock(32, 4, 64).ToSpec().TypeName);
    }

    [Fact]
    public void BrokenFilesAreReportedAsAxdslErrorsInTheirOwnFile()
    {
        var (_, parse) = Run(new Source("/p/a.mdl", "module A(d: int) {\n in x : [d]\n out : [d]\n out = x # y\n}"));
        var error = Assert.Single(parse);
        Assert.Equal("AXDSL001", error.Id);
        Assert.Equal(DiagnosticSeverity.Error, error.Severity);
        Assert.Equal("/p/a.mdl", error.Location.GetLineSpan().Path);
        // Line numbers in the location are 0-based, so 3 is the fourth line, where '#' appears.
        Assert.Equal(3, error.Location.GetLineSpan().StartLinePosition.Line);

        var (_, shape) = Run(new Source("/p/b.mdl", "module B(d: int) {\n in x : [n, d]\n out : [n, d]\n out = x |> Nope\n}"));
        Assert.Equal("AXDSL003", Assert.Single(shape).Id);

        // Both files declare Scaled in the namespace App, so AXDSL015 names both paths, and only
        // one syntax tree is added.
        var (compilation, collision) = Run(new Source("/p/one.mdl", Scaled), new Source("/p/two.mdl", Scaled));
        Assert.Equal("AXDSL015", Assert.Single(collision).Id);
        Assert.Contains("'/p/one.mdl' and '/p/two.mdl'", collision[0].GetMessage());
        Assert.Single(compilation.SyntaxTrees);

        // A .txt file that does not opt in is ignored completely: it yields no diagnostics and no
        // trees, even though it does not parse.
        var (ignored, none) = Run(new Source("/p/notes.txt", "not a module # at all"));
        Assert.Empty(none);
        Assert.Empty(ignored.SyntaxTrees);
    }

    private sealed record Source(string Path, string Text, bool OptIn = false);

    private static (Compilation Compilation, ImmutableArray<Diagnostic> Diagnostics) Run(params Source[] sources)
    {
        // TRUSTED_PLATFORM_ASSEMBLIES lists the running runtime's assembly paths, separated by the
        // platform's path separator.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
            .Split(Path.PathSeparator)
            .Append(typeof(Alreto.NN.Module).Assembly.Location)
            .Select(path => MetadataReference.CreateFromFile(path));
        var compilation = CSharpCompilation.Create("Generated", [], references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        var texts = sources.Select(source => new InMemoryText(source.Path, source.Text)).ToArray();
        // InMemoryText does not override Equals, so the set matches the very objects handed to the
        // driver.
        var options = new Options(texts.Zip(sources).Where(pair => pair.Second.OptIn).Select(pair => (AdditionalText)pair.First).ToHashSet());

        GeneratorDriver driver = CSharpGeneratorDriver.Create(
            [new ModuleDslGenerator().AsSourceGenerator()], texts, optionsProvider: options);
        driver.RunGeneratorsAndUpdateCompilation(compilation, out var output, out var diagnostics);
        return (output, diagnostics);
    }

    private sealed class InMemoryText(string path, string text) : AdditionalText
    {
        public override string Path => path;

        public override SourceText GetText(CancellationToken cancellationToken = default) => SourceText.From(text);
    }

    private sealed class Options(HashSet<AdditionalText> optedIn) : AnalyzerConfigOptionsProvider
    {
        public override AnalyzerConfigOptions GlobalOptions { get; } = new Values(new()
        {
            ["build_property.RootNamespace"] = "App",
            ["build_property.MSBuildProjectDirectory"] = "/p",
        });

        public override AnalyzerConfigOptions GetOptions(SyntaxTree tree) => new Values([]);

        public override AnalyzerConfigOptions GetOptions(AdditionalText textFile) => new Values(
            optedIn.Contains(textFile) ? new() { ["build_metadata.AdditionalFiles.ModuleDsl"] = "true" } : []);
    }

    private sealed class Values(Dictionary<string, string> values) : AnalyzerConfigOptions
    {
        public override bool TryGetValue(string key, out string value) => values.TryGetValue(key, out value!);
    }
}
