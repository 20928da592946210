// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>
/// An affine map of the last axis to <c>outFeatures</c>. Its input width is taken from the shape it
/// is built for; after that, another width is refused, and it cannot run before it is built.
/// </summary>
public sealed class Linear : Module
{
    private readonly long outFeatures;
    private long? inFeatures;

    /// <summary>Creates the layer.</summary>
    public Linear(long outFeatures, Dtype dtype, bool bias = true, Device? device = null) => this.outFeatures = outFeatures;

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        if (inputShape.Dimensions.Count == 0)
        {
            throw new ArgumentException($"Linear needs a feature axis but got {inputShape}.");
        }

        if (inFeatures is { } width)
        {
            RequireTrailing(inputShape, width);
        }

        return new Shape([.. inputShape.Dimensions.SkipLast(1), outFeatures]);
    }

    /// <inheritdoc/>
    public override Shape Build(Shape inputShape)
    {
        var output = OutputShape(inputShape);
        inFeatures = inputShape.Dimensions[^1];
        return output;
    }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input) => inFeatures is null
        ? throw new InvalidOperationException("Linear must be built for an input shape before Forward.")
        : base.Forward(input);
}
