// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
namespace Alreto.Core;

/// <summary>A tensor of the stand-in: it carries its shape and no values.</summary>
public sealed class Tensor
{
    /// <summary>Creates a tensor of the given shape.</summary>
    public Tensor(Shape shape) => Shape = shape ?? throw new ArgumentNullException(nameof(shape));

    /// <summary>The tensor's shape.</summary>
    public Shape Shape { get; }
}
