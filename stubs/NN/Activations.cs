// Stand-in for the Alreto framework, which this project does not have: shapes are real, values are not.
using Alreto.Core;

namespace Alreto.NN;

/// <summary>Passes its input through.</summary>
public sealed class Identity : Module
{
    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}

/// <summary>The rectified linear unit, elementwise.</summary>
public sealed class ReLU : Module
{
    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}

/// <summary>The sigmoid linear unit, elementwise.</summary>
public sealed class SiLU : Module
{
    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}

/// <summary>The logistic sigmoid, elementwise.</summary>
public sealed class Sigmoid : Module
{
    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}

/// <summary>The hyperbolic tangent, elementwise.</summary>
public sealed class Tanh : Module
{
    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}

/// <summary>The Gaussian error linear unit, elementwise, exact (<c>"none"</c>) or tanh-approximated.</summary>
public sealed class GELU : Module
{
    /// <summary>Creates the activation; the stand-in computes no values, so the mode changes nothing here.</summary>
    public GELU(string approximate = "none")
    {
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}

/// <summary>Inverted dropout; the stand-in computes no values, so the rate changes nothing here.</summary>
public sealed class Dropout : Module
{
    /// <summary>Creates the layer.</summary>
    public Dropout(double rate)
    {
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}
