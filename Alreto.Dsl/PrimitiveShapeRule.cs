namespace Alreto.Dsl;

/// <summary>
/// The shape contract of one primitive: given its construction arguments (a dimension for each
/// integer argument, null for any other) and its input shape, the output shape. A rule refuses
/// an input by throwing <see cref="ShapeInferenceException"/>.
/// </summary>
public delegate InferredShape PrimitiveShapeRule(IReadOnlyList<ShapeDim?> arguments, InferredShape input);
