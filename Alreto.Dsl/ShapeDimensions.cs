namespace Alreto.Dsl;

/// <summary>One written dimension of a <see cref="ShapeSignature"/>.</summary>
public abstract class ShapeDimension : DslNode
{
    /// <summary>Creates a dimension covering <paramref name="span"/>.</summary>
    protected ShapeDimension(SourceSpan span) : base(span)
    {
    }
}

/// <summary>A dimension written as a name: a hyperparameter or a free axis.</summary>
public sealed class NamedDimension : ShapeDimension
{
    /// <summary>Creates a named dimension.</summary>
    public NamedDimension(string name, SourceSpan span) : base(span) => Name = name;

    /// <summary>The name as written.</summary>
    public string Name { get; }
}

/// <summary>A dimension written as an integer extent.</summary>
public sealed class LiteralDimension : ShapeDimension
{
    /// <summary>Creates a literal dimension.</summary>
    public LiteralDimension(long value, SourceSpan span) : base(span) => Value = value;

    /// <summary>The extent.</summary>
    public long Value { get; }
}

/// <summary>The leading <c>..</c>: any number of axes of unknown rank.</summary>
public sealed class EllipsisDimension : ShapeDimension
{
    /// <summary>Creates an ellipsis dimension.</summary>
    public EllipsisDimension(SourceSpan span) : base(span)
    {
    }
}
