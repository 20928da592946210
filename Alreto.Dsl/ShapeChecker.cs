/*
 * Infers and checks tensor shapes for each declaration in a DSL compilation unit, collecting
 * diagnostics instead of stopping at the first error. Check builds one checker over the whole unit
 * and then walks each declaration. Inputs become shapes, bindings are evaluated in order into a
 * scope, and the result is compared with the declared output. An expression evaluates to a tensor
 * value, a scalar, or a module; a module may need construction with hyperparameter arguments
 * before it can be applied. A user declaration is applied by matching its input signature against
 * the actual shape and substituting into its output signature. Errors are recorded through Fail
 * and unwind as CheckAbort, which ends only the current declaration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alreto.Dsl;

internal sealed class ShapeChecker
{
    /// <summary>
    /// Shape rules for built-in modules. A name is looked up here only after values, parameters and
    /// user declarations fail to match it.
    /// </summary>
    private readonly PrimitiveShapeRules primitives;
    /// <summary>
    /// Declarations by name, used for calls between modules. When two declarations share a name,
    /// the first one stays here and each later one only adds a diagnostic.
    /// </summary>
    private readonly Dictionary<string, Declaration> declarations = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by all declarations, so diagnostics keep the order they were found across the whole
    /// unit, with duplicate-name diagnostics first.
    /// </summary>
    private readonly List<ShapeDiagnostic> diagnostics = [];

    private ShapeChecker(CompilationUnit unit, PrimitiveShapeRules primitives)
    {
        this.primitives = primitives;
        foreach (var declaration in unit.Declarations)
        {
            if (!declarations.TryAdd(declaration.Name, declaration))
            {
                diagnostics.Add(new ShapeDiagnostic(DslDiagnosticId.DuplicateDeclaration,
                    $"duplicate declaration '{declaration.Name}'.", declaration.Span));
            }
        }
    }

    /// <summary>
    /// Duplicates are still checked one by one, because the loop walks the unit's list rather than
    /// the dictionary. The result therefore has one DeclarationShapes per declaration, in source
    /// order.
    /// </summary>
    internal static ShapeCheckResult Check(CompilationUnit unit, PrimitiveShapeRules primitives)
    {
        var checker = new ShapeChecker(unit, primitives);
        var shapes = new List<DeclarationShapes>(unit.Declarations.Count);
        foreach (var declaration in unit.Declarations)
        {
            shapes.Add(checker.CheckDeclaration(declaration));
        }

        return new ShapeCheckResult(checker.diagnostics, shapes);
    }

    /// <summary>
    /// Int hyperparameters are visible as symbolic dimensions named after themselves; other
    /// parameters are visible as scalars with no dimension. Inputs come from their declared
    /// signatures. Each binding sees the inputs and all earlier bindings, and a later binding with
    /// the same name replaces the earlier entry.
    /// </summary>
    private DeclarationShapes CheckDeclaration(Declaration declaration)
    {
        var inputs = new Dictionary<string, InferredShape>(StringComparer.Ordinal);
        var bindings = new Dictionary<string, InferredShape>(StringComparer.Ordinal);
        var scope = new Scope();
        foreach (var parameter in declaration.Parameters)
        {
            // For example, an int parameter D becomes ShapeDim.Named("D"), so passing D as a
            // construction argument inside the body gives a symbolic axis rather than a number.
            scope.Parameters[parameter.Name] = parameter.Type == ScalarType.Int
                ? ShapeDim.Named(parameter.Name) : null;
        }

        InferredShape? inferredResult = null;
        // Any Fail inside records its diagnostic and throws CheckAbort. Catching it here ends only
        // this declaration, and the partly filled inputs and bindings are still returned, with the
        // result left null if it was not reached.
        try
        {
            foreach (var input in declaration.Inputs)
            {
                // Signature names stay symbolic here and use ShapeDim.Named with the same name as
                // the int parameters above.
                var shape = SignatureToShape(input.Shape);
                inputs[input.Name] = shape;
                scope.Values[input.Name] = shape;
            }

            foreach (var binding in declaration.Bindings)
            {
                var shape = EvaluateValue(binding.Value, scope);
                bindings[binding.Name] = shape;
                scope.Values[binding.Name] = shape;
            }

            inferredResult = EvaluateValue(declaration.Result, scope);
            var declaredOutput = SignatureToShape(declaration.Output);
            // Only an equal shape passes. A mismatch is recorded directly rather than through
            // Fail, so it does not abort, and the inferred result is still returned.
            if (!inferredResult.Equals(declaredOutput))
            {
                diagnostics.Add(new ShapeDiagnostic(DslDiagnosticId.OutputSignatureMismatch,
                    $"declared out {declaredOutput} but inferred {inferredResult}.", declaration.Result.Span));
            }
        }
        catch (CheckAbort)
        {
        }

        return new DeclarationShapes(declaration.Name, inputs, bindings, inferredResult);
    }

    /// <summary>
    /// Callers that need one specific kind go through EvaluateValue, EvaluateModule or
    /// ConstructionArgument, which reject or drop the other kinds.
    /// </summary>
    private Eval Evaluate(Expr expression, Scope scope) => expression switch
    {
        NameExpr name => ResolveName(name, scope),
        LiteralExpr literal => new ScalarEval(DimOfLiteral(literal)),
        ExternExpr external => ExternModule(external),
        CallExpr call => EvaluateCall(call, scope),
        PipeExpr pipe => new ValueEval(EvaluatePipe(pipe, scope)),
        BinaryExpr binary => new ValueEval(EvaluateBinary(binary, scope)),
        ConcatExpr concat => new ValueEval(EvaluateConcat(concat, scope)),
        StackExpr stack => EvaluateStack(stack, scope),
        _ => throw new InvalidOperationException($"Unknown expression node {expression.GetType().Name}."),
    };

    /// <summary>
    /// The lookup order sets shadowing: an input or binding hides a hyperparameter of the same
    /// name, which hides a declaration, which hides a registered primitive.
    /// </summary>
    private Eval ResolveName(NameExpr name, Scope scope)
    {
        if (scope.Values.TryGetValue(name.Name, out var value))
        {
            return new ValueEval(value);
        }

        if (scope.Parameters.TryGetValue(name.Name, out var dimension))
        {
            return new ScalarEval(dimension);
        }

        // A declaration can refer to a later declaration or to itself. The dictionary is filled
        // before any checking, and applying a declaration reads only its signatures.
        if (declarations.TryGetValue(name.Name, out var declaration))
        {
            return UserModule(declaration);
        }

        if (primitives.IsRegistered(name.Name))
        {
            return PrimitiveModule(name.Name);
        }

        throw Fail(name.Span, DslDiagnosticId.UnresolvedName, $"unresolved name '{name.Name}'.");
    }

    /// <summary>
    /// Calling has two stages. The first call on an unconstructed module takes construction
    /// arguments and yields a constructed module; a call on that module applies it to exactly one
    /// value. So f(4)(x) constructs and then applies, while f(x) on an unconstructed f treats x as
    /// a construction argument and returns a module.
    /// </summary>
    private Eval EvaluateCall(CallExpr call, Scope scope)
    {
        if (Evaluate(call.Callee, scope) is not ModuleEval module)
        {
            throw Fail(call.Span, DslDiagnosticId.NotAModule, "expression is not a module and cannot be called.");
        }

        if (!module.Constructed)
        {
            // Arguments that are not scalars become null entries, so any argument count is
            // accepted here and arity is not checked at this point.
            var arguments = new ShapeDim?[call.Arguments.Count];
            for (var i = 0; i < call.Arguments.Count; i++)
            {
                arguments[i] = ConstructionArgument(call.Arguments[i], scope);
            }

            // Construction yields another module, not a value; a further call or a pipe is needed
            // to apply it.
            return module.Construct!(arguments);
        }

        if (call.Arguments.Count != 1)
        {
            throw Fail(call.Span, DslDiagnosticId.ApplicationArity,
                $"module '{module.Name}' is applied to {call.Arguments.Count} values but expects one.");
        }

        var input = EvaluateValue(call.Arguments[0], scope);
        return new ValueEval(Apply(module, input, call.Span));
    }

    /// <summary>
    /// The pipe target is materialized, so a bare unconstructed module name is constructed with no
    /// arguments, which lets its hyperparameter defaults apply.
    /// </summary>
    private InferredShape EvaluatePipe(PipeExpr pipe, Scope scope)
    {
        var input = EvaluateValue(pipe.Source, scope);
        var module = Materialize(EvaluateModule(pipe.Target, scope));
        return Apply(module, input, pipe.Span);
    }

    /// <summary>
    /// Add is the residual connection and needs two tensors of equal shape. Every other operator
    /// follows the '*' rules: two equal-shaped tensors, or one tensor and one scalar in either
    /// order, giving the tensor's shape. Two scalars, or any module operand, fail.
    /// </summary>
    private InferredShape EvaluateBinary(BinaryExpr binary, Scope scope)
    {
        if (binary.Operator == BinaryOperator.Add)
        {
            var left = EvaluateValue(binary.Left, scope);
            var right = EvaluateValue(binary.Right, scope);
            if (!left.Equals(right))
            {
                throw Fail(binary.Span, DslDiagnosticId.ResidualShapeMismatch,
                    $"residual '+' requires equal shapes but got {left} and {right}.");
            }

            return left;
        }

        var leftEval = Evaluate(binary.Left, scope);
        var rightEval = Evaluate(binary.Right, scope);
        if (leftEval is ValueEval { Shape: var leftShape } && rightEval is ValueEval { Shape: var rightShape })
        {
            if (!leftShape.Equals(rightShape))
            {
                throw Fail(binary.Span, DslDiagnosticId.ScalarOperand,
                    $"elementwise '*' requires equal shapes but got {leftShape} and {rightShape}.");
            }

            return leftShape;
        }

        if (leftEval is ValueEval { Shape: var leftValue } && rightEval is ScalarEval)
        {
            return leftValue;
        }

        if (rightEval is ValueEval { Shape: var rightValue } && leftEval is ScalarEval)
        {
            return rightValue;
        }

        throw Fail(binary.Span, DslDiagnosticId.ScalarOperand,
            "'*' requires either one tensor and one scalar operand or two equal-shaped tensor operands.");
    }

    /// <summary>
    /// Concatenates along an axis counted from the trailing end. For [.., 4, 8] and axis 0 the
    /// index is 2 - 1 - 0 = 1, the axis that holds 8.
    /// </summary>
    private InferredShape EvaluateConcat(ConcatExpr concat, Scope scope)
    {
        var operands = new InferredShape[concat.Items.Count];
        for (var i = 0; i < concat.Items.Count; i++)
        {
            operands[i] = EvaluateValue(concat.Items[i], scope);
        }

        var first = operands[0];
        // Only the first operand is range-checked here. Later operands must share its rank below,
        // so the index is valid for them too.
        if (concat.Axis >= first.Dimensions.Count)
        {
            throw Fail(concat.Span, DslDiagnosticId.ConcatShapeMismatch,
                $"concat axis {concat.Axis} from the trailing end is out of range for {first}.");
        }

        var index = first.Dimensions.Count - 1 - concat.Axis;
        // The concat axis is summed when every operand has a concrete size there, so 8 and 16 give
        // 24. If any operand is symbolic, the partial sum is dropped and the axis becomes a name
        // made by joining each size's ToString with '+'.
        var concrete = first.Dimensions[index].IsSymbolic ? 0 : first.Dimensions[index].Value;
        var allConcrete = !first.Dimensions[index].IsSymbolic;
        var parts = new List<string> { first.Dimensions[index].ToString() };
        for (var i = 1; i < operands.Length; i++)
        {
            var other = operands[i];
            // Operands must agree on openness and rank, and every axis other than the concat axis
            // must compare equal to the first operand's.
            if (other.HasLeadingAxes != first.HasLeadingAxes || other.Dimensions.Count != first.Dimensions.Count)
            {
                throw Fail(concat.Span, DslDiagnosticId.ConcatShapeMismatch,
                    $"concat operands must share rank but got {first} and {other}.");
            }

            for (var axis = 0; axis < first.Dimensions.Count; axis++)
            {
                if (axis != index && other.Dimensions[axis] != first.Dimensions[axis])
                {
                    throw Fail(concat.Span, DslDiagnosticId.ConcatShapeMismatch,
                        $"concat requires matching non-concat axes but got {first} and {other}.");
                }
            }

            var dimension = other.Dimensions[index];
            allConcrete &= !dimension.IsSymbolic;
            concrete += dimension.IsSymbolic ? 0 : dimension.Value;
            parts.Add(dimension.ToString());
        }

        // The first operand's axes are copied and only the concat axis is replaced. Openness also
        // follows the first operand, which every operand has been checked to share.
        var dimensions = first.Dimensions.ToArray();
        dimensions[index] = allConcrete ? ShapeDim.Constant(concrete) : ShapeDim.Named(string.Join("+", parts));
        return new InferredShape(first.HasLeadingAxes, dimensions);
    }

    private ModuleEval EvaluateStack(StackExpr stack, Scope scope)
    {
        // The count is a value rather than a shape, so it is not evaluated to a shape here.
        ConstructionArgument(stack.Count, scope);
        // The body is applied once, at application time, and must map its input shape to itself,
        // so the repeat count never affects the resulting shape.
        var body = Materialize(EvaluateModule(stack.Body, scope));
        return ModuleEval.OfApply("stack", input =>
        {
            var output = body.Apply!(input);
            if (!output.Equals(input))
            {
                // Apply turns this exception into a diagnostic at the span where the stack is
                // applied.
                throw new ShapeInferenceException($"stack body must preserve shape but maps {input} to {output}.");
            }

            return input;
        });
    }

    /// <summary>
    /// Errors from module application arrive as ShapeInferenceException, from signature matching or
    /// the stack check. They are converted here into a diagnostic at the call or pipe span, and the
    /// declaration is aborted.
    /// </summary>
    private InferredShape Apply(ModuleEval module, InferredShape input, SourceSpan span)
    {
        try
        {
            return module.Apply!(input);
        }
        catch (ShapeInferenceException exception)
        {
            throw Fail(span, exception.Id, exception.Message);
        }
    }

    private InferredShape EvaluateValue(Expr expression, Scope scope)
        => Evaluate(expression, scope) is ValueEval { Shape: var shape }
            ? shape
            : throw Fail(expression.Span, DslDiagnosticId.ValueKindMismatch, "expected a dataflow value here.");

    private ModuleEval EvaluateModule(Expr expression, Scope scope)
        => Evaluate(expression, scope) is ModuleEval module
            ? module
            : throw Fail(expression.Span, DslDiagnosticId.NotAModule, "expected a module here.");

    /// <summary>
    /// Values, modules, non-integer literals and non-int parameters yield null instead of failing.
    /// For a user declaration, that leaves the matching hyperparameter unsubstituted. Errors inside
    /// the expression still abort.
    /// </summary>
    private ShapeDim? ConstructionArgument(Expr expression, Scope scope)
    {
        return Evaluate(expression, scope) is ScalarEval { Dimension: var dimension }
            ? dimension
            : null;
    }

    /// <summary>
    /// ResolveName calls this only after IsRegistered returned true for the name. Construction
    /// arguments are captured and passed to the rule together with the input shape on each
    /// application.
    /// </summary>
    private ModuleEval PrimitiveModule(string name)
    {
        primitives.TryResolve(name, out var rule);
        return ModuleEval.Unconstructed(name, arguments => ModuleEval.OfApply(name, input => rule!(arguments, input)));
    }

    /// <summary>
    /// Applying a user module reads only the declaration's signatures, not its body, so its result
    /// does not depend on whether the declaration itself checks.
    /// </summary>
    private static ModuleEval UserModule(Declaration declaration)
        => ModuleEval.Unconstructed(declaration.Name, arguments
            => ModuleEval.OfApply(declaration.Name, input => ApplyDeclaration(declaration, arguments, input)));

    /// <summary>
    /// An extern module ignores its construction arguments and passes any input shape through
    /// unchanged.
    /// </summary>
    private static ModuleEval ExternModule(ExternExpr external)
        => ModuleEval.Unconstructed(external.Name, _ => ModuleEval.OfApply(external.Name, input => input));

    /// <summary>
    /// Constructs an unconstructed module with an empty argument list; a module that is already
    /// constructed is returned as it is.
    /// </summary>
    private static ModuleEval Materialize(ModuleEval module)
        => module.Constructed ? module : module.Construct!([]);

    /// <summary>
    /// Hyperparameters become concrete sizes, the input signature is unified with the actual shape
    /// to bind its remaining names, and the output signature is rewritten from both. For example,
    /// with [.., D] -&gt; [.., H], H = 32 passed, and actual input [.., 10, 16], D binds to 16, the
    /// prefix is open [10], and the output is [.., 10, 32].
    /// </summary>
    private static InferredShape ApplyDeclaration(Declaration declaration, IReadOnlyList<ShapeDim?> arguments, InferredShape input)
    {
        if (declaration.Inputs.Count != 1)
        {
            throw new ShapeInferenceException(DslDiagnosticId.ApplicationArity,
                $"module '{declaration.Name}' declares {declaration.Inputs.Count} inputs and cannot be applied to a single value.");
        }

        var substitution = new Dictionary<string, ShapeDim>(StringComparer.Ordinal);
        for (var i = 0; i < declaration.Parameters.Count; i++)
        {
            // Arguments are positional: argument i goes to parameter i. Missing trailing arguments
            // fall back to a literal default, an argument given as null does not fall back, and
            // extra arguments are ignored.
            var value = i < arguments.Count ? arguments[i] : DefaultDim(declaration.Parameters[i]);
            // A parameter without a number stays out of the substitution, so its name remains free
            // in the input pattern and can be bound from the input shape.
            if (value is { } numeric)
            {
                substitution[declaration.Parameters[i].Name] = numeric;
            }
        }

        var (takesLeadingAxes, pattern) = SignatureToPattern(declaration, declaration.Inputs[0].Shape, substitution);
        var bindings = new Dictionary<string, ShapeDim>(StringComparer.Ordinal);
        var leading = Unify(declaration.Name, takesLeadingAxes, pattern, input, bindings);
        return SubstituteOutput(declaration, substitution, bindings, leading);
    }

    /// <summary>
    /// Without '..', the input must be closed and have exactly the pattern's rank, and the returned
    /// prefix is empty and closed. With '..', the pattern matches the trailing axes, and every axis
    /// before them, together with the input's own openness, becomes the prefix handed to the
    /// output.
    /// </summary>
    private static InferredShape Unify(string owner, bool patternEllipsis, IReadOnlyList<PatternDim> pattern, InferredShape actual, Dictionary<string, ShapeDim> bindings)
    {
        var bodyRank = pattern.Count;
        if (!patternEllipsis)
        {
            if (actual.HasLeadingAxes)
            {
                throw new ShapeInferenceException($"'{owner}' expects a rank-{bodyRank} input but got the open shape {actual}.");
            }

            if (actual.Dimensions.Count != bodyRank)
            {
                throw new ShapeInferenceException($"'{owner}' expects {bodyRank} axes but got {actual}.");
            }

            for (var i = 0; i < bodyRank; i++)
            {
                MatchDim(owner, pattern[i], actual.Dimensions[i], bindings);
            }

            return new InferredShape(false, []);
        }

        // For example, a pattern [.., D, E] fails against [.., 5]. Against [3, 7, 5] it binds D =
        // 7 and E = 5 and gives the closed prefix [3].
        if (actual.Dimensions.Count < bodyRank)
        {
            throw new ShapeInferenceException($"'{owner}' expects at least {bodyRank} trailing axes but got {actual}.");
        }

        var leadingCount = actual.Dimensions.Count - bodyRank;
        for (var i = 0; i < bodyRank; i++)
        {
            MatchDim(owner, pattern[i], actual.Dimensions[leadingCount + i], bindings);
        }

        return new InferredShape(actual.HasLeadingAxes, actual.Dimensions.Take(leadingCount).ToList());
    }

    /// <summary>
    /// A free name binds on first sight, and every later occurrence must compare equal to that
    /// binding, so [N, N] accepts [4, 4] but rejects [4, 5]. A concrete pattern axis must compare
    /// equal to the actual axis.
    /// </summary>
    private static void MatchDim(string owner, PatternDim pattern, ShapeDim actual, Dictionary<string, ShapeDim> bindings)
    {
        if (pattern.IsFree)
        {
            if (bindings.TryGetValue(pattern.Name, out var bound))
            {
                if (bound != actual)
                {
                    throw new ShapeInferenceException($"axis '{pattern.Name}' is bound to both {bound} and {actual} when applying '{owner}'.");
                }
            }
            else
            {
                bindings[pattern.Name] = actual;
            }

            return;
        }

        if (pattern.Dimension != actual)
        {
            throw new ShapeInferenceException($"'{owner}' expects axis {pattern.Dimension} but got {actual}.");
        }
    }

    /// <summary>
    /// The signature is checked again here, at application time, and errors throw
    /// ShapeInferenceException, which Apply converts. '..' is accepted only once and only before
    /// any axis.
    /// </summary>
    private static (bool Ellipsis, IReadOnlyList<PatternDim> Pattern) SignatureToPattern(Declaration owner, ShapeSignature signature,
        Dictionary<string, ShapeDim> parameters)
    {
        var takesLeadingAxes = false;
        var pattern = new List<PatternDim>();
        foreach (var dimension in signature.Dimensions)
        {
            switch (dimension)
            {
                case EllipsisDimension:
                    if (takesLeadingAxes || pattern.Count > 0)
                    {
                        throw new ShapeInferenceException(DslDiagnosticId.MisplacedEllipsis,
                            $"'..' may only appear as the leading axis of '{owner.Name}'.");
                    }

                    takesLeadingAxes = true;
                    break;
                // This guard comes first so that a name which is also a substituted hyperparameter
                // must match that size instead of binding freely.
                case NamedDimension named when parameters.TryGetValue(named.Name, out var value):
                    pattern.Add(PatternDim.Concrete(value));
                    break;
                case NamedDimension named:
                    pattern.Add(PatternDim.Free(named.Name));
                    break;
                case LiteralDimension literal:
                    pattern.Add(PatternDim.Concrete(ShapeDim.Constant(literal.Value)));
                    break;
                default:
                    throw new InvalidOperationException("Unknown shape dimension.");
            }
        }

        return (takesLeadingAxes, pattern);
    }

    /// <summary>
    /// Builds the result from the output signature. '..' splices in the prefix from Unify. A name
    /// takes a hyperparameter value first, then an input binding, and otherwise stays symbolic. An
    /// output without '..' drops the prefix.
    /// </summary>
    private static InferredShape SubstituteOutput(Declaration owner, Dictionary<string, ShapeDim> parameters,
        Dictionary<string, ShapeDim> bindings, InferredShape leading)
    {
        var hasLeading = false;
        var dimensions = new List<ShapeDim>();
        foreach (var dimension in owner.Output.Dimensions)
        {
            switch (dimension)
            {
                case EllipsisDimension:
                    if (dimensions.Count > 0)
                    {
                        throw new ShapeInferenceException(DslDiagnosticId.MisplacedEllipsis,
                            $"'..' may only appear as the leading axis of '{owner.Name}'.");
                    }

                    hasLeading = leading.HasLeadingAxes;
                    dimensions.AddRange(leading.Dimensions);
                    break;
                case NamedDimension named when parameters.TryGetValue(named.Name, out var value):
                    dimensions.Add(value);
                    break;
                case NamedDimension named when bindings.TryGetValue(named.Name, out var value):
                    dimensions.Add(value);
                    break;
                // A name found in neither map, such as one that appears only in the output, stays
                // a symbolic axis of that name.
                case NamedDimension named:
                    dimensions.Add(ShapeDim.Named(named.Name));
                    break;
                case LiteralDimension literal:
                    dimensions.Add(ShapeDim.Constant(literal.Value));
                    break;
                default:
                    throw new InvalidOperationException("Unknown shape dimension.");
            }
        }

        return new InferredShape(hasLeading, dimensions);
    }

    /// <summary>
    /// Used for a declaration's own inputs and output while its body is checked. Every name stays
    /// symbolic, and errors go through Fail, so they abort only this declaration's check.
    /// </summary>
    private InferredShape SignatureToShape(ShapeSignature signature)
    {
        var hasLeading = false;
        var dimensions = new List<ShapeDim>();
        foreach (var dimension in signature.Dimensions)
        {
            switch (dimension)
            {
                case EllipsisDimension:
                    if (hasLeading || dimensions.Count > 0)
                    {
                        throw Fail(dimension.Span, DslDiagnosticId.MisplacedEllipsis, "'..' may only appear as the leading axis.");
                    }

                    hasLeading = true;
                    break;
                case NamedDimension named:
                    dimensions.Add(ShapeDim.Named(named.Name));
                    break;
                case LiteralDimension literal:
                    dimensions.Add(ShapeDim.Constant(literal.Value));
                    break;
                default:
                    throw new InvalidOperationException("Unknown shape dimension.");
            }
        }

        return new InferredShape(hasLeading, dimensions);
    }

    /// <summary>
    /// Only an int parameter whose default is a literal holding a long supplies a default size; any
    /// other default gives null.
    /// </summary>
    private static ShapeDim? DefaultDim(HyperParameter parameter)
        => parameter is { Type: ScalarType.Int, Default: LiteralExpr { Value: long value } }
            ? ShapeDim.Constant(value)
            : null;

    /// <summary>
    /// Only long-valued literals become sizes. Other literals still count as scalars but carry no
    /// dimension, so they can scale a tensor in '*' yet leave a construction parameter
    /// unsubstituted.
    /// </summary>
    private static ShapeDim? DimOfLiteral(LiteralExpr literal)
        => literal.Value is long value ? ShapeDim.Constant(value) : null;

    /// <summary>
    /// Records the diagnostic at once and returns the exception for the caller to throw. Call sites
    /// read throw Fail(...), and the diagnostic is kept when the unwind reaches CheckDeclaration.
    /// </summary>
    private CheckAbort Fail(SourceSpan span, DslDiagnosticId id, string message)
    {
        diagnostics.Add(new ShapeDiagnostic(id, message, span));
        return new CheckAbort();
    }

    /// <summary>
    /// Holds the names visible inside one declaration's body: tensor shapes of inputs and bindings
    /// in Values, and hyperparameters in Parameters, with null for non-int parameters.
    /// </summary>
    private sealed class Scope
    {
        public Dictionary<string, InferredShape> Values { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, ShapeDim?> Parameters { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Free fills only the name and Concrete fills only the dimension; MatchDim reads whichever one
    /// IsFree selects.
    /// </summary>
    private readonly record struct PatternDim(bool IsFree, string Name, ShapeDim Dimension)
    {
        public static PatternDim Free(string name) => new(true, name, default);

        public static PatternDim Concrete(ShapeDim dimension) => new(false, string.Empty, dimension);
    }

    /// <summary>
    /// One evaluation result: a tensor shape, a scalar with an optional size, or a module.
    /// </summary>
    private abstract class Eval;

    private sealed class ValueEval(InferredShape shape) : Eval
    {
        public InferredShape Shape { get; } = shape;
    }

    private sealed class ScalarEval(ShapeDim? dimension) : Eval
    {
        public ShapeDim? Dimension { get; } = dimension;
    }

    /// <summary>
    /// A module is in one of two states. An unconstructed module has only Construct, and each
    /// Construct built in this class returns a constructed module that has only Apply. Callers
    /// check Constructed, or call Materialize first, before using the matching delegate.
    /// </summary>
    private sealed class ModuleEval : Eval
    {
        private ModuleEval(string name, bool constructed, Func<InferredShape, InferredShape>? apply,
            Func<IReadOnlyList<ShapeDim?>, ModuleEval>? construct)
        {
            Name = name;
            Constructed = constructed;
            Apply = apply;
            Construct = construct;
        }

        public string Name { get; }

        public bool Constructed { get; }

        public Func<InferredShape, InferredShape>? Apply { get; }

        public Func<IReadOnlyList<ShapeDim?>, ModuleEval>? Construct { get; }

        public static ModuleEval Unconstructed(string name, Func<IReadOnlyList<ShapeDim?>, ModuleEval> construct)
            => new(name, false, null, construct);

        public static ModuleEval OfApply(string name, Func<InferredShape, InferredShape> apply)
            => new(name, true, apply, null);
    }

    /// <summary>
    /// Carries no data, because Fail has already recorded the diagnostic before this is thrown.
    /// </summary>
    private sealed class CheckAbort : Exception;
}
