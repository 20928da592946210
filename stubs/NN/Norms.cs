// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>Layer normalization over the trailing axes, which must be the normalized shape.</summary>
public sealed class LayerNorm : Module
{
    private readonly long[] normalizedShape;

    /// <summary>Creates the layer.</summary>
    public LayerNorm(long[] normalizedShape, double eps, Dtype dtype, Device? device) => this.normalizedShape = normalizedShape;

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => RequireTrailing(inputShape, normalizedShape);
}

/// <summary>Root-mean-square normalization over the trailing axes, which must be the normalized shape.</summary>
public sealed class RMSNorm : Module
{
    private readonly long[] normalizedShape;

    /// <summary>Creates the layer.</summary>
    public RMSNorm(long[] normalizedShape, double eps, Dtype dtype, Device? device) => this.normalizedShape = normalizedShape;

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => RequireTrailing(inputShape, normalizedShape);
}
