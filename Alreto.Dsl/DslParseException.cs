namespace Alreto.Dsl;

/// <summary>The exception surfaced by the lexer and parser, carrying a source span.</summary>
public sealed class DslParseException : Exception
{
    /// <summary>
    /// The message is prefixed with the span start, so the position shows in the text.
    /// </summary>
    public DslParseException(string message, SourceSpan span)
        : base($"{span.Start}: {message}")
    {
        Span = span;
    }

    public SourceSpan Span { get; }
}
