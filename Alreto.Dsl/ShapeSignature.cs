namespace Alreto.Dsl;

/// <summary>A written shape such as <c>[.., t, d_model]</c>: its dimensions in order.</summary>
public sealed class ShapeSignature : DslNode
{
    /// <summary>Creates a signature; the span covers the brackets.</summary>
    public ShapeSignature(IReadOnlyList<ShapeDimension> dimensions, SourceSpan span) : base(span) =>
        Dimensions = dimensions;

    /// <summary>The dimensions as written.</summary>
    public IReadOnlyList<ShapeDimension> Dimensions { get; }
}
