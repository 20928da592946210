/*
 * Exercises the DSL library through its public entry points: strict and recovering parsing, shape
 * checking with default and caller-supplied rules, highlighting, printing, canonical comparison,
 * lowering to C#, and the diagnostic catalogue. Most tests start from the shared Source text,
 * which GeneratorTests also feeds through the source generator. The Check helper parses and checks
 * in one call and maps each diagnostic id to its "AXDSLnnn" code, so a test can compare whole code
 * lists. Each test builds its own units and rule registries, so the tests share no mutable state.
 */
using Alreto.Dsl;

namespace Alreto.Tests;

/// <summary>The DSL library through its public entry points.</summary>
public class DslTests
{
    /// <summary>
    /// Several tests depend on the declaration order FeedForward, CausalBlock, CausalLM, Gate:
    /// index 2 is the only model, and index 3 is Gate, whose result is printed as "x + s * h".
    /// CausalLM uses stack, and Gate uses a scalar product inside a residual sum, so lowering has
    /// both of these cases to handle.
    /// </summary>
    internal const string Source = """
        // A transformer feed-forward network.
        module FeedForward(d_model: int, hidden: int, p: float = 0.1) {
            in x : [.., d_model]
            out : [.., d_model]
            out = x |> Linear(hidden) |> GELU |> Dropout(p) |> Linear(d_model)
        }

        module CausalBlock(d_model: int, heads: int, hidden: int, p: float = 0.1) {
            in x : [b, t, d_model]
            out : [b, t, d_model]
            let a = x + (x |> LayerNorm |> CausalSelfAttention(heads) |> Dropout(p))
            out = a + (a |> LayerNorm |> FeedForward(d_model, hidden, p))
        }

        model CausalLM(vocab: int, d_model: int, heads: int, hidden: int, layers: int, p: float = 0.1) {
            in tokens : [b, t]
            out : [b, t, vocab]
            out = tokens |> Embedding(vocab, d_model) |> PositionalEncoding
                |> stack(layers) { CausalBlock(d_model, heads, hidden, p) } |> LayerNorm |> Linear(vocab)
        }

        module Gate(d: int, s: float = 0.5) {
            in x : [n, d]
            out : [n, d]
            let h = x |> LayerNorm |> Linear(d) |> SiLU
            out = x + s * h
        }
        """;

    /// <summary>
    /// Parse throws on any syntax error, so bodies given here must parse. The codes array keeps the
    /// order of the diagnostics.
    /// </summary>
    private static DiagnosticsOf Check(string body, PrimitiveShapeRules rules = null)
    {
        var result = ModuleDsl.Check(ModuleDsl.Parse(body), rules);
        return new DiagnosticsOf(result, result.Diagnostics.Select(d => DslDiagnostics.Code(d.Id)).ToArray());
    }

    /// <summary>
    /// Holds the full result next to its codes, so a test can also read spans, messages and
    /// per-declaration results.
    /// </summary>
    private sealed record DiagnosticsOf(ShapeCheckResult Result, string[] Codes);

    [Fact]
    public void ParseGivesTheDeclarations()
    {
        var unit = ModuleDsl.Parse(Source);

        Assert.Equal(["FeedForward", "CausalBlock", "CausalLM", "Gate"], unit.Declarations.Select(d => d.Name));
        Assert.Equal(DeclarationKind.Model, unit.Declarations[2].Kind);
        // The pipes nest to the left: Result is (… |> LayerNorm) |> Linear, its Source ends in |>
        // LayerNorm, and the Source of that ends in |> stack, so the target of that third pipe is
        // the StackExpr.
        Assert.IsType<StackExpr>(((PipeExpr)((PipeExpr)((PipeExpr)unit.Declarations[2].Result).Source).Source).Target);
    }

    [Fact]
    public void ParseErrorStartsWithItsPosition()
    {
        var lexical = Assert.Throws<DslParseException>(() => ModuleDsl.Parse("module A(d: int) {\n  in x : [d]\n  out : [d]\n  out = x #\n}"));
        Assert.StartsWith("4:11: Unexpected character '#'.", lexical.Message);

        var grammar = Assert.Throws<DslParseException>(() => ModuleDsl.Parse("module A(d int) {}"));
        Assert.Equal("1:12: Expected ':' after the parameter name. (near 'int')", grammar.Message);
        // Line and column are 1-based and the offset is 0-based: "module A(d " is 11 characters,
        // so 'int' is at column 12 and offset 11. The message appends the nearby token.
        Assert.Equal(new SourcePosition(1, 12, 11), grammar.Span.Start);
    }

    [Fact]
    public void RecoveryListsEveryErrorInOrderAndKeepsTheDeclarationsAround()
    {
        const string broken = """
            module A(d: int) {
                in x : [n, d]
                out : [n, d]
                out = x |> Linear(d) # stray
            }

            module B(d: int) {
                in x : [n, d]
                out : [n, d]
                out = x |> Linear(
            }

            module C(d: int) {
                in x : [n, d]
                out : [n, d]
                out = x |> LayerNorm
            }
            """;

        var result = ModuleDsl.ParseRecovering(broken);

        Assert.False(result.Success);
        // Recovery reports each error in source order and keeps going, so it reports the stray
        // word after '#' and still reaches B and C.
        Assert.Equal(["4:26", "4:28", "11:1"], result.Errors.Select(e => e.Span.Start.ToString()));
        Assert.StartsWith("4:26: Unexpected character '#'", result.Errors[0].Message);
        Assert.Equal(["A", "B", "C"], result.Unit.Declarations.Select(d => d.Name));
        // C comes after both faults but keeps its whole body, so recovery does not spread damage
        // into later declarations.
        Assert.Equal("x |> LayerNorm", ModuleDsl.Print(result.Unit.Declarations[2].Result));
        Assert.True(ModuleDsl.ParseRecovering(Source).Success);
    }

    [Fact]
    public void CheckInfersEveryDeclarationsShapes()
    {
        var result = ModuleDsl.Check(ModuleDsl.Parse(Source));

        Assert.True(result.Success);
        // Results keep the declared dimension names, and "[.., d_model]" keeps its leading-axes
        // marker.
        Assert.Equal(
            ["[.., d_model]", "[b, t, d_model]", "[b, t, vocab]", "[n, d]"],
            result.Declarations.Select(d => d.Result!.ToString()));
        Assert.Equal("[b, t, d_model]", result.Declarations[1].Bindings["a"].ToString());
        Assert.Equal("[b, t]", result.Declarations[2].Inputs["tokens"].ToString());
    }

    [Fact]
    public void CheckReportsEachFaultWithItsIdAndSpan()
    {
        var unresolved = Check("module A(d: int) {\n in x : [n, d]\n out : [n, d]\n out = x |> Nope\n}");
        Assert.Equal(["AXDSL003"], unresolved.Codes);
        Assert.Equal("4:13", unresolved.Result.Diagnostics[0].Span.Start.ToString());
        Assert.Null(unresolved.Result.Declarations[0].Result);

        // Linear(e) turns [n, d] into [n, e], so the sum with x has unequal shapes and the message
        // names both of them.
        var residual = Check("module A(d: int, e: int) {\n in x : [n, d]\n out : [n, d]\n out = x + (x |> Linear(e))\n}");
        Assert.Equal(["AXDSL006"], residual.Codes);
        Assert.Contains("[n, d] and [n, e]", residual.Result.Diagnostics[0].Message);

        // A float parameter given where Linear expects an integer width yields AXDSL013.
        var argument = Check("module A(d: int, p: float) {\n in x : [n, d]\n out : [n, d]\n out = x |> Linear(p)\n}");
        Assert.Equal(["AXDSL013"], argument.Codes);

        // Conv1d's shape rule rejects the rank-1 input [d], which yields AXDSL012.
        var rule = Check("module A(d: int) {\n in x : [d]\n out : [d]\n out = x |> Conv1d(d, d, 3)\n}");
        Assert.Equal(["AXDSL012"], rule.Codes);

        // The body infers [n, e], but the declared output is [n, d], which yields AXDSL009.
        var output = Check("module A(d: int, e: int) {\n in x : [n, d]\n out : [n, d]\n out = x |> Linear(e)\n}");
        Assert.Equal(["AXDSL009"], output.Codes);

        // Two declarations named A yield exactly one code, so the repeated declaration raises
        // nothing else.
        var duplicate = Check("module A(d: int) {\n in x : [d]\n out : [d]\n out = x\n}\nmodule A(d: int) {\n in x : [d]\n out : [d]\n out = x\n}");
        Assert.Equal(["AXDSL002"], duplicate.Codes);
    }

    [Fact]
    public void CallerRulesAreRegisteredAndUsedByTheCheck()
    {
        // The registry is a mutable instance; registrations affect only the checks that are given
        // this object.
        var rules = PrimitiveShapeRules.CreateDefault();
        Assert.False(rules.IsRegistered("Pool2"));

        // The rule keeps the leading-axes flag and replaces the last dimension with 2, so x : [n,
        // d] becomes [n, 2] and matches the declared output.
        rules.Register("Pool2", (arguments, input) =>
            new InferredShape(input.HasLeadingAxes, [.. input.Dimensions.SkipLast(1), ShapeDim.Constant(2)]));
        const string body = "module A(d: int) {\n in x : [n, d]\n out : [n, 2]\n out = x |> Pool2\n}";

        Assert.True(Check(body, rules).Result.Success);
        Assert.Equal(["AXDSL003"], Check(body).Codes);
        Assert.True(rules.TryResolve("Pool2", out var resolved));
        // A resolved rule can be called directly: [d] with no arguments gives [2].
        Assert.Equal("[2]", resolved([], new InferredShape(false, [ShapeDim.Named("d")])).ToString());
        Assert.Contains("Pool2", rules.RegisteredNames());

        // Registering an existing name replaces its rule. A ShapeInferenceException thrown from a
        // rule ends up as a diagnostic carrying its message and does not escape Check.
        rules.Register("Linear", (_, _) => throw new ShapeInferenceException("no Linear here"));
        var replaced = Check(Source, rules);
        Assert.Contains("no Linear here", replaced.Result.Diagnostics[0].Message);
    }

    [Fact]
    public void HighlightClassifiesTokensInSourceOrder()
    {
        // Parameter names are classed as Parameter wherever they appear, other shape names as
        // Variable, the declaration name as Class, and primitives as Function.
        const string text = "// note\nmodule A(d: int) {\n in x : [n, d]\n out : [n, d]\n out = x |> Linear(d) + x\n}";

        var tokens = ModuleDsl.Highlight(text);
        // Each token's span gives offsets into the text, so slicing recovers the exact token text.
        string Render(SemanticToken token) =>
            text[token.Span.Start.Offset..token.Span.End.Offset] + ":" + token.Type;

        Assert.Equal(
            "// note:Comment module:Keyword A:Class d:Parameter int:Type in:Keyword x:Variable n:Variable d:Parameter "
            + "out:Keyword n:Variable d:Parameter out:Keyword =:Operator x:Variable |>:Operator Linear:Function "
            + "d:Parameter +:Operator x:Variable",
            string.Join(" ", tokens.Select(Render)));
        // A numeric default value produces a Number token.
        Assert.Contains(ModuleDsl.Highlight("model M(n: int = 3) { out = extern Foo }"), t => t.Type == SemanticTokenType.Number);
    }

    [Fact]
    public void PrintGivesCanonicalTextThatParsesBackEquivalent()
    {
        var unit = ModuleDsl.Parse(Source);

        var printed = ModuleDsl.Print(unit);

        // Printing loses nothing: the printed text parses to an equivalent unit, and printing that
        // unit again gives the same text.
        Assert.True(ModuleDsl.Equivalent(unit, ModuleDsl.Parse(printed)));
        Assert.Equal(printed, ModuleDsl.Print(ModuleDsl.Parse(printed)));
        Assert.Equal("x + s * h", ModuleDsl.Print(unit.Declarations[3].Result));
        var nested = ModuleDsl.Parse("module A() { out : [] out = (a |> b) * 2.0 + concat(axis: 1, c, (d + e)) }");
        // Parentheses are printed only where precedence needs them: (a |> b) is kept under '*',
        // while (d + e) is dropped inside the argument list.
        Assert.Equal("(a |> b) * 2.0 + concat(axis: 1, c, d + e)", ModuleDsl.Print(nested.Declarations[0].Result));
    }

    [Fact]
    public void CompareIgnoresLayoutButNotStructure()
    {
        var first = ModuleDsl.Parse("module A(d: int) { in x : [d] out : [d] out = x |> Linear(d) }");
        // This source differs only in its comment, whitespace, redundant parentheses and member
        // order (out comes before in), so it counts as equivalent.
        var second = ModuleDsl.Parse("// same\nmodule A(d : int)\n{\n  out = (x |> Linear(d))\n  out : [ d ]\n  in x : [d]\n}");
        var other = ModuleDsl.Parse("module A(d: int) { in x : [d] out : [d] out = x |> Linear(2) }");

        Assert.True(ModuleDsl.Equivalent(first, second));
        Assert.Equal(ModuleDsl.Canonicalize(first), ModuleDsl.Canonicalize(second));
        Assert.False(ModuleDsl.Equivalent(first, other));
        // Canonical form is an s-expression of the tree, which leaves out layout.
        Assert.Equal("(pipe (name x) (call (name Linear) (args (name d))))", ModuleDsl.Canonicalize(first.Declarations[0].Result));
    }

    [Fact]
    public void LowerGivesOneModuleClassPerDeclarationOverTheArchetypes()
    {
        var unit = ModuleDsl.Parse(Source);

        // Lowering takes the unit together with its check result and the target namespace.
        var code = ModuleLowering.LowerToCSharp(unit, ModuleDsl.Check(unit), "Demo.Models");

        Assert.Contains("namespace Demo.Models", code);
        // FeedForward's body matches a framework archetype, so it lowers to one framework
        // FeedForward with a GELU activation factory instead of a chain of layers.
        Assert.Contains("new global::Alreto.NN.FeedForward(d_model, hidden, p, dtype ?? global::Alreto.Core.Dtype.Default, device, activation: static () => new global::Alreto.NN.GELU(\"none\"))", code);
        Assert.Contains("new global::Alreto.NN.CausalDecoderLayer(d_model, heads, hidden, p, ", code);
        // The arguments follow the framework constructor's order (layers comes before hidden), not
        // the declaration's order, and a literal is inserted after p.
        Assert.Contains("new global::Alreto.NN.CausalLanguageModel(vocab, d_model, heads, layers, hidden, p, 5000, ", code);
        // Gate's "x + s * h" lowers to a Residual of Identity and a Scale whose factor is s cast
        // to double.
        Assert.Contains("new global::Alreto.NN.Residual(new global::Alreto.NN.Identity(), new global::Alreto.NN.Scale((double)(s), ", code);
        // Splitting on the class keyword gives one more piece than there are classes, so the 4
        // here is one class per declaration.
        Assert.Equal(4, code.Split("public sealed class ").Length - 1);
    }

    [Fact]
    public void AFeedForwardBodyOffTheArchetypeLowersAsAGeneralTreeOrIsRefused()
    {
        static string Lower(string body)
        {
            // The declared output [.., e] may differ in width from the input [.., d], so a body
            // can end on a new width.
            var unit = ModuleDsl.Parse("module P(d: int, hidden: int, e: int, p: float) {\n in x : [.., d]\n out : [.., e]\n" + body + "\n}");
            return ModuleLowering.LowerToCSharp(unit, ModuleDsl.Check(unit), "Demo");
        }

        // Ending with Linear(e) does not fit the archetype, so it lowers as a general tree of
        // separate layers.
        var widened = Lower(" out = x |> Linear(hidden) |> GELU |> Dropout(p) |> Linear(e)");
        Assert.DoesNotContain("Alreto.NN.FeedForward", widened);
        Assert.Contains("new global::Alreto.NN.Linear(e, ", widened);

        // A literal width is written straight into the constructor call.
        var literal = Lower(" out = x |> Linear(256) |> GELU |> Dropout(p) |> Linear(e)");
        Assert.Contains("new global::Alreto.NN.Linear(256, ", literal);

        // The product of two branches has no lowering, so LoweringException is thrown and its
        // message names the elementwise product.
        var gated = Assert.Throws<LoweringException>(() => Lower(" let h = (x |> Linear(hidden) |> SiLU) * (x |> Linear(hidden))\n out = h |> Dropout(p) |> Linear(e)"));
        Assert.Contains("elementwise product", gated.Message);
    }

    [Fact]
    public void LoweringRefusesAUnitThatFailedItsCheck()
    {
        var unit = ModuleDsl.Parse("module A(d: int) {\n in x : [n, d]\n out : [n, d]\n out = x |> Nope\n}");

        // A unit whose check failed is refused before any code is produced.
        var error = Assert.Throws<LoweringException>(() => ModuleLowering.LowerToCSharp(unit, ModuleDsl.Check(unit), "Demo"));
        Assert.Contains("failed the shape check", error.Message);
    }

    [Fact]
    public void DiagnosticCodesRunFromOneToFifteen()
    {
        // The codes run AXDSL001 to AXDSL015 in order; the format "000" pads each number to three
        // digits.
        Assert.Equal(Enumerable.Range(1, 15).Select(n => $"AXDSL{n:000}"), DslDiagnostics.All.Select(d => d.Code));
        Assert.Equal("AXDSL006", DslDiagnostics.Code(DslDiagnosticId.ResidualShapeMismatch));
        Assert.Equal("DSL generated module name collision", DslDiagnostics.Title(DslDiagnosticId.ModuleNameCollision));
        Assert.Equal(DslDiagnosticId.ParseError, DslDiagnostics.Describe(DslDiagnosticId.ParseError).Id);
        // An id outside the defined range makes Describe throw instead of returning an entry.
        Assert.Throws<ArgumentOutOfRangeException>(() => DslDiagnostics.Describe((DslDiagnosticId)99));
    }
}
