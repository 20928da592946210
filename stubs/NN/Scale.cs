// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>An inner module whose output is multiplied by a constant factor; the shape is the inner one's.</summary>
public sealed class Scale : Module
{
    private readonly Module inner;

    /// <summary>Creates the scaled module; the stand-in computes no values, so the factor changes nothing here.</summary>
    public Scale(double factor, Module inner) => this.inner = RegisterModule("inner", inner);

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inner.OutputShape(inputShape);

    /// <inheritdoc/>
    public override Shape Build(Shape inputShape) => inner.Build(inputShape);

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input) => inner.Forward(input);
}
