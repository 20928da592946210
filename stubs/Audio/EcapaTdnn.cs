// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;
using Alreto.NN;

namespace Alreto.Audio;

/// <summary>The ECAPA-TDNN speaker encoder: features <c>[n, inputFeatures, length]</c> to an embedding <c>[n, embeddingDim]</c>.</summary>
public sealed class EcapaTdnn : Module
{
    private readonly long inputFeatures;
    private readonly long embeddingDim;

    /// <summary>Creates the encoder.</summary>
    public EcapaTdnn(long inputFeatures, Dtype dtype, long channels = 512, long embeddingDim = 192, long aggregateChannels = 1536, long scale = 8, long seChannels = 128, long attentionChannels = 128, long baseDilation = 2, Device? device = null)
    {
        this.inputFeatures = inputFeatures;
        this.embeddingDim = embeddingDim;
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) =>
        inputShape.Dimensions.Count == 3 && inputShape.Dimensions[1] == inputFeatures
            ? new Shape(inputShape.Dimensions[0], embeddingDim)
            : throw new ArgumentException($"EcapaTdnn takes [n, {inputFeatures}, length] but got {inputShape}.");
}
