namespace Alreto.Dsl;

/// <summary>A reference to a parameter, input, binding, or another declaration.</summary>
public sealed class NameExpr : Expr
{
    /// <summary>
    /// Name is stored unresolved; the highlighter resolves it against primitives, declarations and
    /// parameters.
    /// </summary>
    public NameExpr(string name, SourceSpan span) : base(span) => Name = name;

    public string Name { get; }
}

/// <summary>A scalar architecture-hyperparameter literal.</summary>
public sealed class LiteralExpr : Expr
{
    /// <summary>
    /// Value must be a long, double or bool to match Type; the canonicalizer throws on any other
    /// boxed type.
    /// </summary>
    public LiteralExpr(ScalarType type, object value, SourceSpan span) : base(span)
    {
        Type = type;
        Value = value;
    }

    public ScalarType Type { get; }

    /// <summary><see langword="long"/>, <see langword="double"/>, or <see langword="bool"/>.</summary>
    public object Value { get; }
}

/// <summary>A module application.</summary>
public sealed class CallExpr : Expr
{
    /// <summary>
    /// Callee is any expression, so a call can apply a name, an extern or another call.
    /// </summary>
    public CallExpr(Expr callee, IReadOnlyList<Expr> arguments, SourceSpan span) : base(span)
    {
        Callee = callee;
        Arguments = arguments;
    }

    public Expr Callee { get; }

    public IReadOnlyList<Expr> Arguments { get; }
}

/// <summary>Sequential composition; data flows left to right.</summary>
public sealed class PipeExpr : Expr
{
    /// <summary>
    /// Source is written before Target in canonical text, matching the left-to-right data flow.
    /// </summary>
    public PipeExpr(Expr source, Expr target, SourceSpan span) : base(span)
    {
        Source = source;
        Target = target;
    }

    public Expr Source { get; }

    public Expr Target { get; }
}

/// <summary>Residual addition or hyperparameter scaling.</summary>
public sealed class BinaryExpr : Expr
{
    /// <summary>
    /// Operand order is kept as given, so swapped operands give different canonical text.
    /// </summary>
    public BinaryExpr(BinaryOperator @operator, Expr left, Expr right, SourceSpan span) : base(span)
    {
        Operator = @operator;
        Left = left;
        Right = right;
    }

    public BinaryOperator Operator { get; }

    public Expr Left { get; }

    public Expr Right { get; }
}

/// <summary>Branch-concatenation expression; items join along an axis.</summary>
public sealed class ConcatExpr : Expr
{
    /// <summary>
    /// Axis defaults to 0, and the canonical text omits it in that case, so an explicit 0 and the
    /// default render alike.
    /// </summary>
    public ConcatExpr(IReadOnlyList<Expr> items, SourceSpan span, int axis = 0) : base(span)
    {
        Items = items;
        Axis = axis;
    }

    /// <summary>The expressions joined along the concatenation axis.</summary>
    public IReadOnlyList<Expr> Items { get; }

    /// <summary>The concatenation axis.</summary>
    public int Axis { get; }
}

/// <summary>
/// Stack expression: an expression repeated the given number of times.
/// </summary>
public sealed class StackExpr : Expr
{
    /// <summary>
    /// Count is an expression, not a number; it is written and classified like any other operand.
    /// </summary>
    public StackExpr(Expr count, Expr body, SourceSpan span) : base(span)
    {
        Count = count;
        Body = body;
    }

    /// <summary>The iteration count expression.</summary>
    public Expr Count { get; }

    /// <summary>The expression iterated.</summary>
    public Expr Body { get; }
}

/// <summary>
/// An externally-supplied value referenced by name.
/// </summary>
public sealed class ExternExpr : Expr
{
    /// <summary>
    /// The node span covers the extern keyword and the name, which the highlighter relies on to
    /// locate the name.
    /// </summary>
    public ExternExpr(string name, SourceSpan span) : base(span) => Name = name;

    public string Name { get; }
}
