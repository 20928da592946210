namespace Alreto.Dsl;

using System.Collections.Generic;

/// <summary>
/// The outcome of parsing with recovery (<see cref="Parser.ParseRecovering"/>): the tree,
/// with placeholders where constructs could not be parsed, and the errors themselves, in order.
/// <see cref="Parser.Parse"/> is the strict entry point.
/// </summary>
public sealed class ParseResult
{
    /// <summary>Creates an instance.</summary>
    public ParseResult(CompilationUnit unit, IReadOnlyList<DslParseException> errors)
    {
        // Both are required; a failed parse still yields a unit with placeholders and an error
        // list, never null.
        Guard.NotNull(unit, nameof(unit));
        Guard.NotNull(errors, nameof(errors));
        this.Unit = unit;
        this.Errors = errors;
    }

    /// <summary>The tree the file parsed to, errors and all.</summary>
    public CompilationUnit Unit { get; }

    /// <summary>The parse errors, in order; empty for a clean file.</summary>
    public IReadOnlyList<DslParseException> Errors { get; }

    /// <summary>True when the file parsed without errors.</summary>
    public bool Success => this.Errors.Count == 0;
}
