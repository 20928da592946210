/*
 * Renders a parsed tree as nested parenthesized text, where each construct opens with a fixed head
 * word such as unit, module, param, shape, let, call or pipe. Canonicalize creates one
 * StringBuilder and hands it to Write. Write dispatches on the node's runtime type and recurses
 * through the specialised writers, and all of them append to that shared builder, so text comes
 * out in depth-first, left-to-right tree order. Numbers are formatted with the invariant culture.
 * A node kind that no switch recognises raises InvalidOperationException rather than being
 * skipped.
 */
using System.Globalization;
using System.Text;

namespace Alreto.Dsl;

/// <summary>
/// Renders a DSL tree — declarations, signatures, expressions — to a canonical
/// parenthesized text, independent of the source formatting.
/// </summary>
internal static class Canonicalizer
{
    internal static string Canonicalize(DslNode node)
    {
        StringBuilder builder = new();
        Write(builder, node);
        return builder.ToString();
    }

    /// <summary>
    /// Central dispatcher that every writer calls back into for child nodes, so nesting of any
    /// depth is handled by recursion; expression nodes are forwarded whole to WriteExpr.
    /// </summary>
    private static void Write(StringBuilder builder, DslNode node)
    {
        switch (node)
        {
            case CompilationUnit unit:
                WriteList(builder, "unit", unit.Declarations);
                break;
            case Declaration declaration:
                WriteDeclaration(builder, declaration);
                break;
            case HyperParameter parameter:
                WriteParameter(builder, parameter);
                break;
            case InputDeclaration input:
                builder.Append("(in ").Append(Symbol(input.Name)).Append(' ');
                Write(builder, input.Shape);
                builder.Append(')');
                break;
            case ShapeSignature shape:
                WriteList(builder, "shape", shape.Dimensions);
                break;
            case ShapeDimension dimension:
                WriteDimension(builder, dimension);
                break;
            case LetBinding binding:
                builder.Append("(let ").Append(Symbol(binding.Name)).Append(' ');
                Write(builder, binding.Value);
                builder.Append(')');
                break;
            case Expr expression:
                WriteExpr(builder, expression);
                break;
            default:
                throw new InvalidOperationException($"Unknown node {node.GetType().Name}.");
        }
    }

    /// <summary>
    /// Writes the parts in a fixed order, and every list section is present even when empty; a
    /// module N with no parameters, one input x and no lets comes out as (module N (params) (inputs
    /// (in x (shape ...))) out (shape ...) (lets) result ...).
    /// </summary>
    private static void WriteDeclaration(StringBuilder builder, Declaration declaration)
    {
        builder.Append('(').Append(declaration.Kind == DeclarationKind.Module ? "module " : "model ");
        builder.Append(Symbol(declaration.Name));
        WriteChildList(builder, " params", declaration.Parameters);
        WriteChildList(builder, " inputs", declaration.Inputs);
        builder.Append(" out ");
        Write(builder, declaration.Output);
        WriteChildList(builder, " lets", declaration.Bindings);
        builder.Append(" result ");
        Write(builder, declaration.Result);
        builder.Append(')');
    }

    private static void WriteParameter(StringBuilder builder, HyperParameter parameter)
    {
        builder.Append("(param ").Append(Symbol(parameter.Name)).Append(' ').Append(parameter.Type);
        // The default is optional; without one the text ends right after the type, giving (param k
        // T) rather than (param k T = (lit ...)).
        if (parameter.Default is not null)
        {
            builder.Append(" = ");
            Write(builder, parameter.Default);
        }

        builder.Append(')');
    }

    private static void WriteDimension(StringBuilder builder, ShapeDimension dimension)
    {
        // Dimensions are written without parentheses, so a shape with a leading ellipsis, a named
        // N and a literal 3 renders as (shape .. dim:N dim#3).
        switch (dimension)
        {
            case EllipsisDimension:
                builder.Append("..");
                break;
            case NamedDimension named:
                builder.Append("dim:").Append(Symbol(named.Name));
                break;
            case LiteralDimension literal:
                builder.Append("dim#").Append(literal.Value.ToString(CultureInfo.InvariantCulture));
                break;
            default:
                throw new InvalidOperationException("Unknown shape dimension.");
        }
    }

    private static void WriteExpr(StringBuilder builder, Expr expression)
    {
        switch (expression)
        {
            case NameExpr name:
                builder.Append("(name ").Append(Symbol(name.Name)).Append(')');
                break;
            case LiteralExpr literal:
                builder.Append("(lit ").Append(literal.Type).Append(' ').Append(LiteralText(literal)).Append(')');
                break;
            case ExternExpr externExpr:
                builder.Append("(extern ").Append(Symbol(externExpr.Name)).Append(')');
                break;
            case CallExpr call:
                builder.Append("(call ");
                Write(builder, call.Callee);
                WriteChildList(builder, " args", call.Arguments);
                builder.Append(')');
                break;
            case PipeExpr pipe:
                builder.Append("(pipe ");
                Write(builder, pipe.Source);
                builder.Append(' ');
                Write(builder, pipe.Target);
                builder.Append(')');
                break;
            case BinaryExpr binary:
                // The operator enum is appended through its ToString, so its member name becomes
                // the list head, followed by the left and then the right operand.
                builder.Append('(').Append(binary.Operator).Append(' ');
                Write(builder, binary.Left);
                builder.Append(' ');
                Write(builder, binary.Right);
                builder.Append(')');
                break;
            case ConcatExpr concat:
                builder.Append("(concat");
                // Axis 0 is left out, so (concat a b) means axis 0, and only other axes add a
                // marker, as in (concat axis:1 a b).
                if (concat.Axis != 0)
                {
                    builder.Append(" axis:").Append(concat.Axis.ToString(CultureInfo.InvariantCulture));
                }

                foreach (Expr item in concat.Items)
                {
                    builder.Append(' ');
                    Write(builder, item);
                }

                builder.Append(')');
                break;
            case StackExpr stack:
                builder.Append("(stack ");
                Write(builder, stack.Count);
                builder.Append(' ');
                Write(builder, stack.Body);
                builder.Append(')');
                break;
            default:
                throw new InvalidOperationException($"Unknown expression node {expression.GetType().Name}.");
        }
    }

    /// <summary>
    /// Puts the head right after the opening parenthesis and one space before each item; an empty
    /// list yields just (head).
    /// </summary>
    private static void WriteList<T>(StringBuilder builder, string head, IReadOnlyList<T> items)
        where T : DslNode
    {
        builder.Append('(').Append(head);
        foreach (T item in items)
        {
            builder.Append(' ');
            Write(builder, item);
        }

        builder.Append(')');
    }

    /// <summary>
    /// Used for lists nested inside another form: it emits its own separating space before the
    /// parenthesis and trims leading whitespace from the head, so " params" produces " (params
    /// ...)".
    /// </summary>
    private static void WriteChildList<T>(StringBuilder builder, string head, IReadOnlyList<T> items)
        where T : DslNode
    {
        builder.Append(" (").Append(head.TrimStart());
        foreach (T item in items)
        {
            builder.Append(' ');
            Write(builder, item);
        }

        builder.Append(')');
    }

    /// <summary>
    /// Booleans are written in lower case, and doubles use the round-trip "R" format so the text
    /// reads back as the same value; any other runtime type, including int rather than long,
    /// throws.
    /// </summary>
    private static string LiteralText(LiteralExpr literal) => literal.Value switch
    {
        bool boolean => boolean ? "true" : "false",
        long integer => integer.ToString(CultureInfo.InvariantCulture),
        double floating => floating.ToString("R", CultureInfo.InvariantCulture),
        _ => throw new InvalidOperationException("Unknown literal value."),
    };

    private static string Symbol(string name) => name;
}
