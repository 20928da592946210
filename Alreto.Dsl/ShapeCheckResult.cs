namespace Alreto.Dsl;

/// <summary>The outcome of <see cref="ModuleDsl.Check"/>: every declaration's shapes and the diagnostics.</summary>
public sealed class ShapeCheckResult
{
    /// <summary>Creates an instance.</summary>
    public ShapeCheckResult(IReadOnlyList<ShapeDiagnostic> diagnostics, IReadOnlyList<DeclarationShapes> declarations)
    {
        Diagnostics = diagnostics;
        Declarations = declarations;
    }

    /// <summary>The diagnostics, in the order they were found.</summary>
    public IReadOnlyList<ShapeDiagnostic> Diagnostics { get; }

    /// <summary>The inferred shapes, one entry per declaration in source order.</summary>
    public IReadOnlyList<DeclarationShapes> Declarations { get; }

    /// <summary>True when the check found nothing wrong.</summary>
    public bool Success => Diagnostics.Count == 0;
}
