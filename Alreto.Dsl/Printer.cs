/*
 * Turns a parsed compilation unit, or a single expression, back into one fixed textual form. Print
 * walks each declaration and writes the header with parameters, then inputs, the output shape, let
 * bindings and the result, always in that order. Every expression goes through WriteExpr, which
 * compares the node's precedence with the minimum its context allows. It adds parentheses only
 * when the node binds more loosely, so redundant source parentheses disappear and needed ones are
 * kept. Numbers are formatted with the invariant culture so the text does not depend on the
 * machine's locale. Any node, literal, dimension or type kind it does not recognise throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Alreto.Dsl;

/// <summary>
/// Canonical pretty printer for the compilation-unit syntax model.
/// </summary>
/// <remarks>
/// <para>
/// Every declaration, shape, expression, and pipeline has exactly one
/// canonical spelling, independent of how the source was spelled. Comments are
/// trivia of the lexical pass and do not appear here.
/// </para>
/// <para>
/// Expression spine, tightest first: primary, call, scale ("*"), add ("+"),
/// pipeline ("|>"). Every binary operator, pipeline included, is left-associative.
/// </para>
/// </remarks>
internal static class Printer
{
    /// <summary>
    /// Higher numbers bind tighter. WriteExpr wraps a node in parentheses when its precedence is
    /// below the minimum the caller passes.
    /// </summary>
    private const int PipePrecedence = 1;

    private const int AddPrecedence = 2;

    private const int ScalePrecedence = 3;

    private const int CallPrecedence = 4;

    /// <summary>
    /// Names, literals, extern references, concat, and stack fall into this level, so they are
    /// never parenthesized.
    /// </summary>
    private const int PrimaryPrecedence = 5;

    /// <summary>
    /// Prints a compilation unit in canonical form: one blank line between
    /// declarations, four-space indentation within a body, operators spelled with
    /// single spaces around them.
    /// </summary>
    internal static string Print(CompilationUnit unit)
    {
        var builder = new StringBuilder();
        for (var index = 0; index < unit.Declarations.Count; index++)
        {
            if (index > 0)
            {
                // Each declaration already ends with "}\n", so this extra newline produces exactly
                // one blank line between declarations.
                builder.Append('\n');
            }

            WriteDeclaration(builder, unit.Declarations[index]);
        }

        return builder.ToString();
    }

    /// <summary>Prints a single expression in canonical form.</summary>
    internal static string Print(Expr expression)
    {
        var builder = new StringBuilder();
        // Passing the loosest precedence means a top-level expression is never wrapped in
        // parentheses.
        WriteExpr(builder, expression, PipePrecedence);
        return builder.ToString();
    }

    private static void WriteDeclaration(StringBuilder builder, Declaration declaration)
    {
        // Any kind other than Module is printed as "model".
        builder.Append(declaration.Kind == DeclarationKind.Module ? "module " : "model ");
        builder.Append(declaration.Name).Append('(');
        for (var index = 0; index < declaration.Parameters.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(", ");
            }

            WriteParameter(builder, declaration.Parameters[index]);
        }

        builder.Append(") {\n");

        foreach (var input in declaration.Inputs)
        {
            builder.Append("    in ").Append(input.Name).Append(" : ");
            WriteShape(builder, input.Shape);
            builder.Append('\n');
        }

        // The output shape always follows the inputs and precedes the bindings, whatever order the
        // source used.
        builder.Append("    out : ");
        WriteShape(builder, declaration.Output);
        builder.Append('\n');

        foreach (var binding in declaration.Bindings)
        {
            builder.Append("    let ").Append(binding.Name).Append(" = ");
            WriteExpr(builder, binding.Value, PipePrecedence);
            builder.Append('\n');
        }

        builder.Append("    out = ");
        WriteExpr(builder, declaration.Result, PipePrecedence);
        builder.Append("\n}\n");
    }

    private static void WriteParameter(StringBuilder builder, HyperParameter parameter)
    {
        builder.Append(parameter.Name).Append(": ").Append(TypeName(parameter.Type));
        // A parameter without a default prints only as name and type.
        if (parameter.Default is not null)
        {
            builder.Append(" = ");
            WriteExpr(builder, parameter.Default, PipePrecedence);
        }
    }

    private static void WriteShape(StringBuilder builder, ShapeSignature shape)
    {
        builder.Append('[');
        for (var index = 0; index < shape.Dimensions.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(", ");
            }

            // A shape may have no dimensions, in which case it prints as "[]".
            builder.Append(shape.Dimensions[index] switch
            {
                EllipsisDimension => "..",
                NamedDimension named => named.Name,
                LiteralDimension literal => literal.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => throw new InvalidOperationException("Unknown shape dimension."),
            });
        }

        builder.Append(']');
    }

    private static void WriteExpr(StringBuilder builder, Expr expression, int minPrecedence)
    {
        // For example a sum used as a call's callee has precedence 2, below 4, so it prints as "(a
        // + b)(x)".
        var parenthesize = Precedence(expression) < minPrecedence;
        if (parenthesize)
        {
            builder.Append('(');
        }

        WriteBareExpr(builder, expression);

        if (parenthesize)
        {
            builder.Append(')');
        }
    }

    private static void WriteBareExpr(StringBuilder builder, Expr expression)
    {
        switch (expression)
        {
            case NameExpr name:
                builder.Append(name.Name);
                break;
            case LiteralExpr literal:
                builder.Append(LiteralText(literal));
                break;
            case ExternExpr ext:
                builder.Append("extern ").Append(ext.Name);
                break;
            case PipeExpr pipe:
                // The left side is allowed at pipe level and the right side is not, which keeps
                // pipes left-associative. So "(a |> b) |> c" prints as "a |> b |> c", while a pipe
                // on the right keeps its parentheses.
                WriteExpr(builder, pipe.Source, PipePrecedence);
                builder.Append(" |> ");
                WriteExpr(builder, pipe.Target, AddPrecedence);
                break;
            case BinaryExpr binary:
                WriteBinary(builder, binary);
                break;
            case CallExpr call:
                // A callee that is itself a call meets the minimum, so chained calls print as
                // "f(x)(y)" without extra parentheses.
                WriteExpr(builder, call.Callee, CallPrecedence);
                WriteArguments(builder, call.Arguments);
                break;
            case ConcatExpr concat:
                builder.Append("concat(");
                // Axis 0 is the default and is left out; any other axis is written first as "axis:
                // n".
                if (concat.Axis != 0)
                {
                    builder.Append("axis: ").Append(concat.Axis.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(", ");
                }

                for (var index = 0; index < concat.Items.Count; index++)
                {
                    if (index > 0)
                    {
                        builder.Append(", ");
                    }

                    WriteExpr(builder, concat.Items[index], PipePrecedence);
                }

                builder.Append(')');
                break;
            case StackExpr stack:
                builder.Append("stack(");
                // The repeat count and the body each start at the loosest level, because the
                // surrounding delimiters already separate them.
                WriteExpr(builder, stack.Count, PipePrecedence);
                builder.Append(") { ");
                WriteExpr(builder, stack.Body, PipePrecedence);
                builder.Append(" }");
                break;
            default:
                throw new InvalidOperationException($"Unknown expression node {expression.GetType().Name}.");
        }
    }

    private static void WriteBinary(StringBuilder builder, BinaryExpr binary)
    {
        // Every operator other than Add is printed as scale ("*").
        var precedence = binary.Operator == BinaryOperator.Add ? AddPrecedence : ScalePrecedence;
        WriteExpr(builder, binary.Left, precedence);
        builder.Append(binary.Operator == BinaryOperator.Add ? " + " : " * ");
        // The right operand needs one level tighter, so "(a + b) + c" prints as "a + b + c" but "a
        // + (b + c)" and "a * (b + c)" keep their parentheses.
        WriteExpr(builder, binary.Right, precedence + 1);
    }

    private static void WriteArguments(StringBuilder builder, IReadOnlyList<Expr> arguments)
    {
        builder.Append('(');
        for (var index = 0; index < arguments.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(", ");
            }

            WriteExpr(builder, arguments[index], PipePrecedence);
        }

        builder.Append(')');
    }

    private static int Precedence(Expr expression) => expression switch
    {
        PipeExpr => PipePrecedence,
        BinaryExpr { Operator: BinaryOperator.Add } => AddPrecedence,
        BinaryExpr { Operator: BinaryOperator.Scale } => ScalePrecedence,
        CallExpr => CallPrecedence,
        _ => PrimaryPrecedence,
    };

    private static string LiteralText(LiteralExpr literal) => literal.Value switch
    {
        bool flag => flag ? "true" : "false",
        long integer => integer.ToString(System.Globalization.CultureInfo.InvariantCulture),
        double floating => FloatText(floating),
        _ => throw new InvalidOperationException("Unknown literal value."),
    };

    private static string FloatText(double value)
    {
        // "R" gives a round-trip representation. When that text has no '.', 'e' or 'E', ".0" is
        // appended, so 2.0 prints as "2.0" and stays distinct from the integer spelling "2".
        var text = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        return text.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ? text : text + ".0";
    }

    private static string TypeName(ScalarType type) => type switch
    {
        ScalarType.Int => "int",
        ScalarType.Float => "float",
        ScalarType.Bool => "bool",
        _ => throw new InvalidOperationException("Unknown scalar type."),
    };
}
