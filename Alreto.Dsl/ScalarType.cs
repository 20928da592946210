namespace Alreto.Dsl;

/// <summary>The scalar type of a hyperparameter or literal.</summary>
public enum ScalarType
{
    /// <summary><c>int</c>: a whole number, usable as a dimension.</summary>
    Int,

    /// <summary><c>float</c>: a floating-point number.</summary>
    Float,

    /// <summary><c>bool</c>: a truth value.</summary>
    Bool,
}
