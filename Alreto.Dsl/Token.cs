namespace Alreto.Dsl;

/// <summary>One lexical token: its kind, its text as written, and where it stands.</summary>
/// <param name="Kind">The token kind.</param>
/// <param name="Text">The source text of the token; empty at end of input.</param>
/// <param name="Span">The source range of the token.</param>
internal readonly record struct Token(TokenKind Kind, string Text, SourceSpan Span);
