namespace Alreto.Dsl;

/// <summary>One hyperparameter declared by a model or module signature.</summary>
public sealed class HyperParameter : DslNode
{
    /// <summary>
    /// A null default renders with no "=" part in canonical text.
    /// </summary>
    public HyperParameter(string name, ScalarType type, Expr? @default, SourceSpan span) : base(span)
    {
        Name = name;
        Type = type;
        Default = @default;
    }

    public string Name { get; }

    public ScalarType Type { get; }

    /// <summary>The default value expression, or <see langword="null"/> when none is given.</summary>
    public Expr? Default { get; }
}
