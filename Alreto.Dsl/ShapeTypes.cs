using System.Globalization;

namespace Alreto.Dsl;

/// <summary>
/// One dimension of a DSL value: a symbolic name or a literal extent. Equality
/// compares names case-sensitively and literal values numerically.
/// </summary>
public readonly struct ShapeDim : IEquatable<ShapeDim>
{
    /// <summary>
    /// Value is forced to 0 for symbolic dims and ignored by equality and hashing.
    /// </summary>
    private ShapeDim(string? symbol, long value)
    {
        Symbol = symbol;
        Value = value;
    }

    /// <summary>The dimension name, or <see langword="null"/> for a literal dimension.</summary>
    public string? Symbol { get; }

    /// <summary>The literal extent; meaningful only when <see cref="IsSymbolic"/> is false.</summary>
    public long Value { get; }

    public bool IsSymbolic => Symbol is not null;

    public static ShapeDim Named(string name)
    {
        // Guards against null because a null symbol would make the dim look literal.
        Guard.NotNull(name);
        return new ShapeDim(name, 0);
    }

    /// <summary>
    /// Any long is accepted, including zero and negatives.
    /// </summary>
    public static ShapeDim Constant(long value) => new(null, value);

    /// <summary>
    /// A symbolic and a literal dim are never equal, even when the text matches.
    /// </summary>
    public bool Equals(ShapeDim other) =>
        IsSymbolic
            ? other.IsSymbolic && string.Equals(Symbol, other.Symbol, StringComparison.Ordinal)
            : !other.IsSymbolic && Value == other.Value;

    public override bool Equals(object? obj) => obj is ShapeDim other && Equals(other);

    public override int GetHashCode() =>
        IsSymbolic ? StringComparer.Ordinal.GetHashCode(Symbol!) : Value.GetHashCode();

    public override string ToString() =>
        IsSymbolic ? Symbol! : Value.ToString(CultureInfo.InvariantCulture);

    public static bool operator ==(ShapeDim left, ShapeDim right) => left.Equals(right);

    public static bool operator !=(ShapeDim left, ShapeDim right) => !left.Equals(right);
}

/// <summary>An ordered dimension list, optionally carrying a leading <c>..</c> of unknown rank.</summary>
public sealed class InferredShape : IEquatable<InferredShape>
{
    /// <summary>
    /// Stores the list as passed; equality reads it at comparison time.
    /// </summary>
    public InferredShape(bool hasLeadingAxes, IReadOnlyList<ShapeDim> dimensions)
    {
        Guard.NotNull(dimensions);
        HasLeadingAxes = hasLeadingAxes;
        Dimensions = dimensions;
    }

    /// <summary>Whether the shape carries a leading <c>..</c> of unknown rank.</summary>
    public bool HasLeadingAxes { get; }

    public IReadOnlyList<ShapeDim> Dimensions { get; }

    public bool Equals(InferredShape? other)
    {
        // Shapes with and without leading axes never compare equal, even with the same dims.
        if (other is null || HasLeadingAxes != other.HasLeadingAxes || Dimensions.Count != other.Dimensions.Count)
        {
            return false;
        }

        for (int index = 0; index < Dimensions.Count; index++)
        {
            if (Dimensions[index] != other.Dimensions[index])
            {
                return false;
            }
        }

        return true;
    }

    public override bool Equals(object? obj) => Equals(obj as InferredShape);

    public override int GetHashCode()
    {
        // Seeds with the leading-axes flag so "[.., a]" and "[a]" usually hash apart.
        int hash = HasLeadingAxes ? 1 : 0;
        foreach (ShapeDim dimension in Dimensions)
        {
            // Order-sensitive: [a, b] and [b, a] hash differently, matching ordered equality.
            hash = (hash * 397) ^ dimension.GetHashCode();
        }

        return hash;
    }

    /// <summary>
    /// A leading-axes shape with dims a and 4 prints "[.., a, 4]"; an empty plain shape prints
    /// "[]".
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder builder = new("[");
        bool first = true;
        if (HasLeadingAxes)
        {
            builder.Append("..");
            first = false;
        }

        foreach (ShapeDim dimension in Dimensions)
        {
            if (!first)
            {
                builder.Append(", ");
            }

            builder.Append(dimension);
            first = false;
        }

        return builder.Append(']').ToString();
    }
}
