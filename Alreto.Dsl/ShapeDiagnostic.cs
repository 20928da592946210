namespace Alreto.Dsl;

/// <summary>One finding of the shape check: what it is, what it says, and where.</summary>
/// <param name="Id">The diagnostic.</param>
/// <param name="Message">The message text.</param>
/// <param name="Span">The source range it concerns.</param>
public readonly record struct ShapeDiagnostic(DslDiagnosticId Id, string Message, SourceSpan Span);
