namespace Alreto.Dsl;

/// <summary>
/// A point in DSL source: line and column counted from 1, offset counted from 0. Its text is
/// <c>line:column</c>, which is how a parse error names its place.
/// </summary>
/// <param name="Line">The line, from 1.</param>
/// <param name="Column">The column in UTF-16 code units, from 1.</param>
/// <param name="Offset">The character offset from the start of the source, from 0.</param>
public readonly record struct SourcePosition(int Line, int Column, int Offset)
{
    /// <summary>Renders the position as <c>line:column</c>.</summary>
    public override string ToString() => $"{Line}:{Column}";
}
