/*
 * Produces semantic highlighting tokens for DSL text in three passes. First, a full parse, when it
 * succeeds, fills a map from source offset to token class with what name resolution knows:
 * declaration names, parameters, inputs, bindings and how each referenced name resolves. Next, the
 * lexer's tokens are classified by kind; identifiers take their class from that map and default to
 * Variable. Finally, comments, which the lexer drops, are found by a separate character scan, and
 * the combined list is sorted by start offset.
 */
namespace Alreto.Dsl;

/// <summary>
/// Classifies the lexical tokens of one DSL source into semantic token classes.
/// Parsing is best-effort: when the text is incomplete or malformed, highlighting falls
/// back to lexical classifications alone.
/// </summary>
internal static class Highlighter
{
    internal static IReadOnlyList<SemanticToken> Highlight(string source, PrimitiveShapeRules primitives)
    {
        // Keyed by the start offset of an identifier; entries at offsets where no identifier token
        // begins are never read.
        Dictionary<int, SemanticTokenType> byOffset = new();
        CompilationUnit? unit = TryParse(source);
        if (unit is not null)
        {
            Classify(unit, source, primitives, byOffset);
        }

        List<SemanticToken> tokens = new();
        // If lexing fails too, this list is empty and only comments are returned.
        foreach (Token token in Lex(source))
        {
            if (Classify(token, byOffset) is { } type)
            {
                tokens.Add(new SemanticToken(token.Span, type));
            }
        }

        AddComments(source, tokens);
        // Ordering is by start offset only, since comments are appended after all lexed tokens.
        tokens.Sort((left, right) => left.Span.Start.Offset.CompareTo(right.Span.Start.Offset));
        return tokens;
    }

    /// <summary>
    /// Returns null on a parse error so highlighting still proceeds on lexical classes alone; other
    /// exception types are not caught here.
    /// </summary>
    private static CompilationUnit? TryParse(string source)
    {
        try
        {
            return Parser.Parse(source);
        }
        catch (DslParseException)
        {
            return null;
        }
    }

    /// <summary>
    /// A lexing error discards all tokens, not only the ones after the error.
    /// </summary>
    private static List<Token> Lex(string source)
    {
        try
        {
            return new Lexer(source).Tokenize();
        }
        catch (DslParseException)
        {
            return new List<Token>();
        }
    }

    /// <summary>Classifies one lexical token, preferring resolved classes for identifiers.</summary>
    private static SemanticTokenType? Classify(Token token, Dictionary<int, SemanticTokenType> byOffset) =>
        token.Kind switch
        {
            TokenKind.Module or TokenKind.Model or TokenKind.In or TokenKind.Out or
            TokenKind.Let or TokenKind.Stack or TokenKind.Concat or TokenKind.Extern or
            TokenKind.True or TokenKind.False => SemanticTokenType.Keyword,
            TokenKind.Int or TokenKind.FloatType or TokenKind.BoolType => SemanticTokenType.Type,
            TokenKind.Integer or TokenKind.Float => SemanticTokenType.Number,
            TokenKind.Equals or TokenKind.Plus or TokenKind.Star or TokenKind.Pipe => SemanticTokenType.Operator,
            TokenKind.Identifier =>
                byOffset.GetValueOrDefault(token.Span.Start.Offset, SemanticTokenType.Variable),
            _ => null,
        };

    /// <summary>Records name-resolution classes from a successful parse.</summary>
    private static void Classify(
        CompilationUnit unit,
        string source,
        PrimitiveShapeRules primitives,
        Dictionary<int, SemanticTokenType> byOffset)
    {
        // All declaration names are gathered before any body is walked, so a reference to a
        // declaration defined later in the source still resolves as Class.
        HashSet<string> declarations = new(StringComparer.Ordinal);
        foreach (Declaration declaration in unit.Declarations)
        {
            declarations.Add(declaration.Name);
        }

        foreach (Declaration declaration in unit.Declarations)
        {
            // Overwrites any earlier class at the same offset; within this walk, later writes win.
            byOffset[NameOffset(declaration, source)] = SemanticTokenType.Class;
            // Parameter names are tracked per declaration, so a parameter of a different
            // declaration falls back to Variable here.
            HashSet<string> parameters = new(StringComparer.Ordinal);
            foreach (HyperParameter parameter in declaration.Parameters)
            {
                parameters.Add(parameter.Name);
                byOffset[parameter.Span.Start.Offset] = SemanticTokenType.Parameter;
            }

            foreach (InputDeclaration input in declaration.Inputs)
            {
                byOffset[input.Span.Start.Offset] = SemanticTokenType.Variable;
                ClassifyShape(input.Shape, parameters, byOffset);
            }

            ClassifyShape(declaration.Output, parameters, byOffset);
            foreach (LetBinding binding in declaration.Bindings)
            {
                byOffset[binding.Span.Start.Offset] = SemanticTokenType.Variable;
                ClassifyExpr(binding.Value, primitives, declarations, parameters, byOffset);
            }

            ClassifyExpr(declaration.Result, primitives, declarations, parameters, byOffset);
        }
    }

    private static void ClassifyShape(
        ShapeSignature shape,
        HashSet<string> parameters,
        Dictionary<int, SemanticTokenType> byOffset)
    {
        foreach (ShapeDimension dimension in shape.Dimensions)
        {
            // Only named dimensions that match a parameter of this declaration are recorded; other
            // names and literal dimensions keep their lexical class.
            if (dimension is NamedDimension named && parameters.Contains(named.Name))
            {
                byOffset[named.Span.Start.Offset] = SemanticTokenType.Parameter;
            }
        }
    }

    private static void ClassifyExpr(
        Expr expression,
        PrimitiveShapeRules primitives,
        HashSet<string> declarations,
        HashSet<string> parameters,
        Dictionary<int, SemanticTokenType> byOffset)
    {
        // Cases mirror the expression node types; a node type without a case, such as LiteralExpr,
        // adds nothing.
        switch (expression)
        {
            case NameExpr name:
                byOffset[name.Span.Start.Offset] = Resolve(name.Name, primitives, declarations, parameters);
                break;
            // The name's offset is worked back from the span end; a span ending at offset 20 with
            // the name foo, for example, marks offset 17.
            case ExternExpr externExpr:
                // The node span covers the `extern` keyword too; only the name is a symbol.
                byOffset[externExpr.Span.End.Offset - externExpr.Name.Length] = SemanticTokenType.Class;
                break;
            case CallExpr call:
                ClassifyExpr(call.Callee, primitives, declarations, parameters, byOffset);
                foreach (Expr argument in call.Arguments)
                {
                    ClassifyExpr(argument, primitives, declarations, parameters, byOffset);
                }

                break;
            case PipeExpr pipe:
                ClassifyExpr(pipe.Source, primitives, declarations, parameters, byOffset);
                ClassifyExpr(pipe.Target, primitives, declarations, parameters, byOffset);
                break;
            case BinaryExpr binary:
                ClassifyExpr(binary.Left, primitives, declarations, parameters, byOffset);
                ClassifyExpr(binary.Right, primitives, declarations, parameters, byOffset);
                break;
            case ConcatExpr concat:
                foreach (Expr item in concat.Items)
                {
                    ClassifyExpr(item, primitives, declarations, parameters, byOffset);
                }

                break;
            case StackExpr stack:
                ClassifyExpr(stack.Count, primitives, declarations, parameters, byOffset);
                ClassifyExpr(stack.Body, primitives, declarations, parameters, byOffset);
                break;
        }
    }

    private static SemanticTokenType Resolve(
        string name,
        PrimitiveShapeRules primitives,
        HashSet<string> declarations,
        HashSet<string> parameters)
    {
        // Checks run in priority order: a registered primitive wins over a declaration of the same
        // name, which wins over a parameter, and anything else is a Variable.
        if (primitives.IsRegistered(name))
        {
            return SemanticTokenType.Function;
        }

        if (declarations.Contains(name))
        {
            return SemanticTokenType.Class;
        }

        return parameters.Contains(name) ? SemanticTokenType.Parameter : SemanticTokenType.Variable;
    }

    /// <summary>Skips the <c>model</c>/<c>module</c> keyword to locate the declaration name.</summary>
    private static int NameOffset(Declaration declaration, string source)
    {
        // For "module  Net" starting at offset 0, the keyword length 6 plus two skipped spaces
        // gives offset 8; the scan also stops at the end of the text.
        int keywordLength = declaration.Kind == DeclarationKind.Module ? "module".Length : "model".Length;
        int offset = declaration.Span.Start.Offset + keywordLength;
        while (offset < source.Length && char.IsWhiteSpace(source[offset]))
        {
            offset++;
        }

        return offset;
    }

    /// <summary>
    /// The lexer discards comments, so the highlighter recovers them with a line scan.
    /// </summary>
    private static void AddComments(string source, List<SemanticToken> tokens)
    {
        // Line and column start at 1 and offset at 0; a carriage return before a newline counts as
        // an ordinary column.
        int line = 1;
        int column = 1;
        int offset = 0;
        while (offset < source.Length)
        {
            if (source[offset] == '/' && offset + 1 < source.Length && source[offset + 1] == '/')
            {
                SourcePosition start = new(line, column, offset);
                // The comment runs up to but not including the newline, which the next iteration
                // handles so the line count still advances; a comment at the end of the text stops
                // at its last character.
                while (offset < source.Length && source[offset] != '\n')
                {
                    offset++;
                    column++;
                }

                tokens.Add(new SemanticToken(
                    new SourceSpan(start, new SourcePosition(line, column, offset)),
                    SemanticTokenType.Comment));
                continue;
            }

            if (source[offset] == '\n')
            {
                line++;
                column = 1;
                offset++;
                continue;
            }

            column++;
            offset++;
        }
    }
}
