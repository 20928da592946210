using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Alreto.Dsl;

/// <summary>
/// Lowers a checked <see cref="CompilationUnit"/> to the concrete composite tree — the shared IR that
/// every codegen target renders. The emitted descriptor names the canonical <c>Alreto.NN.*</c> modules
/// (and the <c>Alreto.Audio.*</c> transform primitives) by their documented constructors,
/// so a DSL declaration behaves like the library module it lowers to. The C# target renders the
/// tree to source through <see cref="LowerToCSharp"/>.
/// </summary>
public static class ModuleLowering
{
    // The canonical module types a DSL declaration lowers to.
    private const string Nn = "global::Alreto.NN.";
    private const string IdentityType = "global::Alreto.NN.Identity";
    private const string SequentialType = "global::Alreto.NN.Sequential";
    private const string ResidualType = "global::Alreto.NN.Residual";
    private const string ConcatType = "global::Alreto.NN.Concat";
    private const string ScaleType = "global::Alreto.NN.Scale";

    /// <summary>
    /// The shared dtype argument every canonical parameterized module appends, resolving an unspecified
    /// dtype to the process default.
    /// </summary>
    private const string DtypeArg = "dtype ?? global::Alreto.Core.Dtype.Default";

    // The library's own default `max_length = 5000`, used when a transformer omits PositionalEncoding.
    private const string DefaultMaxLength = "5000";

    // Self-attention primitive names the gated-feed-forward and decoder-block archetypes find in a body.
    private static readonly string[] AttentionNames = ["CausalSelfAttention", "SelfAttention", "MultiHeadAttention"];

    // Activation primitives with no constructor arguments, and the canonical Alreto.NN module each is.
    private static readonly Dictionary<string, string> ActivationConstructors = new(StringComparer.Ordinal)
    {
        ["ReLU"] = "new global::Alreto.NN.ReLU()",
        ["SiLU"] = "new global::Alreto.NN.SiLU()",
        ["Sigmoid"] = "new global::Alreto.NN.Sigmoid()",
        ["Tanh"] = "new global::Alreto.NN.Tanh()",
        ["Identity"] = "new global::Alreto.NN.Identity()",
        ["GELU"] = "new global::Alreto.NN.GELU(\"none\")",
    };

    /// <summary>Lowers the checked unit and renders it to C# source in <paramref name="namespaceName"/>.</summary>
    public static string LowerToCSharp(CompilationUnit unit, ShapeCheckResult check, string namespaceName)
    {
        Guard.NotNull(namespaceName, nameof(namespaceName));
        return ModuleEmitter.Emit(Lower(unit, check), namespaceName);
    }

    internal static ModulePlan Lower(CompilationUnit unit, ShapeCheckResult check)
    {
        Guard.NotNull(unit, nameof(unit));
        Guard.NotNull(check, nameof(check));

        // Lowering trusts shapes and widths that only a successful shape check guarantees, so a
        // failed check is refused outright rather than lowered partially.
        if (!check.Success)
        {
            throw new LoweringException("Cannot lower a unit that failed the shape check.");
        }

        // If two declarations share a name, the later one wins this lookup. Every declaration is
        // still emitted in the loop below, once for each occurrence.
        var byName = new Dictionary<string, Declaration>(StringComparer.Ordinal);
        foreach (var declaration in unit.Declarations)
        {
            byName[declaration.Name] = declaration;
        }

        // Emission keeps the source declaration order, one module per declaration, so the plan
        // mirrors the unit one-to-one.
        var emitted = new List<EmittedModule>(unit.Declarations.Count);
        foreach (var declaration in unit.Declarations)
        {
            emitted.Add(LowerDeclaration(declaration, byName));
        }

        return new ModulePlan(emitted);
    }

    private static EmittedModule LowerDeclaration(Declaration declaration, IReadOnlyDictionary<string, Declaration> byName)
    {
        // A declaration naming embedding / transformer-stack structure is a causal language model; one
        // applying attention is a causal block; one that is exactly a projection, activation, dropout and
        // projection is a feed-forward network (the canonical FeedForward), and one gating two projections
        // with an elementwise product is the gated form (canonical SwiGLU); otherwise it lowers to a
        // descriptor tree general over the composite grammar, preserving the declared parameter order as
        // the constructor signature. A body an archetype misses falls through to general lowering.
        if (IsModel(declaration))
        {
            // Order matters: a model body usually also contains attention, so the model test must
            // run before the block test. Otherwise an embedding-and-stack model would be tried as
            // a single decoder block.
            return TryArchetype(() => LowerCausalModel(declaration, byName)) ?? LowerGeneral(declaration, byName);
        }

        if (ContainsAttention(declaration))
        {
            return TryArchetype(() => LowerCausalBlock(declaration, byName)) ?? LowerGeneral(declaration, byName);
        }

        if (IsFeedForwardArchetype(declaration))
        {
            // IsFeedForwardArchetype checks only the four-stage shape. LowerFeedForward still
            // misses when a width is not a declared parameter, the output width is not the input's,
            // or the activation has no canonical module, and such a body lowers as a general tree.
            return TryArchetype(() => LowerFeedForward(declaration)) ?? LowerGeneral(declaration, byName);
        }

        // Only a body that is neither a model, an attention block nor an exact feed-forward chain
        // reaches the SwiGLU attempt, and any pattern miss there falls back to general lowering.
        return TryArchetype(() => LowerSwiGLU(declaration)) ?? LowerGeneral(declaration, byName);
    }

    // Runs an archetype lowering, yielding its emission on a match and null when the body is none of that
    // archetype's shape — leaving the declaration to a more general lowering.
    private static EmittedModule? TryArchetype(Func<EmittedModule> lower)
    {
        // Only LoweringException is absorbed. Any other exception, such as an InvalidCastException
        // from a malformed tree, still propagates rather than silently turning into general
        // lowering.
        try
        {
            return lower();
        }
        catch (LoweringException)
        {
            return null;
        }
    }

    /// <summary>Whether the body is exactly <c>Linear(Hidden) | Activation | Dropout(rate) | Linear</c>.</summary>
    private static bool IsFeedForwardArchetype(Declaration declaration)
    {
        List<Expr> stages;
        try
        {
            // Flatten throws on any body that is not a linear pipe chain, for example a binary
            // product. That counts as "not this archetype" rather than as an error.
            stages = Flatten(declaration, declaration.Result);
        }
        catch (LoweringException)
        {
            return false;
        }

        // Only an exact four-stage chain matches. Stage 1 must be a bare name, the activation, and
        // is not checked against known activations here, so an unknown one is caught later by
        // ActivationArgument.
        return stages.Count == 4
            && IsCall(stages[0], "Linear")
            && stages[1] is NameExpr
            && IsCall(stages[2], "Dropout")
            && IsCall(stages[3], "Linear");
    }

    private static bool IsCall(Expr expr, string callee)
        => expr is CallExpr { Callee: NameExpr { Name: var name } } && name == callee;

    private static bool IsModel(Declaration declaration)
        => declaration.Kind == DeclarationKind.Model || FindCall(declaration, "Embedding") is not null || FindStack(declaration) is not null;

    private static bool ContainsAttention(Declaration declaration)
        => AttentionNames.Any(name => FindCall(declaration, name) is not null);

    private static EmittedModule LowerFeedForward(Declaration declaration)
    {
        var stages = Flatten(declaration, declaration.Result);

        // A ReLU activation lowers to the canonical FeedForward and takes its default;
        // any other activation lowers to the equivalent composite with that activation spelled out.
        var activation = ((NameExpr)stages[1]).Name;

        // The feature width comes from the input's shape and not from a Linear argument. For an
        // input shaped [batch, seq, d_model] with d_model declared as a parameter, this yields
        // "d_model".
        var featureParam = InputFeatureParam(declaration);
        // FindCall returns the first Linear in source order, which is the inner projection at
        // stage 0. Its argument 0 is therefore the hidden width, not the output width.
        var innerCall = FindCall(declaration, "Linear")
            ?? throw new LoweringException($"module '{declaration.Name}' has no Linear projection to lower as a feed-forward network.");
        var innerParam = ParamArgument(declaration, innerCall, 0, "Linear inner width");
        var dropoutParam = DropoutParam(declaration);
        // The canonical FeedForward projects back to its input width, so the final Linear must too.
        if (!string.Equals(ParamArgument(declaration, (CallExpr)stages[3], 0, "Linear output width"), featureParam, StringComparison.Ordinal))
        {
            throw new LoweringException($"module '{declaration.Name}' projects to a width other than its input width '{featureParam}'.");
        }

        // With ReLU, the short EmittedModule form passes just the three widths. This relies on the
        // canonical FeedForward's default activation.
        if (string.Equals(activation, "ReLU", StringComparison.Ordinal))
        {
            return new EmittedModule(declaration.Name,
                $"The DSL feed-forward module {declaration.Name}, lowered to the canonical FeedForward composite.",
                CtorParams(declaration), "global::Alreto.NN.FeedForward", [featureParam, innerParam, dropoutParam]);
        }

        // The non-ReLU path builds an explicit leaf so that dtype and device come before the named
        // activation argument; the argument order follows the FeedForward constructor.
        var node = CompositeNode.Leaf("global::Alreto.NN.FeedForward",
            featureParam, innerParam, dropoutParam, DtypeArg, "device", ActivationArgument(declaration, activation));
        return new EmittedModule(declaration.Name,
            $"The DSL feed-forward module {declaration.Name}, lowered to the canonical FeedForward composite.",
            CtorParams(declaration), node);
    }

    private static EmittedModule LowerSwiGLU(Declaration declaration)
    {
        var roles = SwiGLURolesOf(declaration);
        var featureParam = InputFeatureParam(declaration);

        // SiLU is the gated constructor's own default activation, so it lowers without one; any other
        // activation lowers through the trailing argument the composite exposes.
        var trailing = new List<string> { featureParam, roles.FeedForwardDim, roles.Dropout, DtypeArg, "device" };
        if (!string.Equals(roles.Activation, "SiLU", StringComparison.Ordinal))
        {
            trailing.Add(ActivationArgument(declaration, roles.Activation));
        }

        return new EmittedModule(declaration.Name,
            $"The DSL gated feed-forward module {declaration.Name}, lowered to the canonical SwiGLU composite.",
            CtorParams(declaration), CompositeNode.Leaf("global::Alreto.NN.SwiGLU", trailing.ToArray()));
    }

    /// <summary>
    /// The hyperparameters a gated-feed-forward body names: the gated inner width, the declared dropout
    /// rate, and the activation of the gated branch.
    /// </summary>
    private readonly record struct SwiGLURoles(string FeedForwardDim, string Dropout, string Activation);

    private static SwiGLURoles SwiGLURolesOf(Declaration declaration)
    {
        // Pattern the body from its outside in: the result must end in a down Linear, whose source
        // must be a Dropout, whose source is the gated product.
        if (declaration.Result is not PipeExpr { Target: CallExpr lastStage } outer || !IsCall(lastStage, "Linear"))
        {
            throw new LoweringException($"module '{declaration.Name}' does not project a gated inner activation through a down Linear.");
        }

        // The Dropout call's argument, not a separate search, supplies the rate. That ties the
        // rate to this exact stage.
        if (outer.Source is not PipeExpr { Target: CallExpr { Callee: NameExpr { Name: "Dropout" } } droppedCall } dropped)
        {
            throw new LoweringException($"module '{declaration.Name}' does not drop out its gated inner activation.");
        }

        var bindings = new Dictionary<string, Expr>(StringComparer.Ordinal);
        foreach (var binding in declaration.Bindings)
        {
            bindings[binding.Name] = binding.Value;
        }

        // The product is usually bound to a name, such as "h = a * b", so the name is followed
        // through bindings until it reaches a non-name expression.
        if (Resolve(dropped.Source, bindings) is not BinaryExpr { Operator: BinaryOperator.Scale } product)
        {
            throw new LoweringException($"module '{declaration.Name}' does not gate two projections with an elementwise product.");
        }

        // The two sides may be written in either order; the shape of each branch tells gate from
        // up.
        var (gate, up) = GateAndUp(declaration, product, bindings);
        var gateParam = ParamArgument(declaration, (CallExpr)gate[0], 0, "gate width");
        var upParam = ParamArgument(declaration, (CallExpr)up[0], 0, "up width");
        // Gate and up must project to the same declared width parameter, since SwiGLU takes a
        // single hidden width. Comparing names is enough, because both were checked to be
        // parameters.
        if (!string.Equals(gateParam, upParam, StringComparison.Ordinal))
        {
            throw new LoweringException($"module '{declaration.Name}' gates a width '{gateParam}' projection against a width '{upParam}' projection.");
        }

        // SwiGLU projects back to its input width, so the down Linear must too.
        if (!string.Equals(ParamArgument(declaration, lastStage, 0, "down width"), InputFeatureParam(declaration), StringComparison.Ordinal))
        {
            throw new LoweringException($"module '{declaration.Name}' projects down to a width other than its input width.");
        }

        var droppedParam = ParamArgument(declaration, droppedCall, 0, "dropout");
        // GateAndUp guarantees that gate has exactly two stages, with a NameExpr at index 1, so
        // this cast cannot fail.
        var activation = ((NameExpr)gate[1]).Name;
        return new SwiGLURoles(gateParam, droppedParam, activation);
    }

    /// <summary>
    /// Splits the Scale's two sides into the gate and up branches by shape: a branch leading through an
    /// activation to a projection is the gate; the other is the up projection.
    /// </summary>
    private static (List<Expr> Gate, List<Expr> Up) GateAndUp(Declaration declaration, BinaryExpr product, IReadOnlyDictionary<string, Expr> bindings)
    {
        var left = Flatten(declaration, product.Left);
        var right = Flatten(declaration, product.Right);
        if (IsGate(left) && IsUp(right))
        {
            return (left, right);
        }

        if (IsGate(right) && IsUp(left))
        {
            return (right, left);
        }

        throw new LoweringException($"module '{declaration.Name}' does not gate an activated projection against a plain projection.");
    }

    /// <summary>
    /// The gate is exactly Linear followed by an activation name; a longer chain is not a gate.
    /// </summary>
    private static bool IsGate(List<Expr> stages) => stages.Count == 2 && IsCall(stages[0], "Linear") && stages[1] is NameExpr;

    private static bool IsUp(List<Expr> stages) => stages.Count == 1 && IsCall(stages[0], "Linear");

    private static Expr Resolve(Expr expr, IReadOnlyDictionary<string, Expr> bindings)
        => expr is NameExpr { Name: var name } && bindings.TryGetValue(name, out var bound) ? Resolve(bound, bindings) : expr;

    private static string ActivationArgument(Declaration declaration, string activation)
    {
        if (!ActivationConstructors.TryGetValue(activation, out var constructor))
        {
            throw new LoweringException($"module '{declaration.Name}' declares a '{activation}' activation, which has no canonical Alreto.NN module to lower to.");
        }

        // The activation is passed as a static lambda, so each construction builds a fresh module
        // instead of sharing one instance.
        return $"activation: static () => {constructor}";
    }

    private static EmittedModule LowerCausalBlock(Declaration declaration, IReadOnlyDictionary<string, Declaration> byName)
    {
        var roles = BlockRolesOf(declaration);
        // BlockRolesOf returns positions in the block's own signature. Here they are mapped back
        // to names, so the emitted argument order is embed, heads, ff, dropout whatever the
        // declaration order.
        var embedParam = declaration.Parameters[roles.EmbedDim].Name;
        var headsParam = declaration.Parameters[roles.NumHeads].Name;
        var ffParam = declaration.Parameters[roles.FeedForwardDim].Name;
        var dropoutParam = declaration.Parameters[roles.Dropout].Name;

        // CausalDecoderLayer always constructs its FeedForward's hidden ReLU, so a declared ReLU
        // inner activation is that default and omitted; any other activation of the block's
        // FeedForward network is looked up and forwarded through the block's trailing argument.
        return new EmittedModule(declaration.Name,
            $"The DSL causal block {declaration.Name}, lowered to the canonical CausalDecoderLayer composite.",
            CtorParams(declaration), "global::Alreto.NN.CausalDecoderLayer",
            [embedParam, headsParam, ffParam, dropoutParam],
            BlockActivationTrailing(declaration, byName));
    }

    /// <summary>
    /// Trailing constructor arguments a transformer emission forwards from a block's feed-forward
    /// network: the block's <c>CausalDecoderLayer</c> hidden activation. A ReLU activation, or a network
    /// that is not a feed-forward declaration, forwards nothing; a declared activation with no canonical
    /// module to lower to is itself a lowering miss.
    /// </summary>
    private static string[] BlockActivationTrailing(Declaration block, IReadOnlyDictionary<string, Declaration> byName)
    {
        // A causal block without a FeedForward call is a lowering miss, so the caller's
        // TryArchetype falls back to general lowering.
        var feedForwardCall = FindCall(block, "FeedForward")
            ?? throw new LoweringException($"block '{block.Name}' has no FeedForward network to lower.");
        var feedForwardCallee = feedForwardCall.Callee is NameExpr ffName
            ? ffName.Name
            : throw new LoweringException($"block '{block.Name}' calls an unnamed FeedForward network.");

        // A FeedForward callee that is not declared in this unit, or that is not the exact
        // four-stage archetype, keeps the library's default ReLU and forwards no activation.
        if (!byName.TryGetValue(feedForwardCallee, out var feedForward) || !IsFeedForwardArchetype(feedForward))
        {
            return [];
        }

        // IsFeedForwardArchetype has already verified four stages with a name at index 1, so this
        // index and cast are safe.
        var activation = ((NameExpr)Flatten(feedForward, feedForward.Result)[1]).Name;
        return string.Equals(activation, "ReLU", StringComparison.Ordinal)
            ? []
            : [ActivationArgument(feedForward, activation)];
    }

    private static EmittedModule LowerCausalModel(Declaration declaration, IReadOnlyDictionary<string, Declaration> byName)
    {
        // Expected model shape: Embedding | PositionalEncoding | stack of blocks | LayerNorm |
        // Linear, exactly five stages.
        var stages = Flatten(declaration, declaration.Result);
        if (stages.Count != 5)
        {
            throw new LoweringException($"model '{declaration.Name}' does not match the causal language model pattern (expected 5 stages, found {stages.Count}).");
        }

        var embed = AsCall(stages[0], "Embedding", declaration.Name);
        var maxLength = PositionalMaxLength(stages[1], declaration.Name);
        var stack = stages[2] as StackExpr
            ?? throw new LoweringException($"model '{declaration.Name}' expects a stack of decoder blocks as its third stage.");

        // LayerNorm must appear bare. A call such as LayerNorm(eps) is rejected, because the
        // composite builds its own final norm.
        RequireName(stages[3], "LayerNorm", declaration.Name);
        var head = AsCall(stages[4], "Linear", declaration.Name);

        var vocabParam = ArgName(embed, 0, declaration.Name, "Embedding vocabulary");
        var embedParam = ArgName(embed, 1, declaration.Name, "Embedding width");
        var headOut = ArgName(head, 0, declaration.Name, "output projection width");
        // The head must project back to the embedding vocabulary. This is compared by parameter
        // name, so two different parameters with equal values still miss.
        if (!string.Equals(vocabParam, headOut, StringComparison.Ordinal))
        {
            throw new LoweringException($"model '{declaration.Name}' embeds vocabulary '{vocabParam}' but projects to '{headOut}'.");
        }

        // The model hands its layer count and its stacked block's own hyperparameters to the
        // library's CausalLanguageModel composite, which builds the stack and the head itself.
        var layers = StackCount(stack, $"model '{declaration.Name}'");
        // The stack body must be a direct call to a named block, such as Block(d_model, heads, ff,
        // p). A pipe or an extern inside the stack misses the archetype.
        var blockCall = stack.Body as CallExpr
            ?? throw new LoweringException($"model '{declaration.Name}' expects a block construction inside its stack.");
        var blockName = (blockCall.Callee as NameExpr)?.Name
            ?? throw new LoweringException($"model '{declaration.Name}' expects a named decoder block inside its stack.");

        if (!byName.TryGetValue(blockName, out var block))
        {
            throw new LoweringException($"model '{declaration.Name}' stacks unknown block '{blockName}'.");
        }

        var blockRoles = BlockRolesOf(block);
        // The block's role positions index into the arguments of the model's call to the block.
        // For example, if heads is the block's parameter 1, the model's second argument to the
        // block is taken as the head count.
        var headsParam = BlockArgName(blockCall, blockRoles.NumHeads, declaration.Name, blockName, "attention heads");
        var innerParam = BlockArgName(blockCall, blockRoles.FeedForwardDim, declaration.Name, blockName, "feed-forward width");
        var dropoutParam = BlockArgName(blockCall, blockRoles.Dropout, declaration.Name, blockName, "dropout");

        return new EmittedModule(declaration.Name,
            $"The DSL causal language model {declaration.Name}, lowered to the canonical CausalLanguageModel composite.",
            CtorParams(declaration), "global::Alreto.NN.CausalLanguageModel",
            [vocabParam, embedParam, headsParam, layers, innerParam, dropoutParam, maxLength],
            BlockActivationTrailing(block, byName));
    }

    /// <summary>
    /// Resolves a block's embedding width, attention heads, inner feed-forward width, and dropout rate as
    /// the parameter positions the corresponding roles occupy in its signature — the positions
    /// <see cref="LowerCausalBlock"/> emits them in and the model hands the library composite.
    /// </summary>
    private static BlockRoles BlockRolesOf(Declaration block)
    {
        // The embedding width is whichever parameter names the block input's feature axis. It must
        // also be a declared parameter, otherwise ParamIndex throws.
        var embedIndex = ParamIndex(block, InputFeatureParam(block));
        // The attention primitives are tried in the order of AttentionNames, so
        // CausalSelfAttention wins when a block contains more than one kind.
        var attentionCall = AttentionNames.Select(name => FindCall(block, name))
            .FirstOrDefault(call => call is not null)
            ?? throw new LoweringException($"block '{block.Name}' has no self-attention to lower.");
        var headsIndex = ParamIndex(block, ParamArgument(block, attentionCall, 0, "attention heads"));

        var feedForwardCall = FindCall(block, "FeedForward")
            ?? throw new LoweringException($"block '{block.Name}' has no FeedForward network to lower.");
        // Argument 1 of FeedForward is taken as its inner width, and argument 0 as its input
        // width. Only the inner width is a role here.
        var innerIndex = ParamIndex(block, ParamArgument(block, feedForwardCall, 1, "feed-forward width"));

        var dropoutIndex = ParamIndex(block, DropoutParam(block));

        return new BlockRoles(embedIndex, headsIndex, innerIndex, dropoutIndex);
    }

    /// <summary>
    /// The hyperparameters a causal-block body names: its embedding width (the feature axis of its
    /// input), its self-attention head count, its feed-forward inner width, and its declared dropout
    /// rate. Each is a signature parameter's position.
    /// </summary>
    private readonly record struct BlockRoles(int EmbedDim, int NumHeads, int FeedForwardDim, int Dropout);

    private static string InputFeatureParam(Declaration declaration)
    {
        if (declaration.Inputs.Count == 0)
        {
            throw new LoweringException($"declaration '{declaration.Name}' has no input to derive its model width from.");
        }

        var dimensions = declaration.Inputs[0].Shape.Dimensions;
        // The scan runs from the last axis backwards and stops at the first named axis that is
        // also a declared parameter. For [batch, seq, d_model] it returns d_model; literal axes
        // and non-parameter names are skipped.
        for (var index = dimensions.Count - 1; index >= 0; index--)
        {
            if (dimensions[index] is NamedDimension { Name: var name } && ParamIndexOrNull(declaration, name) is not null)
            {
                return name;
            }
        }

        throw new LoweringException($"declaration '{declaration.Name}' has no hyperparameter feature axis on its input.");
    }

    private static string DropoutParam(Declaration declaration)
    {
        var dropout = FindCall(declaration, "Dropout")
            ?? throw new LoweringException($"declaration '{declaration.Name}' has no Dropout to derive its dropout rate from.");
        return ParamArgument(declaration, dropout, 0, "dropout");
    }

    /// <summary>
    /// Flattens the declaration's dataflow into its stages in source order, inlining any binding the
    /// pipe's source names; a source name that is no binding (the input) contributes no stage.
    /// </summary>
    private static List<Expr> Flatten(Declaration declaration, Expr expr)
    {
        var bindings = new Dictionary<string, Expr>(StringComparer.Ordinal);
        foreach (var let in declaration.Bindings)
        {
            bindings[let.Name] = let.Value;
        }

        var stages = new List<Expr>();
        // Pipes recurse on their source first, so stages come out in source order. A pipe target
        // is appended as a single stage without being walked.
        Walk(expr, bindings, stages);
        return stages;
    }

    private static void Walk(Expr expr, IReadOnlyDictionary<string, Expr> bindings, List<Expr> stages)
    {
        switch (expr)
        {
            case PipeExpr pipe:
                Walk(pipe.Source, bindings, stages);
                stages.Add(pipe.Target);
                break;
            // A name that is not a binding, typically the declared input, ends the chain and adds
            // no stage.
            case NameExpr name:
                if (bindings.TryGetValue(name.Name, out var bound))
                {
                    Walk(bound, bindings, stages);
                }

                break;
            default:
                // Any other node, such as a call over a value, a product or a concatenation, makes
                // the body non-linear. Archetype checks rely on this exception to mean "no match".
                throw new LoweringException("model body is not a linear dataflow pipe and cannot be lowered.");
        }
    }

    private static List<CtorParam> CtorParams(Declaration declaration)
    {
        var result = new List<CtorParam>(declaration.Parameters.Count);
        foreach (var parameter in declaration.Parameters)
        {
            // The constructor parameters copy the declaration's order, so callers of the generated
            // class pass hyperparameters positionally in DSL order.
            result.Add(new CtorParam(parameter.Name, CsType(parameter.Type), DefaultLiteral(parameter.Default)));
        }

        return result;
    }

    private static string CsType(ScalarType type) => type switch
    {
        ScalarType.Int => "int",
        ScalarType.Float => "double",
        ScalarType.Bool => "bool",
        _ => throw new LoweringException($"unsupported scalar type {type}."),
    };

    private static string? DefaultLiteral(Expr? expr) => expr switch
    {
        null => null,
        LiteralExpr { Value: long l } => l.ToString(CultureInfo.InvariantCulture),
        LiteralExpr { Value: double d } => d.ToString("R", CultureInfo.InvariantCulture),
        LiteralExpr { Value: bool b } => b ? "true" : "false",
        _ => throw new LoweringException("unsupported hyperparameter default."),
    };

    // Expression helpers.

    private static CallExpr AsCall(Expr expr, string callee, string owner)
        => expr is CallExpr call && (call.Callee as NameExpr)?.Name == callee
            ? call
            : throw new LoweringException($"'{owner}' expects a {callee} stage.");

    private static void RequireName(Expr expr, string name, string owner)
    {
        if ((expr as NameExpr)?.Name != name)
        {
            throw new LoweringException($"'{owner}' expects a {name} stage.");
        }
    }

    /// <summary>
    /// Resolves the sequence length a transformer's <c>PositionalEncoding</c> stage names, as the
    /// <c>max_length</c> argument its emission passes the library composite. A bare
    /// <c>PositionalEncoding</c> names the library's own default (<c>max_length = 5000</c>); a
    /// <c>PositionalEncoding(arg)</c> names its single argument, which the emission spells out.
    /// </summary>
    private static string PositionalMaxLength(Expr expr, string owner)
    {
        if (expr is NameExpr { Name: "PositionalEncoding" })
        {
            return DefaultMaxLength;
        }

        // Only a single-argument form is accepted. PositionalEncoding with two or more arguments
        // falls through to the error.
        if (expr is CallExpr { Callee: NameExpr { Name: "PositionalEncoding" }, Arguments.Count: 1 } call)
        {
            return RenderScalar(call.Arguments[0]);
        }

        throw new LoweringException($"'{owner}' expects a PositionalEncoding stage.");
    }

    // Resolves a call argument the DSL writes as a name; the emission spells each name out as that
    // parameter's own identifier.
    private static string ArgName(CallExpr call, int index, string owner, string role)
        => index < call.Arguments.Count && call.Arguments[index] is NameExpr { Name: var name }
            ? name
            : throw new LoweringException($"'{owner}' requires a hyperparameter for its {role}.");

    // Resolves the argument the stacked block call passes at the position the block's own parameter
    // for that role occupies, which the DSL writes as a parameter name.
    private static string BlockArgName(CallExpr blockCall, int index, string owner, string block, string role)
        => index < blockCall.Arguments.Count && blockCall.Arguments[index] is NameExpr { Name: var name }
            ? name
            : throw new LoweringException($"'{owner}' does not pass a hyperparameter to block '{block}' for its {role}.");

    // Validates and resolves the declared parameter an archetype's call names in one of its roles,
    // which the DSL writes as a parameter name; any non-parameter argument is a lowering miss.
    private static string ParamArgument(Declaration declaration, CallExpr call, int index, string role)
        => index < call.Arguments.Count && call.Arguments[index] is NameExpr { Name: var name } && ParamIndexOrNull(declaration, name) is not null
            ? name
            : throw new LoweringException($"declaration '{declaration.Name}' requires a hyperparameter for its {role}.");

    private static int ParamIndex(Declaration declaration, string name) => ParamIndexOrNull(declaration, name)
        ?? throw new LoweringException($"declaration '{declaration.Name}' has no hyperparameter '{name}'.");

    /// <summary>
    /// This is a linear scan returning the first match, so with duplicate parameter names the
    /// earliest index wins.
    /// </summary>
    private static int? ParamIndexOrNull(Declaration declaration, string name)
    {
        for (var index = 0; index < declaration.Parameters.Count; index++)
        {
            if (string.Equals(declaration.Parameters[index].Name, name, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return null;
    }

    /// <summary>
    /// The first call whose callee is the named primitive in the body, searched through every nesting
    /// form the grammar admits: call callees and arguments as well as the container forms that hold
    /// expressions rather than calls.
    /// </summary>
    private static CallExpr? FindCall(Declaration declaration, string callee)
    {
        foreach (var expr in Expressions(declaration))
        {
            if (FindCall(expr, callee) is { } call)
            {
                return call;
            }
        }

        return null;
    }

    private static CallExpr? FindCall(Expr expr, string callee)
    {
        switch (expr)
        {
            case CallExpr call:
                if ((call.Callee as NameExpr)?.Name == callee)
                {
                    return call;
                }

                // The callee is searched before the arguments, and the first argument match wins:
                // the search is depth-first in source order.
                return FindCall(call.Callee, callee)
                    ?? call.Arguments.Select(a => FindCall(a, callee)).FirstOrDefault(c => c is not null);
            case PipeExpr pipe:
                return FindCall(pipe.Source, callee) ?? FindCall(pipe.Target, callee);
            case BinaryExpr binary:
                return FindCall(binary.Left, callee) ?? FindCall(binary.Right, callee);
            case ConcatExpr concat:
                return concat.Items.Select(i => FindCall(i, callee)).FirstOrDefault(c => c is not null);
            case StackExpr stack:
                // The search descends into the stack body, so a call inside a repeated block is
                // found, for example a Linear inside a stacked body.
                return FindCall(stack.Count, callee) ?? FindCall(stack.Body, callee);
            default:
                return null;
        }
    }

    /// <summary>The declaration's first stack construction, searched through every nesting form.</summary>
    private static StackExpr? FindStack(Declaration declaration)
    {
        foreach (var expr in Expressions(declaration))
        {
            if (FindStack(expr) is { } stack)
            {
                return stack;
            }
        }

        return null;
    }

    private static StackExpr? FindStack(Expr expr)
        => expr switch
        {
            StackExpr stack => stack,
            PipeExpr pipe => FindStack(pipe.Source) ?? FindStack(pipe.Target),
            BinaryExpr binary => FindStack(binary.Left) ?? FindStack(binary.Right),
            ConcatExpr concat => concat.Items.Select(FindStack).FirstOrDefault(s => s is not null),
            CallExpr call => FindStack(call.Callee) ?? call.Arguments.Select(FindStack).FirstOrDefault(s => s is not null),
            _ => null,
        };

    /// <summary>Every dataflow expression the declaration owns: its bindings and its result.</summary>
    private static IEnumerable<Expr> Expressions(Declaration declaration)
    {
        foreach (var let in declaration.Bindings)
        {
            yield return let.Value;
        }

        yield return declaration.Result;
    }

    private static EmittedModule LowerGeneral(Declaration declaration, IReadOnlyDictionary<string, Declaration> byName)
    {
        var bindings = new Dictionary<string, Expr>(StringComparer.Ordinal);
        foreach (var let in declaration.Bindings)
        {
            bindings[let.Name] = let.Value;
        }

        var context = new GeneralContext(
            declaration,
            bindings,
            byName,
            [.. declaration.Inputs.Select(input => input.Name)],
            [.. declaration.Parameters.Select(parameter => parameter.Name)],
            StartFeature(declaration));

        // Only the first input is the implicit source. Other inputs lower to identity at the start
        // width, see LowerValue.
        var startFeature = declaration.Inputs.Count > 0 ? declaration.Inputs[0].Name : null;
        var lowered = LowerValue(declaration.Result, context, startFeature, context.StartFeature);

        return new EmittedModule(declaration.Name,
            $"The DSL declaration {declaration.Name}, lowered to a general composite dataflow.",
            CtorParams(declaration), lowered.Node);
    }

    /// <summary>The width the first input's feature axis names, when it names one.</summary>
    private static string? StartFeature(Declaration declaration)
    {
        if (declaration.Inputs.Count == 0)
        {
            return null;
        }

        var dims = declaration.Inputs[0].Shape.Dimensions;
        // The last axis is taken as the feature axis whether it is named or a literal. Unlike
        // InputFeatureParam, it does not need to be a parameter. A zero-rank input has no width.
        return dims.Count > 0 ? DimensionExpr(dims[dims.Count - 1]) : null;
    }

    private static string? DimensionExpr(ShapeDimension dimension) => dimension switch
    {
        NamedDimension { Name: var name } => name,
        LiteralDimension { Value: var value } => value.ToString(CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>
    /// Lowers a dataflow expression to the descriptor that computes its value from the inherited
    /// <paramref name="inFeature"/>, with the feature width the result emits in. A reference that names
    /// the current source input is the identity; a reference to another input is the identity at the
    /// start width; a reference that names a binding inlines it; a pipe sequentializes its stages; a
    /// call over a single value applies its callee to that value; and residual addition,
    /// concatenation, and scaling lower through their canonical composite. Anything else is refused.
    /// </summary>
    private static Lowered LowerValue(Expr expression, GeneralContext context, string? inputName, string? inFeature)
    {
        switch (expression)
        {
            // Case order matters: the current source name is checked first. Inside a fan-out over
            // a binding, inputName is that binding, so a reference to it is identity at the branch
            // width instead of being inlined again.
            case NameExpr name when name.Name == inputName:
                return new Lowered(CompositeNode.Leaf(IdentityType), inFeature);
            case NameExpr name when context.Inputs.Contains(name.Name):
                return new Lowered(CompositeNode.Leaf(IdentityType), context.StartFeature);
            case NameExpr name when context.Bindings.TryGetValue(name.Name, out var bound):
                return LowerValue(bound, context, inputName, inFeature);
            case PipeExpr pipe:
                return LowerApplication(pipe.Source, pipe.Target, context, inputName, inFeature);
            // This applies only when the single argument is itself a value. A call such as
            // Linear(d) has a hyperparameter argument and is instead handled as a module by
            // LowerModule.
            case CallExpr { Arguments.Count: 1 } call when IsValueExpr(call.Arguments[0], context):
                // A call over a single value — `f(x)` — applies its callee to that value, as `x | f` does.
                return LowerApplication(call.Arguments[0], call.Callee, context, inputName, inFeature);
            case BinaryExpr { Operator: BinaryOperator.Add } add:
                return LowerCombine(ResidualType, [add.Left, add.Right], context, inputName, inFeature,
                    features => features[0] ?? features[1]);
            case BinaryExpr { Operator: BinaryOperator.Scale } scale:
                return LowerScale(scale, context, inputName, inFeature);
            case ConcatExpr concat:
                // A concatenation's result width is left unknown (null), so any later primitive
                // that needs a width, such as LayerNorm, will fail.
                if (concat.Axis != 0)
                {
                    throw new LoweringException($"declaration '{context.Declaration.Name}' concatenates on trailing axis {concat.Axis}; general lowering only emits feature-axis (axis 0) concatenation.");
                }

                return LowerCombine(ConcatType, concat.Items, context, inputName, inFeature,
                    _ => null);
            default:
                throw new LoweringException($"declaration '{context.Declaration.Name}' has a dataflow value general lowering does not support ({expression.GetType().Name}).");
        }
    }

    /// <summary>
    /// Lowers a fan-out: the branches lower from the inherited input when they share it, or from the
    /// single computed value they share otherwise, and the recombined descriptor composes after that
    /// source's own lowering.
    /// </summary>
    private static Lowered LowerCombine(string type, IReadOnlyList<Expr> parts, GeneralContext context,
        string? inputName, string? inFeature, Func<string?[], string?> resultFeature)
    {
        var shared = SharedInput(parts, context, inputName);
        Lowered source;
        string? branchInput;
        string? branchFeature;
        // When the branches share only the inherited input, they run off it directly. Otherwise
        // the shared binding is computed once and every branch starts from its value, so its
        // parameters are not duplicated in each branch.
        if (shared is null || shared == inputName)
        {
            source = new Lowered(CompositeNode.Leaf(IdentityType), inFeature);
            branchInput = inputName;
            branchFeature = inFeature;
        }
        else
        {
            // Here shared is always a binding name: SharedInput returns either inputName or a
            // member of the collected binding references, so this indexer lookup holds.
            source = LowerValue(context.Bindings[shared], context, inputName, inFeature);
            branchInput = shared;
            branchFeature = source.Feature;
        }

        var branches = parts.Select(part => LowerValue(part, context, branchInput, branchFeature)).ToList();
        var descriptor = new CompositeNode(type, [], branches.Select(branch => branch.Node).ToList());
        var result = resultFeature([.. branches.Select(branch => branch.Feature)]);

        // The shared source runs before the combined descriptor; Sequentialize drops the identity
        // source in the direct case.
        return new Lowered(Sequentialize(source.Node, descriptor), result);
    }

    /// <summary>
    /// The computed value the recombined branches lower from, when they share one: the binding every
    /// shared reference is or depends on; the inherited input when the branches share no binding.
    /// </summary>
    private static string? SharedInput(IReadOnlyList<Expr> parts, GeneralContext context, string? inputName)
    {
        // The candidates are the bindings every branch refers to, directly or transitively. With
        // two branches a and b both using h, and h using g, the candidates are {h, g}, and h is
        // chosen because g is among its dependencies.
        var references = RefsOf(parts[0], context);
        foreach (var part in parts.Skip(1))
        {
            references.IntersectWith(RefsOf(part, context));
        }

        if (references.Count == 0)
        {
            // No common binding means the branches share only the inherited input.
            return inputName;
        }

        // The chosen candidate is the one that itself depends on all the other common references,
        // so it is the latest shared point. HashSet order decides when several qualify.
        foreach (var candidate in references)
        {
            var dependencies = RefsOf(context.Bindings[candidate], context);
            if (references.All(name => name == candidate || dependencies.Contains(name)))
            {
                return candidate;
            }
        }

        throw new LoweringException($"declaration '{context.Declaration.Name}' fans a computed value out over branches whose shared inputs have no single common source; general lowering cannot represent it as a composite tree without duplicating parameters.");
    }

    /// <summary>The bindings a dataflow expression refers to, including through them.</summary>
    private static HashSet<string> RefsOf(Expr expression, GeneralContext context)
    {
        var refs = new HashSet<string>(StringComparer.Ordinal);
        CollectRefs(expression, context, refs);
        return refs;
    }

    private static void CollectRefs(Expr expression, GeneralContext context, HashSet<string> set)
    {
        switch (expression)
        {
            case NameExpr name:
                // Set.Add guards the recursion: a binding already collected is not walked again,
                // so shared or repeated references stay cheap.
                if (context.Bindings.TryGetValue(name.Name, out var bound) && set.Add(name.Name))
                {
                    CollectRefs(bound, context, set);
                }

                break;
            case PipeExpr pipe:
                CollectRefs(pipe.Source, context, set);
                CollectRefs(pipe.Target, context, set);
                break;
            case BinaryExpr binary:
                CollectRefs(binary.Left, context, set);
                CollectRefs(binary.Right, context, set);
                break;
            case ConcatExpr concat:
                foreach (var item in concat.Items)
                {
                    CollectRefs(item, context, set);
                }

                break;
            case CallExpr call:
                CollectRefs(call.Callee, context, set);
                foreach (var argument in call.Arguments)
                {
                    CollectRefs(argument, context, set);
                }

                break;
            case StackExpr stack:
                CollectRefs(stack.Count, context, set);
                CollectRefs(stack.Body, context, set);
                break;
        }
    }

    /// <summary>Lowers a pipe whose target is a module application: the source, then the module.</summary>
    private static Lowered LowerApplication(Expr source, Expr target, GeneralContext context, string? inputName, string? inFeature)
    {
        var sourced = LowerValue(source, context, inputName, inFeature);
        var applied = LowerModule(target, sourced.Feature, context);
        return new Lowered(Sequentialize(sourced.Node, applied.Node), applied.Feature);
    }

    /// <summary>Lowers an elementwise product with a broadcast scale factor, through the canonical Scale.</summary>
    private static Lowered LowerScale(BinaryExpr scale, GeneralContext context, string? inputName, string? inFeature)
    {
        // A product is lowered only when one side is a scalar, a literal or a hyperparameter. When
        // both sides are scalars, the left one is taken as the factor.
        var leftScalar = IsScalarExpr(scale.Left, context);
        var rightScalar = IsScalarExpr(scale.Right, context);
        if (!leftScalar && !rightScalar)
        {
            throw new LoweringException($"declaration '{context.Declaration.Name}' forms an elementwise product of two tensors; general lowering has no product composite to represent it, so express it through the gated feed-forward (SwiGLU) archetype instead.");
        }

        var factor = leftScalar ? scale.Left : scale.Right;
        var value = LowerValue(leftScalar ? scale.Right : scale.Left, context, inputName, inFeature);
        // The factor is cast to double in the generated code, so an integer hyperparameter or an
        // integer literal still binds to the Scale constructor.
        var factorLiteral = $"(double)({RenderScalar(factor)})";

        return new Lowered(new CompositeNode(ScaleType, [factorLiteral], [value.Node]), value.Feature);
    }

    /// <summary>Lowers a pipe-target module expression: an extern module, a primitive, or a repeated stack.</summary>
    private static Lowered LowerModule(Expr expression, string? inFeature, GeneralContext context)
    {
        switch (expression)
        {
            case ExternExpr externExpr:
                // A module left open to link: a bare descriptor of the declared name. Its width is the
                // inherited one.
                return new Lowered(CompositeNode.Leaf(externExpr.Name), inFeature);
            case NameExpr { Name: var name }:
                return LowerPrimitive(name, [], inFeature, context);
            case CallExpr { Callee: NameExpr { Name: var callee }, Arguments: var arguments }:
                return LowerPrimitive(callee, arguments, inFeature, context);
            case StackExpr stack:
                var count = StackCount(stack, $"declaration '{context.Declaration.Name}'");
                var body = LowerModule(stack.Body, inFeature, context);
                // The repeated body keeps the width of a single copy, so a stack is assumed to
                // preserve width from one layer to the next.
                return new Lowered(CompositeNode.Repeat(SequentialType, count, body.Node), body.Feature);
            default:
                throw new LoweringException($"declaration '{context.Declaration.Name}' applies an expression general lowering cannot treat as a module ({expression.GetType().Name}).");
        }
    }

    /// <summary>
    /// Lowers a primitive application: a declaration call is the DSL's own module convention, emitted
    /// through its own generated structure with its arguments, dtype and device as its constructor
    /// arguments; an argument-free primitive is its canonical module; a parameterized one takes its
    /// lowered form over the feature width inherited here.
    /// </summary>
    private static Lowered LowerPrimitive(string name, IReadOnlyList<Expr> arguments, string? inFeature, GeneralContext context)
    {
        // Declarations in the unit take precedence over library primitives of the same name, so a
        // DSL module called Linear lowers to the generated class rather than the library module.
        if (context.ByName.ContainsKey(name))
        {
            var args = new List<string>();
            // Arguments are rendered positionally and dtype and device are appended, matching the
            // generated constructor, which ends with those two.
            args.AddRange(arguments.Select(RenderScalar));
            args.Add("dtype");
            args.Add("device");
            return new Lowered(new CompositeNode(name, args.ToArray(), []), inFeature);
        }

        // A parameterized primitive lowers to its canonical module's constructor arguments; one that sets
        // a new width emits in it, and the rest keep the inherited width. The transform primitives are
        // the Alreto.Audio front ends.
        switch (name)
        {
            case "Linear":
            {
                // Linear takes only its output width here; the input width is left to the library
                // module, and the result width becomes that output width.
                var width = RenderScalar(arguments[0]);
                return new Lowered(CompositeNode.Leaf("global::Alreto.NN.Linear", width, DtypeArg, "device: device"), width);
            }
            case "Embedding":
            {
                // Embedding's argument 1 is its width and becomes the emitted width; argument 0 is
                // the vocabulary size.
                var width = RenderScalar(arguments[1]);
                return new Lowered(CompositeNode.Leaf("global::Alreto.NN.Embedding", RenderScalar(arguments[0]), width, DtypeArg, "device"), width);
            }
            case "Dropout":
                // A Dropout module never changes its width, and the canonical module's only constructor
                // argument is its rate, so the descriptor is the bare rate.
                return new Lowered(CompositeNode.Leaf("global::Alreto.NN.Dropout", RenderScalar(arguments[0])), inFeature);
            case "LayerNorm" or "RMSNorm":
            {
                // A LayerNorm or RMSNorm module's constructor takes its normalized shape and stabilizing
                // epsilon, so the descriptor is its shape over the inherited width at epsilon 1e-5; it
                // never changes the width.
                var normalized = RequireFeature(inFeature, name, context);
                return new Lowered(CompositeNode.Leaf(Nn + name, $"new long[] {{ (long)({normalized}) }}", "1e-5", DtypeArg, "device"), inFeature);
            }
            case "PositionalEncoding":
            {
                // An additive sinusoidal positional encoding lowers to the canonical PositionalEncoding
                // model over the width the preceding stages built, with dropout off and the library's
                // default sequence limit when the stage carries none; it never changes the width.
                var width = RequireFeature(inFeature, name, context);
                // Dropout is fixed at 0.0; only the width and the maximum length come from the
                // DSL.
                var maxLength = arguments.Count > 0 ? RenderScalar(arguments[0]) : DefaultMaxLength;
                return new Lowered(CompositeNode.Leaf("global::Alreto.NN.PositionalEncoding", width, maxLength, "0.0", DtypeArg, "device"), inFeature);
            }
            case "EcapaTdnn":
            {
                var inputChannels = RenderScalar(arguments[0]);
                var channels = RenderScalar(arguments[1]);
                var baseDilation = RenderScalar(arguments[2]);
                var embedding = RenderScalar(arguments[3]);
                // The embedding argument sets the width the stage emits in. The named arguments
                // need not follow the DSL's argument order.
                return new Lowered(CompositeNode.Leaf("global::Alreto.Audio.EcapaTdnn", inputChannels, DtypeArg, $"channels: {channels}", $"embeddingDim: {embedding}", $"baseDilation: {baseDilation}", "device: device"), embedding);
            }
            case "Mamba":
            {
                var width = RequireFeature(inFeature, name, context);
                // Missing trailing arguments fall back, in order, to 16, 4 and 2 for features,
                // kernel and expand.
                var features = arguments.Count > 0 ? RenderScalar(arguments[0]) : "16";
                var kernel = arguments.Count > 1 ? RenderScalar(arguments[1]) : "4";
                var expand = arguments.Count > 2 ? RenderScalar(arguments[2]) : "2";
                return new Lowered(CompositeNode.Leaf("global::Alreto.NN.Mamba", width, features, kernel, expand, DtypeArg, "device: device"), inFeature);
            }
            case "MelSpectrogram":
                return new Lowered(CompositeNode.Leaf("global::Alreto.Audio.MelSpectrogramFrontEnd", RenderScalar(arguments[0]), RenderScalar(arguments[1]), RenderScalar(arguments[2]), RenderScalar(arguments[3])), inFeature);
            case "Stft":
                return new Lowered(CompositeNode.Leaf("global::Alreto.Audio.StftFrontEnd", RenderScalar(arguments[0]), RenderScalar(arguments[1])), inFeature);
            case "Mfcc":
                return new Lowered(CompositeNode.Leaf("global::Alreto.Audio.MfccFrontEnd", RenderScalar(arguments[0]), RenderScalar(arguments[1]), RenderScalar(arguments[2]), RenderScalar(arguments[3]), RenderScalar(arguments[4])), inFeature);
        }

        if (name is "Sigmoid" or "ReLU" or "SiLU" or "Tanh")
        {
            // An activation module never changes its width, so its descriptor leaves the width as it
            // inherited it and needs no argument.
            return new Lowered(CompositeNode.Leaf(Nn + name), inFeature);
        }

        switch (name)
        {
            case "Identity":
                // The identity module changes nothing: it passes its width through and carries
                // no construction options, so its descriptor is the bare module.
                return new Lowered(CompositeNode.Leaf(IdentityType), inFeature);
            case "GELU":
                // GELU's only construction option is its tanh approximation mode, which this lowering
                // always names, and it never changes its width; no dtype or device is appended.
                return new Lowered(CompositeNode.Leaf("global::Alreto.NN.GELU", "\"none\""), inFeature);
        }

        // Self-attention lowers to MultiHeadAttention over the inherited width — attention never
        // changes its feature width. The causal primitive's mask semantics are not modelled by the
        // composite, so lowering it is refused rather than silently dropped.
        if (name is "MultiHeadAttention" or "SelfAttention")
        {
            var embedDim = RequireFeature(inFeature, name, context);
            // Argument 0 is the head count; the embedding width comes from the inherited feature.
            return new Lowered(CompositeNode.Leaf("global::Alreto.NN.MultiHeadAttention", embedDim, RenderScalar(arguments[0]), DtypeArg, "device: device"), inFeature);
        }

        if (name == "CausalSelfAttention")
        {
            throw new LoweringException($"declaration '{context.Declaration.Name}' uses '{name}', but the canonical MultiHeadAttention it lowers to computes unmasked attention and cannot represent the causal mask; express causal attention through the causal-block archetype instead.");
        }

        throw new LoweringException($"declaration '{context.Declaration.Name}' uses primitive '{name}', which general lowering does not support.");
    }

    /// <summary>The inherited width a parameterized primitive emits over, validated to be present.</summary>
    private static string RequireFeature(string? feature, string primitive, GeneralContext context)
        => feature ?? throw new LoweringException($"declaration '{context.Declaration.Name}' applies '{primitive}' where general lowering cannot determine the feature width.");

    /// <summary>
    /// Sequentializes lowered stages into one descriptor: identity stages are dropped, unrepeated
    /// sequential stages splice in their children, and the survivors become one sequential only when
    /// more than one remains. An empty chain is the identity.
    /// </summary>
    private static CompositeNode Sequentialize(params CompositeNode[] nodes)
    {
        // Identity is value-transparent anywhere in a chain, so its stages are dropped; and a Sequential
        // is associative, so a nested unrepeated Sequential stage splices into its parent.
        var stages = new List<CompositeNode>();
        foreach (var node in nodes)
        {
            // Only unrepeated Sequentials are spliced in; a repeated stack must stay a single node
            // so that it keeps its repeat count.
            if (node.Type == SequentialType && node.RepeatCount is null)
            {
                stages.AddRange(node.Children);
            }
            else if (node.Type != IdentityType)
            {
                stages.Add(node);
            }
        }

        // One survivor stands alone; zero survivors means the chain is the identity.
        return stages.Count switch
        {
            0 => CompositeNode.Leaf(IdentityType),
            1 => stages[0],
            _ => new CompositeNode(SequentialType, [], stages),
        };
    }

    /// <summary>Whether an expression is a computed value — a reference that resolves, or a compound expression.</summary>
    private static bool IsValueExpr(Expr expression, GeneralContext context) => expression switch
    {
        NameExpr name => context.Inputs.Contains(name.Name) || context.Bindings.ContainsKey(name.Name),
        PipeExpr or BinaryExpr or ConcatExpr or CallExpr => true,
        _ => false,
    };

    /// <summary>Whether an expression is a scale factor — a literal, or a declared hyperparameter.</summary>
    private static bool IsScalarExpr(Expr expression, GeneralContext context) => expression switch
    {
        LiteralExpr => true,
        NameExpr name => context.ParameterNames.Contains(name.Name),
        _ => false,
    };

    private static string StackCount(StackExpr stack, string owner)
    {
        // A stack count must be a parameter name or an integer literal. A double literal or an
        // expression is refused.
        if (stack.Count is NameExpr or LiteralExpr { Value: long })
        {
            return RenderScalar(stack.Count);
        }

        throw new LoweringException($"{owner} requires a hyperparameter or literal integer stack count.");
    }

    private static string RenderScalar(Expr expression) => expression switch
    {
        NameExpr name => name.Name,
        LiteralExpr { Value: long l } => l.ToString(CultureInfo.InvariantCulture),
        LiteralExpr { Value: double d } => d.ToString("R", CultureInfo.InvariantCulture),
        LiteralExpr { Value: bool b } => b ? "true" : "false",
        _ => throw new LoweringException($"unsupported scalar argument {expression.GetType().Name}."),
    };

    /// <summary>
    /// The vocabulary a general declaration's body is lowered over: the declaration itself, the body's
    /// bindings, the unit's declarations, the names the body may reference as inputs, the declared
    /// hyperparameter names, and the feature width the first input's own axis names.
    /// </summary>
    private sealed record GeneralContext(
        Declaration Declaration,
        IReadOnlyDictionary<string, Expr> Bindings,
        IReadOnlyDictionary<string, Declaration> ByName,
        HashSet<string> Inputs,
        HashSet<string> ParameterNames,
        string? StartFeature);

    /// <summary>
    /// A lowered dataflow expression: its composite node and the feature width it emits. The width is
    /// named in the lowered form's own terms — a hyperparameter identifier or a decimal literal — so a
    /// downstream expression retains the name rather than a bare integer.
    /// </summary>
    private readonly record struct Lowered(CompositeNode Node, string? Feature);
}
