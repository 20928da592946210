namespace Alreto.Dsl;

/// <summary>The binary operators of the DSL.</summary>
public enum BinaryOperator
{
    /// <summary><c>+</c>: residual addition of two equal-shaped values.</summary>
    Add,

    /// <summary><c>*</c>: scaling by a hyperparameter, or an elementwise product.</summary>
    Scale,
}
