namespace Alreto.Dsl;

/// <summary>A range of DSL source, from its start position up to its end position.</summary>
/// <param name="Start">The first position covered.</param>
/// <param name="End">The position just past the range.</param>
public readonly record struct SourceSpan(SourcePosition Start, SourcePosition End)
{
    /// <summary>The span from the start of <paramref name="first"/> to the end of <paramref name="last"/>.</summary>
    public static SourceSpan Enclose(SourceSpan first, SourceSpan last) => new(first.Start, last.End);
}
