namespace Alreto.Dsl;

/// <summary>The shapes the check inferred for one declaration.</summary>
public sealed class DeclarationShapes
{
    /// <summary>Creates an instance.</summary>
    public DeclarationShapes(
        string name,
        IReadOnlyDictionary<string, InferredShape> inputs,
        IReadOnlyDictionary<string, InferredShape> bindings,
        InferredShape? result)
    {
        Name = name;
        Inputs = inputs;
        Bindings = bindings;
        Result = result;
    }

    /// <summary>The declaration name.</summary>
    public string Name { get; }

    /// <summary>The shape of each input, by name.</summary>
    public IReadOnlyDictionary<string, InferredShape> Inputs { get; }

    /// <summary>The shape of each <c>let</c> binding reached before any error, by name.</summary>
    public IReadOnlyDictionary<string, InferredShape> Bindings { get; }

    /// <summary>The inferred result shape, or <see langword="null"/> when checking stopped at an error.</summary>
    public InferredShape? Result { get; }
}
