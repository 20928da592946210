/*
 * Checks that the precompiled model classes in Alreto.Models.Dsl give the expected output shapes
 * from Build, OutputShape and Forward, and that each generated module's spec names the framework
 * layer and activation it lowered to.
 */
using Alreto.Core;
using Alreto.Models.Dsl;
using Alreto.NN;

namespace Alreto.Tests;

/// <summary>The generated model classes of Alreto.Models.Dsl.</summary>
public class ModelsTests
{
    [Fact]
    public void CausalLMGivesVocabularyLogitsPerToken()
    {
        var model = new CausalLM(vocab: 100, dim: 32, heads: 4, hidden: 64, layers: 2);

        // Token ids [batch, time] keep both axes and gain a vocabulary axis: [2, 8] becomes [2, 8,
        // 100].
        Assert.Equal(new Shape(2, 8, 100), model.Build(new Shape(2, 8)));
        Assert.Equal(new Shape(3, 5, 100), model.OutputShape(new Shape(3, 5)));
        Assert.Equal(new Shape(2, 8, 100), model.Forward(new Tensor(new Shape(2, 8))).Shape);
    }

    [Fact]
    public void SsmLMGivesVocabularyLogitsPerToken()
    {
        var model = new SsmLM(vocab: 50, dim: 16, state: 8, kernel: 4, expand: 2, layers: 3);

        Assert.Equal(new Shape(2, 8, 50), model.Build(new Shape(2, 8)));
        Assert.Equal(new Shape(2, 8, 50), model.Forward(new Tensor(new Shape(2, 8))).Shape);
    }

    [Fact]
    public void DurationModelGivesOneDurationPerFrame()
    {
        var model = new DurationModel(dim: 24, hidden: 48, layers: 2);

        Assert.Equal(new Shape(4, 10, 1), model.Build(new Shape(4, 10, 24)));
    }

    [Fact]
    public void SpeakerEmbeddingTurnsMelFramesIntoOneVector()
    {
        var model = new SpeakerEmbedding(n_mels: 80, channels: 256, dilation: 2, embedding_dim: 192);

        // Mel input [batch, mels, frames] loses its mel and frame axes: [2, 80, 300] becomes [2,
        // 192].
        Assert.Equal(new Shape(2, 192), model.Build(new Shape(2, 80, 300)));
    }

    [Fact]
    public void MelSpeakerEmbeddingTurnsAWaveformIntoOneVector()
    {
        var model = new MelSpeakerEmbedding(sample_rate: 16000, n_fft: 400, hop: 160, n_mels: 80, channels: 256, dilation: 2, embedding_dim: 128);

        // Three waveforms of 16000 samples each become three 128-wide vectors.
        Assert.Equal(new Shape(3, 128), model.Build(new Shape(3, 16000)));
    }

    [Fact]
    public void CodecLMGivesCodecLogitsPerToken()
    {
        var model = new Alreto.Models.Dsl.Codec.CodecLM(codec_vocab: 1024, dim: 32, heads: 4, hidden: 64, layers: 2);

        Assert.Equal(new Shape(2, 12, 1024), model.Build(new Shape(2, 12)));
    }

    [Fact]
    public void EachGeneratedModuleSerializesThroughItsOwnRegistration()
    {
        // The classes with the same names in the two namespaces each give their own specs, and the
        // directly built framework FeedForward serves as a contrast.
        Module[] modules =
        [
            new Alreto.Models.Dsl.CausalBlock(32, 4, 64),
            new Alreto.Models.Dsl.Codec.CausalBlock(32, 4, 64),
            new Alreto.Models.Dsl.FeedForward(32, 64),
            new Alreto.Models.Dsl.Codec.FeedForward(32, 64),
            new Alreto.NN.FeedForward(32, 64, 0.1, Dtype.Default, null),
        ];

        var specs = modules.Select(module => module.ToSpec()).ToArray();

        // Each spec is printed as its type name with its children's type names. The generated
        // modules carry GELU, while the directly built framework FeedForward carries ReLU.
        Assert.Equal(
            ["CausalDecoderLayer(GELU)", "CausalDecoderLayer(GELU)", "FeedForward(GELU)", "FeedForward(GELU)", "FeedForward(ReLU)"],
            specs.Select(spec => $"{spec.TypeName}({string.Join(",", spec.Children.Select(child => child.TypeName))})"));
    }
}
