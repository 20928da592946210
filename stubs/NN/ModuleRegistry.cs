// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Alreto.NN;

/// <summary>
/// Where module types register how they serialize. Several types may register one name (two
/// generated classes in different namespaces, or a generated class named like a framework
/// module), so a spec function is kept under the type that wrote it, not under the name.
/// Nothing in this project reads a spec back, so the stand-in keeps no from-spec factory.
/// </summary>
public static class ModuleRegistry
{
    private static readonly ConcurrentDictionary<Type, Func<Module, ModuleSpec>> SpecFunctions = new();

    /// <summary>Registers the spec functions of the type whose code wrote <paramref name="toSpec"/>.</summary>
    public static void Register(string name, Func<ModuleSpec, Module> fromSpec, Func<Module, ModuleSpec> toSpec)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(fromSpec);
        ArgumentNullException.ThrowIfNull(toSpec);
        SpecFunctions[OwnerOf(toSpec.Method.DeclaringType!)] = toSpec;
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
