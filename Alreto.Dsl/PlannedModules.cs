namespace Alreto.Dsl;

using System.Collections.Generic;

/// <summary>
/// A node of the composite tree that lowering builds: a construction's type, its arguments
/// as source text, and its children. A repeat carries its single template child.
/// </summary>
internal sealed class CompositeNode
{
    /// <summary>Creates an instance.</summary>
    public CompositeNode(string type, IReadOnlyList<string> arguments, IReadOnlyList<CompositeNode> children, string repeatCount = null)
    {
        this.Type = type;
        this.Arguments = arguments;
        this.Children = children;
        this.RepeatCount = repeatCount;
    }

    /// <summary>A construction with explicit arguments.</summary>
    public static CompositeNode Leaf(string type, params string[] arguments)
    {
        // A leaf always has an empty child list and a null repeat count, so a null RepeatCount is
        // what tells it apart from a repeat node.
        return new CompositeNode(type, arguments, new CompositeNode[0], null);
    }

    /// <summary>A repeat: <paramref name="count"/> applied to a single child template.</summary>
    public static CompositeNode Repeat(string type, string count, CompositeNode template)
    {
        // A repeat takes no arguments of its own; its one child is the template and the count
        // stays as source text.
        return new CompositeNode(type, new string[0], new CompositeNode[] { template }, count);
    }

    /// <summary>The construction's type name.</summary>
    public string Type { get; }

    /// <summary>The argument source texts, in order.</summary>
    public IReadOnlyList<string> Arguments { get; }

    /// <summary>The child nodes: the sequence items, the repeated template, or empty.</summary>
    public IReadOnlyList<CompositeNode> Children { get; }

    /// <summary>The repeat count, for repeat nodes, captured as written.</summary>
    public string RepeatCount { get; }
}

/// <summary>
/// A hyper-parameter carried onto an emitted module, as a constructor parameter: its
/// name, its C# spelling, and an optional default.
/// </summary>
internal sealed class CtorParam
{
    /// <summary>Creates an instance.</summary>
    public CtorParam(string name, string csType, string @default)
    {
        this.Name = name;
        this.CsType = csType;
        this.Default = @default;
    }

    /// <summary>The parameter name.</summary>
    public string Name { get; }

    /// <summary>The C# type.</summary>
    public string CsType { get; }

    /// <summary>The default as C# source, or <see langword="null"/> when there is none.</summary>
    public string Default { get; }
}

/// <summary>
/// One module to emit: the module name, its summary, its constructor parameters, and the
/// composite it produces.
/// </summary>
internal sealed class EmittedModule
{
    /// <summary>Creates an instance for a single composite with its arguments.</summary>
    public EmittedModule(string name, string summary, IReadOnlyList<CtorParam> parameters, string composite, IReadOnlyList<string> coreArguments, IReadOnlyList<string> trailingArguments = null)
    {
        this.Name = name;
        this.Summary = summary;
        this.Parameters = parameters;
        this.Composite = composite;
        this.CoreArguments = coreArguments;
        // A missing trailing list becomes empty, so readers can enumerate it without a null check.
        this.TrailingArguments = trailingArguments ?? new string[0];
    }

    /// <summary>Creates an instance built from a composite tree root.</summary>
    public EmittedModule(string name, string summary, IReadOnlyList<CtorParam> parameters, CompositeNode root)
    {
        this.Name = name;
        this.Summary = summary;
        this.Parameters = parameters;
        // With a tree root, the composite type is the root's and the flat argument lists stay
        // empty; Root is left null by the other constructor.
        this.Composite = root.Type;
        this.CoreArguments = new string[0];
        this.TrailingArguments = new string[0];
        this.Root = root;
    }

    /// <summary>The composite tree root, when the module body is a general tree.</summary>
    public CompositeNode Root { get; }

    /// <summary>The module (and file) name.</summary>
    public string Name { get; }

    /// <summary>The XML summary text of the generated file.</summary>
    public string Summary { get; }

    /// <summary>The carried hyper-parameters, in declaration order.</summary>
    public IReadOnlyList<CtorParam> Parameters { get; }

    /// <summary>The composite type the module produces; the root's type when <see cref="Root"/> is set.</summary>
    public string Composite { get; }

    /// <summary>The arguments passed to the composite; empty when <see cref="Root"/> is set.</summary>
    public IReadOnlyList<string> CoreArguments { get; }

    /// <summary>The arguments appended after the core arguments; empty when there are none.</summary>
    public IReadOnlyList<string> TrailingArguments { get; }
}

/// <summary>
/// The modules to emit for a declaration, in order.
/// </summary>
internal sealed class ModulePlan
{
    /// <summary>Creates an instance.</summary>
    public ModulePlan(IReadOnlyList<EmittedModule> modules)
    {
        this.Modules = modules;
    }

    /// <summary>The modules, in order.</summary>
    public IReadOnlyList<EmittedModule> Modules { get; }
}
