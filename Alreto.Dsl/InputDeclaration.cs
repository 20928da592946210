namespace Alreto.Dsl;

/// <summary>One input stream declared by a model or module signature.</summary>
public sealed class InputDeclaration : DslNode
{
    /// <summary>
    /// The span starts at the input name, which the highlighter marks as a variable from that
    /// offset.
    /// </summary>
    public InputDeclaration(string name, ShapeSignature shape, SourceSpan span) : base(span)
    {
        Name = name;
        Shape = shape;
    }

    public string Name { get; }

    public ShapeSignature Shape { get; }
}
