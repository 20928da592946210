// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>A selective state-space (Mamba) layer over <c>[.., time, dim]</c>; the shape is kept.</summary>
public sealed class Mamba : Module
{
    private readonly long dim;

    /// <summary>Creates the layer.</summary>
    public Mamba(long dim, long state, long kernel, long expand, Dtype dtype, Device? device = null) => this.dim = dim;

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => RequireTrailing(inputShape, dim);
}
