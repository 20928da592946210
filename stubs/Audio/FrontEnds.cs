// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;
using Alreto.NN;

namespace Alreto.Audio;

/// <summary>A log-mel spectrogram front end: a waveform <c>[.., samples]</c> to <c>[.., nMels, samples]</c>.</summary>
public sealed class MelSpectrogramFrontEnd : Module
{
    private readonly long nMels;

    /// <summary>Creates the front end.</summary>
    public MelSpectrogramFrontEnd(long sampleRate, long nFft, long hop, long nMels, bool logScale = true) => this.nMels = nMels;

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => Bands.Insert(this, inputShape, nMels);
}

/// <summary>A magnitude STFT front end: a waveform <c>[.., samples]</c> to <c>[.., nFft/2+1, samples]</c>.</summary>
public sealed class StftFrontEnd : Module
{
    private readonly long bins;

    /// <summary>Creates the front end.</summary>
    public StftFrontEnd(long nFft, long hop) => bins = nFft / 2 + 1;

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => Bands.Insert(this, inputShape, bins);
}

/// <summary>An MFCC front end: a waveform <c>[.., samples]</c> to <c>[.., nMfcc, samples]</c>.</summary>
public sealed class MfccFrontEnd : Module
{
    private readonly long nMfcc;

    /// <summary>Creates the front end.</summary>
    public MfccFrontEnd(long sampleRate, long nFft, long hop, long nMels, long nMfcc) => this.nMfcc = nMfcc;

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => Bands.Insert(this, inputShape, nMfcc);
}

/// <summary>The shape rule the front ends share: a band axis goes in before the sample axis.</summary>
internal static class Bands
{
    internal static Shape Insert(Module frontEnd, Shape samples, long bands) => samples.Dimensions.Count > 0
        ? new Shape([.. samples.Dimensions.SkipLast(1), bands, samples.Dimensions[^1]])
        : throw new ArgumentException($"{frontEnd.GetType().Name} takes a waveform [.., samples] but got {samples}.");
}
