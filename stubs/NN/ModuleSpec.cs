// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
namespace Alreto.NN;

/// <summary>The serialized description of a module: its type name and its children's specs.</summary>
/// <param name="TypeName">The module type's name.</param>
/// <param name="Children">The specs of its children, in registration order.</param>
public sealed record ModuleSpec(string TypeName, IReadOnlyList<ModuleSpec> Children);
