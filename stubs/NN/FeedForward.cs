// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>
/// The position-wise feed-forward network <c>dim -&gt; hidden -&gt; dim</c> over <c>[.., dim]</c>; the
/// shape is kept. Its hidden activation (ReLU unless a factory is given) is its child.
/// </summary>
public sealed class FeedForward : Module
{
    private readonly long dim;

    /// <summary>Creates the network.</summary>
    public FeedForward(long dim, long hidden, double dropout, Dtype dtype, Device? device, Func<Module>? activation = null)
    {
        this.dim = dim;
        RegisterModule("activation", activation?.Invoke() ?? new ReLU());
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => RequireTrailing(inputShape, dim);
}
