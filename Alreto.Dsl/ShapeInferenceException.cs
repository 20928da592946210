namespace Alreto.Dsl;

/// <summary>
/// Thrown by a shape rule that refuses its input; the checker turns it into a diagnostic at the
/// application site.
/// </summary>
public sealed class ShapeInferenceException : Exception
{
    /// <summary>A refusal of the primitive's shape contract (<see cref="DslDiagnosticId.PrimitiveShapeRule"/>).</summary>
    public ShapeInferenceException(string message) : this(DslDiagnosticId.PrimitiveShapeRule, message)
    {
    }

    /// <summary>A refusal reported under <paramref name="id"/>.</summary>
    public ShapeInferenceException(DslDiagnosticId id, string message) : base(message) => Id = id;

    /// <summary>The diagnostic the refusal is reported as.</summary>
    public DslDiagnosticId Id { get; }
}
