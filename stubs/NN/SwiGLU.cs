// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>
/// The gated feed-forward network over <c>[.., dim]</c>; the shape is kept. Its gate activation
/// (SiLU unless a factory is given) is its child.
/// </summary>
public sealed class SwiGLU : Module
{
    private readonly long dim;

    /// <summary>Creates the network.</summary>
    public SwiGLU(long dim, long hidden, double dropout, Dtype dtype, Device? device, Func<Module>? activation = null)
    {
        this.dim = dim;
        RegisterModule("activation", activation?.Invoke() ?? new SiLU());
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => RequireTrailing(inputShape, dim);
}
