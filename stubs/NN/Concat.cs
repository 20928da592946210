// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>Branches applied to one input and joined on the last axis.</summary>
public sealed class Concat : Module
{
    private readonly Module[] branches;

    /// <summary>Creates the join; each branch becomes a child named by its position.</summary>
    public Concat(params Module[] branches)
    {
        this.branches = branches;
        RegisterPositional(branches);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => Join(branches.Select(branch => branch.OutputShape(inputShape)));

    /// <inheritdoc/>
    public override Shape Build(Shape inputShape) => Join(branches.Select(branch => branch.Build(inputShape)));

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input) => new(Join(branches.Select(branch => branch.Forward(input).Shape)));

    private static Shape Join(IEnumerable<Shape> shapes) => shapes.Aggregate((joined, shape) =>
    {
        var head = joined.Dimensions.SkipLast(1);
        if (joined.Dimensions.Count == 0 || shape.Dimensions.Count == 0 || !head.SequenceEqual(shape.Dimensions.SkipLast(1)))
        {
            throw new ArgumentException($"Concat branches must agree on all but the last axis but gave {joined} and {shape}.");
        }

        return new Shape([.. head, joined.Dimensions[^1] + shape.Dimensions[^1]]);
    });
}
