// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
namespace Alreto.Core;

/// <summary>A parameter element type; the stand-in knows only the process default.</summary>
public sealed class Dtype
{
    private readonly string name;

    private Dtype(string name) => this.name = name;

    /// <summary>The element type used when a caller gives none.</summary>
    public static Dtype Default { get; } = new("float32");

    /// <inheritdoc/>
    public override string ToString() => name;
}
