namespace Alreto.Dsl;

/// <summary>The root of every DSL expression node: the right-hand side of a binding or body.</summary>
public abstract class Expr : DslNode
{
    /// <summary>
    /// Adds nothing beyond DslNode; it only groups expression nodes for switches.
    /// </summary>
    protected Expr(SourceSpan span) : base(span)
    {
    }
}
