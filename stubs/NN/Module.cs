// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>
/// The base of every module: named children, shape propagation, building for a shape, a forward
/// pass, and a spec. A stand-in forward pass gives a tensor of the output shape.
/// </summary>
public abstract class Module
{
    private readonly List<Module> children = [];

    /// <summary>The output shape for <paramref name="inputShape"/>; throws when the module cannot take it.</summary>
    public abstract Shape OutputShape(Shape inputShape);

    /// <summary>Builds the module for <paramref name="inputShape"/> and returns its output shape.</summary>
    public virtual Shape Build(Shape inputShape) => OutputShape(inputShape);

    /// <summary>Applies the module; the result has the output shape of the input's shape.</summary>
    public virtual Tensor Forward(Tensor input) => new(OutputShape(input.Shape));

    /// <summary>
    /// The module's spec: what the spec function registered for its type gives, else its type
    /// name and its children's specs.
    /// </summary>
    public ModuleSpec ToSpec() => ModuleRegistry.SpecFunctionOf(GetType()) is { } toSpec
        ? toSpec(this)
        : new ModuleSpec(GetType().Name, children.Select(child => child.ToSpec()).ToArray());

    /// <summary>Keeps <paramref name="module"/> as a named child and returns it.</summary>
    protected T RegisterModule<T>(string name, T module)
        where T : Module
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        children.Add(module ?? throw new ArgumentNullException(nameof(module)));
        return module;
    }

    /// <summary>Keeps each of <paramref name="modules"/> as a child named by its position.</summary>
    protected void RegisterPositional(IReadOnlyList<Module> modules)
    {
        for (var index = 0; index < modules.Count; index++)
        {
            RegisterModule(index.ToString(System.Globalization.CultureInfo.InvariantCulture), modules[index]);
        }
    }

    /// <summary>Returns <paramref name="shape"/> when it ends in <paramref name="trailing"/>, else refuses it.</summary>
    protected Shape RequireTrailing(Shape shape, params long[] trailing) =>
        shape.Dimensions.Count >= trailing.Length && shape.Dimensions.TakeLast(trailing.Length).SequenceEqual(trailing)
            ? shape
            : throw new ArgumentException($"{GetType().Name} takes [.., {string.Join(", ", trailing)}] but got {shape}.");
}
