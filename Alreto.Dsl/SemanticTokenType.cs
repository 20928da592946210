namespace Alreto.Dsl;

/// <summary>The semantic classes the highlighter gives to source ranges.</summary>
public enum SemanticTokenType
{
    /// <summary>A keyword, including <c>true</c> and <c>false</c>.</summary>
    Keyword,

    /// <summary>A scalar type name.</summary>
    Type,

    /// <summary>A numeric literal.</summary>
    Number,

    /// <summary>An operator.</summary>
    Operator,

    /// <summary>An input, binding, or otherwise unresolved name.</summary>
    Variable,

    /// <summary>A declaration name or an extern module.</summary>
    Class,

    /// <summary>A hyperparameter.</summary>
    Parameter,

    /// <summary>A registered primitive.</summary>
    Function,

    /// <summary>A line comment.</summary>
    Comment,
}
