// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>
/// A causal language model: token ids <c>[batch, time]</c> to logits <c>[batch, time, vocab]</c>
/// through an embedding, positions, <c>layers</c> decoder layers, a final norm and a projection.
/// Its feed-forward activation (ReLU unless a factory is given) is its child.
/// </summary>
public sealed class CausalLanguageModel : Module
{
    private readonly long vocab;

    /// <summary>Creates the model; <paramref name="normEps"/> and <paramref name="attentionDropout"/> default when null.</summary>
    public CausalLanguageModel(long vocab, long dim, long heads, long layers, long hidden, double dropout, long maxLength, Dtype dtype, Device? device, double? normEps = null, double? attentionDropout = null, Func<Module>? activation = null)
    {
        this.vocab = vocab;
        RegisterModule("activation", activation?.Invoke() ?? new ReLU());
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inputShape.Dimensions.Count == 2
        ? new Shape([.. inputShape.Dimensions, vocab])
        : throw new ArgumentException($"CausalLanguageModel takes token ids [batch, time] but got {inputShape}.");
}
