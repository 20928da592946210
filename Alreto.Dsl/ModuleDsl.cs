namespace Alreto.Dsl;

using System;
using System.Collections.Generic;

/// <summary>
/// The public entry points that interpret one DSL buffer: parsing, shape checking,
/// highlighting, printing, and canonical comparison.
/// </summary>
public static class ModuleDsl
{
    /// <summary>Parses DSL source into a <see cref="CompilationUnit"/>, or throws a positioned <see cref="DslParseException"/>.</summary>
    /// <param name="source">The DSL text.</param>
    /// <returns>The parsed unit.</returns>
    public static CompilationUnit Parse(string source)
    {
        // Parse throws on the first error; ParseRecovering is the entry point that collects errors
        // instead.
        Guard.NotNull(source, nameof(source));
        return Parser.Parse(source);
    }

    /// <summary>Parses DSL source, collecting lexical and grammatical errors.</summary>
    /// <param name="source">The DSL text.</param>
    /// <returns>The parsed unit plus any lexical and grammatical errors.</returns>
    public static ParseResult ParseRecovering(string source)
    {
        Guard.NotNull(source, nameof(source));
        return Parser.ParseRecovering(source);
    }

    /// <summary>Runs the symbolic shape pass over a parsed unit against the registered primitive rules.</summary>
    /// <param name="unit">The parsed unit.</param>
    /// <param name="primitives">The primitive shape rules, or <see langword="null"/> for the Alreto.NN defaults.</param>
    /// <returns>The reference graph and any shape diagnostics.</returns>
    public static ShapeCheckResult Check(CompilationUnit unit, PrimitiveShapeRules primitives = null)
    {
        Guard.NotNull(unit, nameof(unit));
        // A null rule set falls back to a fresh default set on each call, so nothing is shared
        // between calls.
        return ShapeChecker.Check(unit, primitives ?? PrimitiveShapeRules.CreateDefault());
    }

    /// <summary>Classifies every token of DSL source for editor syntax coloring.</summary>
    /// <param name="source">The DSL text.</param>
    /// <param name="primitives">The primitive shape rules naming primitive types, or <see langword="null"/> for the Alreto.NN defaults.</param>
    /// <returns>The classified tokens in source order.</returns>
    public static IReadOnlyList<SemanticToken> Highlight(string source, PrimitiveShapeRules primitives = null)
    {
        Guard.NotNull(source, nameof(source));
        // Highlighting takes the primitive rules because whether an identifier is shown as a
        // primitive type depends on the registered rule set.
        return Highlighter.Highlight(source, primitives ?? PrimitiveShapeRules.CreateDefault());
    }

    /// <summary>Renders a unit back to canonical DSL text.</summary>
    /// <param name="unit">The unit to print.</param>
    /// <returns>The canonical source text.</returns>
    public static string Print(CompilationUnit unit)
    {
        Guard.NotNull(unit, nameof(unit));
        return Printer.Print(unit);
    }

    /// <summary>Renders a standalone expression to canonical DSL text.</summary>
    /// <param name="expression">The expression to print.</param>
    /// <returns>The canonical source text.</returns>
    public static string Print(Expr expression)
    {
        Guard.NotNull(expression, nameof(expression));
        return Printer.Print(expression);
    }

    /// <summary>Renders a canonical form for structural comparison.</summary>
    /// <param name="node">The DSL node to canonicalize.</param>
    /// <returns>The canonical form text.</returns>
    public static string Canonicalize(DslNode node)
    {
        Guard.NotNull(node, nameof(node));
        return Canonicalizer.Canonicalize(node);
    }

    /// <summary>Returns whether two DSL nodes are structurally equivalent, span-insensitively.</summary>
    /// <param name="first">The first node.</param>
    /// <param name="second">The second node.</param>
    /// <returns>True when the canonical forms match.</returns>
    public static bool Equivalent(DslNode first, DslNode second)
    {
        Guard.NotNull(first, nameof(first));
        Guard.NotNull(second, nameof(second));
        // Equivalence is exact ordinal equality of canonical text, so any difference the
        // canonicalizer keeps makes nodes unequal, while source spans do not.
        return string.Equals(Canonicalizer.Canonicalize(first), Canonicalizer.Canonicalize(second), StringComparison.Ordinal);
    }
}
