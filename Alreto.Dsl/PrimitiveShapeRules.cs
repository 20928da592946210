/*
 * Checks, before anything runs, that each primitive in a model gets an input shape it accepts, and
 * works out the shape it produces. It does this with a table from primitive name to a rule
 * delegate. Each rule takes the call's hyperparameter arguments, where a null entry counts as a
 * missing integer, and the inferred input shape. It returns the output shape or throws
 * ShapeInferenceException. CreateDefault fills the table, Register adds or replaces entries
 * afterwards, and TryResolve looks rules up. The private rules share argument readers, the [..,
 * channels, length] axis check, and the length formulas, which give a constant for a literal
 * length and otherwise keep or create a symbolic dimension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Alreto.Dsl;

/// <summary>
/// Shape contracts for non-elementwise primitives. Every elementwise primitive shares
/// the identity rule registered by <see cref="PrimitiveShapeRules.CreateDefault"/>;
/// learnable primitives register a real contract. A failing contract rejects the model
/// at semantic time, so layer-width requirements are checked WITHOUT a device, an
/// initializer, or a forward pass.
/// </summary>
public sealed class PrimitiveShapeRules
{
    /// <summary>
    /// Keys compare ordinally. Register changes this table in place, so every later TryResolve on
    /// this instance sees the change.
    /// </summary>
    private readonly Dictionary<string, PrimitiveShapeRule> rules;

    /// <summary>
    /// Stores the caller's dictionary itself, so only CreateDefault decides its contents before
    /// Register is used.
    /// </summary>
    private PrimitiveShapeRules(Dictionary<string, PrimitiveShapeRule> rules) => this.rules = rules;

    /// <summary>
    /// The default registry: identity for every elementwise primitive plus shape contracts
    /// for the learnable ones.
    /// </summary>
    public static PrimitiveShapeRules CreateDefault()
    {
        // Ordinal comparison makes lookups case-sensitive: "linear" does not resolve to the Linear
        // rule.
        var rules = new Dictionary<string, PrimitiveShapeRule>(StringComparer.Ordinal);
        rules["Linear"] = Linear;
        rules["Embedding"] = Embedding;
        rules["PositionalEncoding"] = PositionalEncoding;
        rules["EcapaTdnn"] = EcapaTdnn;
        rules["Mamba"] = Mamba;
        rules["MelSpectrogram"] = MelSpectrogram;
        rules["Stft"] = Stft;
        rules["Mfcc"] = Mfcc;
        rules["Conv1d"] = Conv1d;
        rules["ConvTranspose1d"] = ConvTranspose1d;
        // The max and average pools have the same shape arithmetic; the name is passed through
        // only so error messages name the right primitive.
        rules["MaxPool1d"] = (arguments, input) => Pool1d("MaxPool1d", arguments, input);
        rules["AvgPool1d"] = (arguments, input) => Pool1d("AvgPool1d", arguments, input);
        rules["AdaptiveAvgPool1d"] = AdaptiveAvgPool1d;
        foreach (var name in new[]
        {
            "LayerNorm", "RMSNorm", "GroupNorm", "BatchNorm", "Dropout",
            "CausalSelfAttention", "SelfAttention", "MultiHeadAttention",
            "GELU", "ReLU", "SiLU", "Sigmoid", "Tanh", "Softmax", "Identity"
        })
        {
            // Identity rules ignore their arguments entirely and return the input shape object
            // unchanged, so these primitives never reject a shape or an argument list.
            rules[name] = static (_, input) => input;
        }

        return new PrimitiveShapeRules(rules);
    }

    /// <summary>
    /// Registers or replaces one shape rule.
    /// </summary>
    /// <param name="name">Catalog primitive name.</param>
    /// <param name="rule">Shape contract.</param>
    public void Register(string name, PrimitiveShapeRule rule)
    {
        Guard.NotNull(name, "name");
        Guard.NotNull(rule, "rule");
        // Indexer assignment overwrites an existing rule of the same name without complaint,
        // including the built-in ones.
        this.rules[name] = rule;
    }

    /// <summary>Names with an explicit shape rule.</summary>
    public IReadOnlyList<string> RegisteredNames()
    {
        // Sorting ordinally gives a stable order that does not depend on dictionary internals, and
        // ToArray returns a snapshot that later Register calls do not alter.
        return this.rules.Keys.OrderBy(name => name, StringComparer.Ordinal).ToArray();
    }

    /// <summary>Whether <paramref name="name"/> has an explicit shape rule.</summary>
    /// <param name="name">Catalog primitive name.</param>
    public bool IsRegistered(string name)
    {
        return this.rules.ContainsKey(name);
    }

    /// <summary>Tries to resolve the shape rule for <paramref name="name"/>.</summary>
    /// <param name="name">Catalog primitive name.</param>
    /// <param name="rule">Registered rule when resolution succeeds.</param>
    public bool TryResolve(string name, out PrimitiveShapeRule rule)
    {
        // When the name is absent the out value is default (null) despite the non-nullable type,
        // so callers must check the return value before using it.
        return this.rules.TryGetValue(name, out rule!);
    }

    /// <summary>
    /// Replaces only the last axis with the output width; for example [n, 512] with Linear(256)
    /// becomes [n, 256]. The width may be symbolic, since it is never checked for IsSymbolic.
    /// </summary>
    private static InferredShape Linear(IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        // A rank-0 shape has no last axis to replace, and dimensions[^1] below would fail on an
        // empty array.
        if (input.Dimensions.Count == 0)
        {
            throw new ShapeInferenceException(
                $"Linear requires an explicit feature axis but was applied to {input}.");
        }

        // Only the first argument is read; any further arguments are accepted and ignored.
        var width = arguments.Count > 0 && arguments[0] is { } literal
            ? literal
            : throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                "Linear requires an integer output-width argument.");
        // Copies the dimensions so that writing the new width does not touch the input shape's
        // list.
        var dimensions = input.Dimensions.ToArray();
        dimensions[^1] = width;
        return new InferredShape(input.HasLeadingAxes, dimensions);
    }

    private static InferredShape Embedding(IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        // Only the second argument, the embedding dimension, shapes the output; the vocabulary
        // argument must merely exist as an entry. For example [n, t] with Embedding(v, 64) becomes
        // [n, t, 64].
        var dimension = arguments.Count >= 2 && arguments[1] is { } embedding
            ? embedding
            : throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                "Embedding requires vocabulary and embedding-dimension arguments.");
        // Indexing is shape-transparent beyond appending the embedding axis.
        return new InferredShape(input.HasLeadingAxes, [.. input.Dimensions, dimension]);
    }

    private static InferredShape PositionalEncoding(IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        // Zero or one argument is allowed; either way the shape passes through unchanged.
        if (arguments.Count > 1)
        {
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                "PositionalEncoding takes at most one integer maxLength argument.");
        }

        if (arguments.Count == 1 && arguments[0] is null)
        {
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                "PositionalEncoding requires an integer maxLength argument.");
        }

        return input;
    }

    private static InferredShape EcapaTdnn(IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        // All four arguments must be integers, but only the fourth affects the shape.
        if (arguments.Count != 4 || arguments[0] is not { } || arguments[1] is not { }
            || arguments[2] is not { } || arguments[3] is not { } embeddingDim)
        {
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                "EcapaTdnn requires integer inputFeatures, channels, dilation, and embeddingDim arguments.");
        }

        // The input must be exactly rank 3 with no leading axes, because the result is built from
        // the first axis alone. For example [n, 80, t] with embeddingDim 192 becomes [n, 192].
        if (input.HasLeadingAxes || input.Dimensions.Count != 3)
        {
            throw new ShapeInferenceException(
                $"EcapaTdnn requires a rank-3 [n, features, length] input but was applied to {input}.");
        }

        // The result never has leading axes, whatever the rank-3 input looked like.
        return new InferredShape(false, [input.Dimensions[0], embeddingDim]);
    }

    private static InferredShape Mamba(IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        // No arguments are validated; only the rank-3 layout is enforced, and the shape passes
        // through.
        if (input.HasLeadingAxes || input.Dimensions.Count != 3)
        {
            throw new ShapeInferenceException(
                $"Mamba requires a rank-3 [n, t, dim] input but was applied to {input}.");
        }

        return input;
    }

    private static InferredShape MelSpectrogram(IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        // Every argument must be an integer, but only the fourth, the band count, is used for the
        // shape.
        if (arguments.Count != 4 || arguments[0] is not { } rate || arguments[1] is not { }
            || arguments[2] is not { } || arguments[3] is not { } melBands)
        {
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                "MelSpectrogram requires integer sampleRate, nFft, hop, and nMels arguments.");
        }

        return FrameFeatures("MelSpectrogram", melBands, input);
    }

    private static InferredShape Mfcc(IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        // Needs exactly five integer arguments; the fifth sets the size of the feature axis.
        if (arguments.Count != 5 || arguments[0] is not { } || arguments[1] is not { } || arguments[2] is not { }
            || arguments[3] is not { } || arguments[4] is not { } cepstra)
        {
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                "Mfcc requires integer sampleRate, nFft, hop, nMels, and nMfcc arguments.");
        }

        return FrameFeatures("Mfcc", cepstra, input);
    }

    private static InferredShape Stft(IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        // Only nFft affects the shape; hop must be present as an integer but is not used.
        if (arguments.Count != 2 || arguments[0] is not { } nFft || arguments[1] is not { })
        {
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                "Stft requires integer nFft and hop arguments.");
        }

        // The bin count is computed here, so a symbolic nFft cannot be turned into a constant.
        if (nFft.IsSymbolic)
        {
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                "Stft requires a literal integer nFft so its frequency-bin count nFft/2+1 is known.");
        }

        // Integer division: nFft 400 gives 201 bins, and nFft 401 also gives 201.
        return FrameFeatures("Stft", ShapeDim.Constant(nFft.Value / 2 + 1), input);
    }

    /// <summary>
    /// Inserts the feature axis before the trailing sample axis: [n, L] with 80 bands becomes [n,
    /// 80, L]. The trailing axis keeps the input's sample dimension unchanged.
    /// </summary>
    private static InferredShape FrameFeatures(string name, ShapeDim bands, InferredShape input)
    {
        if (input.Dimensions.Count == 0)
        {
            throw new ShapeInferenceException(
                $"{name} requires a trailing sample axis but was applied to {input}.");
        }

        // Works on a copied list so the input shape is not modified.
        var dimensions = input.Dimensions.ToList();
        var samples = dimensions[^1];
        dimensions[^1] = bands;
        dimensions.Add(samples);
        return new InferredShape(input.HasLeadingAxes, dimensions);
    }

    /// <summary>
    /// Argument order: inChannels, outChannels, and kernelSize are required. Stride, padding, and
    /// dilation are optional and default to 1, 0, and 1. Channel counts may be symbolic, but the
    /// four length parameters must be literals.
    /// </summary>
    private static InferredShape Conv1d(IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        const string name = "Conv1d";
        var axes = ChannelLengthAxes(name, input);
        var inChannels = DimArgument(name, arguments, 0, "inChannels");
        var outChannels = DimArgument(name, arguments, 1, "outChannels");
        var kernel = ConstArgument(name, arguments, 2, "kernelSize");
        var stride = OptionalConstArgument(name, arguments, 3, "stride", 1);
        var padding = OptionalConstArgument(name, arguments, 4, "padding", 0);
        var dilation = OptionalConstArgument(name, arguments, 5, "dilation", 1);

        // The channel axis is compared with ShapeDim equality, so a width mismatch rejects the
        // model here instead of at run time.
        RequireChannels(name, axes[^2], inChannels);
        axes[^2] = outChannels;
        // For example a length of 100 with kernel 3, stride 1, padding 1, and dilation 1 gives
        // span 100+2-2-1 = 99, and 99/1+1 = 100.
        axes[^1] = SpatialLength(name, axes[^1], kernel, stride, padding, dilation);
        return new InferredShape(input.HasLeadingAxes, axes);
    }

    /// <summary>
    /// Same argument layout as Conv1d, except that outputPadding takes index 5 and dilation moves
    /// to index 6.
    /// </summary>
    private static InferredShape ConvTranspose1d(IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        const string name = "ConvTranspose1d";
        var axes = ChannelLengthAxes(name, input);
        var inChannels = DimArgument(name, arguments, 0, "inChannels");
        var outChannels = DimArgument(name, arguments, 1, "outChannels");
        var kernel = ConstArgument(name, arguments, 2, "kernelSize");
        var stride = OptionalConstArgument(name, arguments, 3, "stride", 1);
        var padding = OptionalConstArgument(name, arguments, 4, "padding", 0);
        var outputPadding = OptionalConstArgument(name, arguments, 5, "outputPadding", 0);
        var dilation = OptionalConstArgument(name, arguments, 6, "dilation", 1);

        RequireChannels(name, axes[^2], inChannels);
        axes[^2] = outChannels;
        axes[^1] = TransposedLength(axes[^1], kernel, stride, padding, outputPadding, dilation);
        return new InferredShape(input.HasLeadingAxes, axes);
    }

    /// <summary>
    /// Channels are left unchanged. Stride defaults to the kernel size, so MaxPool1d(2) on a length
    /// of 100 gives span 100-1-1 = 98, and 98/2+1 = 50.
    /// </summary>
    private static InferredShape Pool1d(string name, IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        var axes = ChannelLengthAxes(name, input);
        var kernel = ConstArgument(name, arguments, 0, "kernelSize");
        var stride = OptionalConstArgument(name, arguments, 1, "stride", kernel);
        var padding = OptionalConstArgument(name, arguments, 2, "padding", 0);
        var dilation = OptionalConstArgument(name, arguments, 3, "dilation", 1);
        axes[^1] = SpatialLength(name, axes[^1], kernel, stride, padding, dilation);
        return new InferredShape(input.HasLeadingAxes, axes);
    }

    private static InferredShape AdaptiveAvgPool1d(IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        const string name = "AdaptiveAvgPool1d";
        var axes = ChannelLengthAxes(name, input);
        var outputSize = ConstArgument(name, arguments, 0, "outputSize");
        // A literal of 0 or below is rejected. Otherwise the length axis becomes that constant
        // even when the input length is symbolic.
        if (outputSize < 1)
        {
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                "AdaptiveAvgPool1d requires a positive outputSize.");
        }

        axes[^1] = ShapeDim.Constant(outputSize);
        return new InferredShape(input.HasLeadingAxes, axes);
    }

    private static ShapeDim[] ChannelLengthAxes(string name, InferredShape input)
    {
        // Every channel/length rule needs at least rank 2. The copy it returns lets callers
        // overwrite the last two axes freely.
        if (input.Dimensions.Count < 2)
        {
            throw new ShapeInferenceException(
                $"{name} requires a [.., channels, length] input but was applied to {input}.");
        }

        return input.Dimensions.ToArray();
    }

    private static void RequireChannels(string name, ShapeDim actual, ShapeDim expected)
    {
        if (actual != expected)
        {
            throw new ShapeInferenceException(
                $"{name} expects {expected} input channels on the channel axis but got {actual}.");
        }
    }

    /// <summary>
    /// Validates the hyperparameters before looking at the length, so bad arguments are reported
    /// even for symbolic lengths.
    /// </summary>
    private static ShapeDim SpatialLength(string name, ShapeDim length, long kernel, long stride, long padding, long dilation)
    {
        if (kernel < 1 || stride < 1 || dilation < 1 || padding < 0)
        {
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                $"{name} requires positive kernelSize/stride/dilation and non-negative padding.");
        }

        if (!length.IsSymbolic)
        {
            // Floor-style length formula. The span is clamped to 0 when negative, which makes the
            // output 0 and triggers the error below. For example, length 5 with kernel 7 and no
            // padding gives span -2, which is rejected, while length 7 gives span 0 and output 1.
            var span = length.Value + (2 * padding) - (dilation * (kernel - 1)) - 1;
            var output = span < 0 ? 0 : span / stride + 1;
            if (output < 1)
            {
                throw new ShapeInferenceException(
                    $"{name} collapses the length axis of size {length.Value} to a non-positive output.");
            }

            return ShapeDim.Constant(output);
        }

        // A symbolic length is preserved only by the identity-spatial configuration. Anything
        // else changes the axis but NOT by an expression the checker can carry honestly
        // (`L/stride` is not expressible without division), so the result is a fresh symbol:
        // the same variable at both ends of a real convolution would be a lie.
        if (stride == 1 && (2 * padding) == (dilation * (kernel - 1)))
        {
            // For example kernel 3, padding 1, and dilation 1 gives 2 == 2, so the same symbol
            // flows through and stays comparable with the input length.
            return length;
        }

        // The symbol's text is only a label for a new dimension, not a quotient the checker
        // evaluates. It spells out the whole length formula, so only equal lengths share it.
        var offset = (2 * padding) - (dilation * (kernel - 1)) - 1;
        // The format writes a positive offset with "+", a negative one with "-", and a zero offset
        // as nothing. For example length L, kernel 3, padding 0, dilation 1, and stride 2 give
        // offset -3 and the symbol "((L-3)/2+1)".
        return ShapeDim.Named($"(({length}{offset.ToString("+0;-0;''", CultureInfo.InvariantCulture)})/{stride}+1)");
    }

    private static ShapeDim TransposedLength(ShapeDim length, long kernel, long stride, long padding, long outputPadding, long dilation)
    {
        // Same validation as SpatialLength, plus outputPadding may not be negative.
        if (kernel < 1 || stride < 1 || dilation < 1 || padding < 0 || outputPadding < 0)
        {
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                "ConvTranspose1d requires positive kernelSize/stride/dilation and non-negative padding/outputPadding.");
        }

        // Mirrors torch's constraint: output padding must be smaller than either stride or dilation.
        if (outputPadding >= stride && outputPadding >= dilation)
        {
            // For example stride 2 and dilation 1 allow outputPadding 1, but outputPadding 2 is at
            // least both and is rejected.
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                $"ConvTranspose1d outputPadding {outputPadding} must be smaller than stride {stride} or dilation {dilation}.");
        }

        if (!length.IsSymbolic)
        {
            // For example length 50, stride 2, padding 1, kernel 4, dilation 1, and outputPadding
            // 0 give 49*2-2+3+0+1 = 100.
            var output = ((length.Value - 1) * stride) - (2 * padding) + (dilation * (kernel - 1)) + outputPadding + 1;
            if (output < 1)
            {
                throw new ShapeInferenceException(
                    $"ConvTranspose1d collapses the length axis of size {length.Value} to a non-positive output.");
            }

            return ShapeDim.Constant(output);
        }

        // A symbolic length is preserved only when the whole thing is the identity: stride 1,
        // no output padding, and symmetric window padding, the mirror of Conv1d's check.
        if (stride == 1 && outputPadding == 0 && (2 * padding) == (dilation * (kernel - 1)))
        {
            // In this case the formula reduces to L, so the input symbol is kept.
            return length;
        }

        // As with Conv1d, this is an opaque symbol, not an expression that is ever simplified; it
        // spells out the whole length formula, so only equal lengths share it.
        var offset = outputPadding + 1 - stride - (2 * padding) + (dilation * (kernel - 1));
        // The offset is the transposed formula rearranged as L*stride + offset. With stride 2,
        // kernel 4, padding 1, dilation 1, and outputPadding 0 it is 0+1-2-2+3 = 0, which produces
        // "(L*2)".
        return ShapeDim.Named($"({length}*{stride}{offset.ToString("+0;-0;''", CultureInfo.InvariantCulture)})");
    }

    private static ShapeDim DimArgument(string name, IReadOnlyList<ShapeDim?> arguments, int index, string role)
    {
        // An index beyond the list and a null entry get the same error. The returned value may be
        // symbolic.
        if (index >= arguments.Count || arguments[index] is not { } value)
        {
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                $"{name} requires an integer {role} argument.");
        }

        return value;
    }

    private static long ConstArgument(string name, IReadOnlyList<ShapeDim?> arguments, int index, string role)
    {
        var value = DimArgument(name, arguments, index, role);
        // Rejects a named dimension wherever a concrete number is needed for the length
        // arithmetic.
        if (value.IsSymbolic)
        {
            throw new ShapeInferenceException(
                DslDiagnosticId.HyperparameterArgument,
                $"{name} requires a literal integer {role} so the length axis can be modelled.");
        }

        return value.Value;
    }

    private static long OptionalConstArgument(string name, IReadOnlyList<ShapeDim?> arguments, int index, string role, long fallback)
    {
        // An absent or null argument takes the default. A present but symbolic one is still
        // rejected by ConstArgument.
        if (index >= arguments.Count || arguments[index] is null)
        {
            return fallback;
        }

        return ConstArgument(name, arguments, index, role);
    }
}
