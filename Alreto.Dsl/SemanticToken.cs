namespace Alreto.Dsl;

/// <summary>
/// Semantic coloring token: a source span plus the kind it occupies.
/// </summary>
/// <param name="Span">The covered source range.</param>
/// <param name="Type">The semantic kind of the covered range.</param>
public readonly record struct SemanticToken(SourceSpan Span, SemanticTokenType Type);
