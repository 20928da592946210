/*
 * Maps each diagnostic identifier to a fixed code string and a readable title. The pairs live in
 * one static array, and Describe finds an entry by scanning it. Code and Title both go through
 * Describe, so an identifier with no table entry makes all three throw
 * ArgumentOutOfRangeException.
 */
namespace Alreto.Dsl;

/// <summary>
/// Stable identity and lookup for DSL diagnostic codes.
/// </summary>
public readonly record struct DslDiagnosticInfo(DslDiagnosticId Id, string Code, string Title);

/// <summary>
/// The registry of DSL diagnostic codes and titles, looked up by identifier.
/// </summary>
public static class DslDiagnostics
{
    /// <summary>
    /// Table order is the order that All exposes, and Describe returns the first entry whose Id
    /// matches.
    /// </summary>
    private static readonly DslDiagnosticInfo[] Entries =
    {
        new(DslDiagnosticId.ParseError, "AXDSL001", "DSL parse error"),
        new(DslDiagnosticId.DuplicateDeclaration, "AXDSL002", "Duplicate DSL declaration"),
        new(DslDiagnosticId.UnresolvedName, "AXDSL003", "Unresolved DSL name"),
        new(DslDiagnosticId.NotAModule, "AXDSL004", "DSL value is not a module"),
        new(DslDiagnosticId.ApplicationArity, "AXDSL005", "DSL module application arity mismatch"),
        new(DslDiagnosticId.ResidualShapeMismatch, "AXDSL006", "DSL residual operand shape mismatch"),
        new(DslDiagnosticId.ScalarOperand, "AXDSL007", "DSL scalar-scale operand mismatch"),
        new(DslDiagnosticId.ConcatShapeMismatch, "AXDSL008", "DSL concatenation shape mismatch"),
        new(DslDiagnosticId.OutputSignatureMismatch, "AXDSL009", "DSL output signature mismatch"),
        new(DslDiagnosticId.MisplacedEllipsis, "AXDSL010", "DSL misplaced leading-axis ellipsis"),
        new(DslDiagnosticId.ValueKindMismatch, "AXDSL011", "DSL value-kind mismatch"),
        new(DslDiagnosticId.PrimitiveShapeRule, "AXDSL012", "DSL primitive shape-rule violation"),
        new(DslDiagnosticId.HyperparameterArgument, "AXDSL013", "DSL hyperparameter argument error"),
        new(DslDiagnosticId.LoweringError, "AXDSL014", "DSL lowering error"),
        new(DslDiagnosticId.ModuleNameCollision, "AXDSL015", "DSL generated module name collision"),
    };

    /// <summary>
    /// Hands out the array itself, typed as a read-only list, in table order.
    /// </summary>
    public static IReadOnlyList<DslDiagnosticInfo> All => Entries;

    /// <summary>
    /// Linear search over the fifteen-entry table; Describe(DslDiagnosticId.UnresolvedName), for
    /// example, returns the entry with code AXDSL003.
    /// </summary>
    public static DslDiagnosticInfo Describe(DslDiagnosticId id)
    {
        foreach (DslDiagnosticInfo info in Entries)
        {
            if (info.Id == id)
            {
                return info;
            }
        }

        throw new ArgumentOutOfRangeException(nameof(id));
    }

    public static string Code(DslDiagnosticId id) => Describe(id).Code;

    public static string Title(DslDiagnosticId id) => Describe(id).Title;
}
