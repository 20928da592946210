/*
 * Syntax node for one model or module declaration, exposing its kind, name, parameter, input and
 * let lists, output shape and result expression as read-only properties.
 */
namespace Alreto.Dsl;

/// <summary>A <c>model</c> or <c>module</c> declaration: hyperparameters, inputs, body, result.</summary>
public sealed class Declaration : DslNode
{
    /// <summary>
    /// Stores every argument by reference without checks; the lists are not copied, so later
    /// changes to them show through the properties.
    /// </summary>
    public Declaration(
        DeclarationKind kind,
        string name,
        IReadOnlyList<HyperParameter> parameters,
        IReadOnlyList<InputDeclaration> inputs,
        ShapeSignature output,
        IReadOnlyList<LetBinding> bindings,
        Expr result,
        SourceSpan span)
        : base(span)
    {
        Kind = kind;
        Name = name;
        Parameters = parameters;
        Inputs = inputs;
        Output = output;
        Bindings = bindings;
        Result = result;
    }

    public DeclarationKind Kind { get; }

    public string Name { get; }

    public IReadOnlyList<HyperParameter> Parameters { get; }

    public IReadOnlyList<InputDeclaration> Inputs { get; }

    public ShapeSignature Output { get; }

    public IReadOnlyList<LetBinding> Bindings { get; }

    public Expr Result { get; }
}
