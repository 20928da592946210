// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>
/// A pre-norm causal decoder layer (masked self-attention, then a feed-forward network, each
/// residual) over <c>[.., time, dim]</c>; the shape is kept. Its feed-forward activation (ReLU
/// unless a factory is given) is its child.
/// </summary>
public sealed class CausalDecoderLayer : Module
{
    private readonly long dim;

    /// <summary>Creates the layer; <paramref name="normEps"/> and <paramref name="attentionDropout"/> default when null.</summary>
    public CausalDecoderLayer(long dim, long heads, long hidden, double dropout, Dtype dtype, Device? device, double? normEps = null, double? attentionDropout = null, Func<Module>? activation = null)
    {
        this.dim = dim;
        RegisterModule("activation", activation?.Invoke() ?? new ReLU());
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => RequireTrailing(inputShape, dim);
}
