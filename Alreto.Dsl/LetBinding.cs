namespace Alreto.Dsl;

/// <summary>A named sub-expression inside a declaration body.</summary>
public sealed class LetBinding : DslNode
{
    /// <summary>
    /// The span starts at the bound name; the highlighter classifies the token at that offset.
    /// </summary>
    public LetBinding(string name, Expr value, SourceSpan span) : base(span)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }

    public Expr Value { get; }
}
