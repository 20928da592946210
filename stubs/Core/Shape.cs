// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
namespace Alreto.Core;

/// <summary>A tensor shape: its axis extents in order, compared by value, written like <c>[2, 8, 100]</c>.</summary>
public sealed class Shape : IEquatable<Shape>
{
    private readonly long[] dimensions;

    /// <summary>Creates a shape from its extents.</summary>
    public Shape(params long[] dimensions) => this.dimensions = (long[])dimensions.Clone();

    /// <summary>The extents, outermost first.</summary>
    public IReadOnlyList<long> Dimensions => dimensions;

    /// <summary>Whether both shapes have the same extents in the same order.</summary>
    public bool Equals(Shape? other) => other is not null && dimensions.AsSpan().SequenceEqual(other.dimensions);

    /// <inheritdoc/>
    public override bool Equals(object? obj) => Equals(obj as Shape);

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var dimension in dimensions)
        {
            hash.Add(dimension);
        }

        return hash.ToHashCode();
    }

    /// <summary>The extents in brackets, such as <c>[2, 8, 100]</c>.</summary>
    public override string ToString() => "[" + string.Join(", ", dimensions) + "]";

    /// <summary>Value equality.</summary>
    public static bool operator ==(Shape? left, Shape? right) => Equals(left, right);

    /// <summary>Value inequality.</summary>
    public static bool operator !=(Shape? left, Shape? right) => !Equals(left, right);
}
