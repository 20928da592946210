// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>Modules applied one after another.</summary>
public sealed class Sequential : Module
{
    private readonly Module[] layers;

    /// <summary>Creates the chain; each layer becomes a child named by its position.</summary>
    public Sequential(params Module[] layers)
    {
        this.layers = layers;
        RegisterPositional(layers);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => layers.Aggregate(inputShape, (shape, layer) => layer.OutputShape(shape));

    /// <inheritdoc/>
    public override Shape Build(Shape inputShape) => layers.Aggregate(inputShape, (shape, layer) => layer.Build(shape));

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input) => layers.Aggregate(input, (tensor, layer) => layer.Forward(tensor));
}
