namespace Alreto.Dsl;

/// <summary>The DSL diagnostics; <see cref="DslDiagnostics"/> gives each its code and title.</summary>
public enum DslDiagnosticId
{
    /// <summary>The source does not lex or parse.</summary>
    ParseError,

    /// <summary>Two declarations share a name.</summary>
    DuplicateDeclaration,

    /// <summary>A name resolves to nothing in scope.</summary>
    UnresolvedName,

    /// <summary>A value is called or piped into as if it were a module.</summary>
    NotAModule,

    /// <summary>A module is applied to a number of values it does not take.</summary>
    ApplicationArity,

    /// <summary>The operands of a residual <c>+</c> differ in shape.</summary>
    ResidualShapeMismatch,

    /// <summary>The operands of <c>*</c> are not a scalar and a value, or two equal values.</summary>
    ScalarOperand,

    /// <summary>The operands of a <c>concat</c> do not line up.</summary>
    ConcatShapeMismatch,

    /// <summary>The inferred result differs from the declared <c>out</c> shape.</summary>
    OutputSignatureMismatch,

    /// <summary>A <c>..</c> stands anywhere but first in a shape.</summary>
    MisplacedEllipsis,

    /// <summary>A module or scalar stands where a dataflow value is needed.</summary>
    ValueKindMismatch,

    /// <summary>A primitive's shape contract refuses its input.</summary>
    PrimitiveShapeRule,

    /// <summary>A primitive's hyperparameter arguments are missing or of the wrong kind.</summary>
    HyperparameterArgument,

    /// <summary>A checked declaration cannot be lowered to C#.</summary>
    LoweringError,

    /// <summary>One generated module name is produced by two source files.</summary>
    ModuleNameCollision,
}
