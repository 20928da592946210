// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>A lookup table of <c>vocab</c> vectors of width <c>dim</c>: token ids of any shape gain a trailing <c>dim</c> axis.</summary>
public sealed class Embedding : Module
{
    private readonly long dim;

    /// <summary>Creates the table.</summary>
    public Embedding(long vocab, long dim, Dtype dtype, Device? device) => this.dim = dim;

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => new([.. inputShape.Dimensions, dim]);
}
