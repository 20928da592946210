// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Alreto.NN;

/// <summary>
/// Where module types register how they serialize. A name belongs to the one type that registered
/// it first; another type that registers it is refused. A spec function is kept under the type
/// that wrote it. Nothing in this project reads a spec back, so the stand-in keeps no from-spec
/// factory.
/// </summary>
public static class ModuleRegistry
{
    private static readonly ConcurrentDictionary<Type, Func<Module, ModuleSpec>> SpecFunctions = new();
    private static readonly ConcurrentDictionary<string, Type> Owners = new();

    /// <summary>Registers <paramref name="name"/> and the spec functions of the type whose code wrote <paramref name="toSpec"/>.</summary>
    public static void Register(string name, Func<ModuleSpec, Module> fromSpec, Func<Module, ModuleSpec> toSpec)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(fromSpec);
        ArgumentNullException.ThrowIfNull(toSpec);
        var owner = OwnerOf(toSpec.Method.DeclaringType!);
        if (Owners.GetOrAdd(name, owner) != owner)
        {
            throw new InvalidOperationException($"The module name '{name}' is already registered by {Owners[name]}.");
        }

        SpecFunctions[owner] = toSpec;
    }

    /// <summary>The spec function registered for exactly <paramref name="type"/>, if any.</summary>
    internal static Func<Module, ModuleSpec>? SpecFunctionOf(Type type) => SpecFunctions.GetValueOrDefault(type);

    /// <summary>
    /// A lambda is compiled into a class nested in the type that wrote it; the owner is the first
    /// enclosing type the compiler did not make.
    /// </summary>
    private static Type OwnerOf(Type type)
    {
        while (type.IsDefined(typeof(CompilerGeneratedAttribute), false) && type.DeclaringType is { } outer)
        {
            type = outer;
        }

        return type;
    }
}
