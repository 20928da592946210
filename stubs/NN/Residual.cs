// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>Branches applied to one input and summed; every branch must give the same shape.</summary>
public sealed class Residual : Module
{
    private readonly Module[] branches;

    /// <summary>Creates the sum; each branch becomes a child named by its position.</summary>
    public Residual(params Module[] branches)
    {
        this.branches = branches;
        RegisterPositional(branches);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => Sum(branches.Select(branch => branch.OutputShape(inputShape)));

    /// <inheritdoc/>
    public override Shape Build(Shape inputShape) => Sum(branches.Select(branch => branch.Build(inputShape)));

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input) => new(Sum(branches.Select(branch => branch.Forward(input).Shape)));

    private static Shape Sum(IEnumerable<Shape> shapes) => shapes.Aggregate((sum, shape) => sum == shape
        ? sum
        : throw new ArgumentException($"Residual branches must give equal shapes but gave {sum} and {shape}."));
}
