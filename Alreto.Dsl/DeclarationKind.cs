namespace Alreto.Dsl;

/// <summary>Whether a declaration was written as a <c>module</c> or a <c>model</c>.</summary>
public enum DeclarationKind
{
    /// <summary>A <c>module</c> declaration.</summary>
    Module,

    /// <summary>A <c>model</c> declaration.</summary>
    Model,
}
