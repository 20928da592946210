// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>Adds sinusoidal positions to <c>[.., time, dim]</c>; the shape is kept.</summary>
public sealed class PositionalEncoding : Module
{
    private readonly long dim;

    /// <summary>Creates the encoding.</summary>
    public PositionalEncoding(long dim, long maxLength, double dropout, Dtype dtype, Device? device) => this.dim = dim;

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => RequireTrailing(inputShape, dim);
}
