namespace Alreto.Dsl;

/// <summary>The root of every DSL syntax-tree node, carrying its source span.</summary>
public abstract class DslNode
{
    /// <summary>
    /// Every node carries a span; highlighting reads its start offset as a token key.
    /// </summary>
    protected DslNode(SourceSpan span) => Span = span;

    public SourceSpan Span { get; }
}
