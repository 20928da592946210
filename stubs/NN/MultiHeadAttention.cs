// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>Self-attention over <c>[.., time, embedDim]</c> with several heads; the shape is kept.</summary>
public sealed class MultiHeadAttention : Module
{
    private readonly long embedDim;

    /// <summary>Creates the layer.</summary>
    public MultiHeadAttention(long embedDim, long heads, Dtype dtype, Device? device = null) => this.embedDim = embedDim;

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => RequireTrailing(inputShape, embedDim);
}
