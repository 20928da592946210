namespace Alreto.Dsl;

/// <summary>The root node: every declaration of one DSL source.</summary>
public sealed class CompilationUnit : DslNode
{
    /// <summary>
    /// Declaration names are not checked for duplicates here; the highlighter collects them into a
    /// set.
    /// </summary>
    public CompilationUnit(IReadOnlyList<Declaration> declarations, SourceSpan span) : base(span) =>
        Declarations = declarations;

    public IReadOnlyList<Declaration> Declarations { get; }
}
