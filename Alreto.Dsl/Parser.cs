/*
 * Turns DSL source text into a CompilationUnit and keeps going past errors, recording each one
 * instead of stopping at the first. ParseRecovering lexes the whole source into a token list and
 * hands the same error list to the lexer and to a fresh Parser, whose single cursor walks the
 * tokens through the grammar rules. Each rule throws a DslParseException at the first token it
 * cannot accept. The loops in ParseCompilationUnit and ParseDeclaration catch it, record it, and
 * skip ahead to a point where parsing can resume. Missing required parts get placeholders, so a
 * tree is returned even for a broken file; Parse is the strict wrapper that throws the first
 * recorded error instead.
 */
namespace Alreto.Dsl;

using System.Collections.Generic;

/// <summary>
/// Recursive-descent parser for the DSL:
/// a declaration is a header, then a brace-delimited body of items in any order.
/// Expression precedence (<c>|&gt;</c>, then <c>+</c>, then <c>*</c>, then postfix call)
/// is encoded in the recursive descent.
/// </summary>
internal sealed class Parser
{
    /// <summary>
    /// Current indexes this list directly, and Advance and Peek keep every index at or below the
    /// last position.
    /// </summary>
    private readonly IReadOnlyList<Token> tokens;
    /// <summary>
    /// The lexer's Tokenize receives this same list before parsing starts, so any errors it records
    /// come ahead of the parse errors.
    /// </summary>
    private readonly List<DslParseException> errors;
    /// <summary>
    /// Cursor into tokens; only Advance moves it, and never past the last token.
    /// </summary>
    private int index;
    /// <summary>
    /// ParseStack raises and lowers this around a block body; if the body throws, the decrement is
    /// skipped, and SynchronizeInBody starts its brace depth from this count and then resets it to
    /// zero.
    /// </summary>
    private int openStacks; // stacked-block braces opened and not yet closed

    private Parser(IReadOnlyList<Token> tokens, List<DslParseException> errors)
    {
        this.tokens = tokens;
        this.errors = errors;
    }

    /// <summary>
    /// The full recovering parse still runs; only the first error in recorded order is thrown, and
    /// the rest are dropped.
    /// </summary>
    internal static CompilationUnit Parse(string source)
    {
        var result = ParseRecovering(source);
        if (result.Errors.Count > 0)
        {
            throw result.Errors[0];
        }

        return result.Unit;
    }

    internal static ParseResult ParseRecovering(string source)
    {
        var errors = new List<DslParseException>();
        // Tokenize runs to completion before the parser is built, so the parser always sees the
        // whole token list.
        var parser = new Parser(new Lexer(source).Tokenize(errors), errors);
        return new ParseResult(parser.ParseCompilationUnit(), errors);
    }

    // ------------------------------------------------------------------
    // Compilation unit and declarations.
    // ------------------------------------------------------------------

    private CompilationUnit ParseCompilationUnit()
    {
        // Kept for the unit's span; when no declaration survives, the span is zero-width at the
        // start of this token.
        var start = Current.Span;
        var declarations = new List<Declaration>();
        while (!Check(TokenKind.EndOfFile))
        {
            var before = index;
            try
            {
                // A declaration is added only if it parses through to its end; a thrown error
                // discards everything parsed of it so far.
                declarations.Add(ParseDeclaration());
            }
            catch (DslParseException error)
            {
                errors.Add(error);
                // Skips to the next 'module' or 'model' keyword or to end of input, so one broken
                // declaration yields one error rather than a cascade.
                SynchronizeToDeclaration();
            }

            if (index == before) // a declaration that reported an error but consumed nothing
            {
                Advance();
            }
        }

        // The span runs from the first token to the end of the last surviving declaration; leading
        // junk that was skipped still falls inside it.
        var span = declarations.Count > 0
            ? SourceSpan.Enclose(start, declarations[declarations.Count - 1].Span)
            : new SourceSpan(start.Start, start.Start);
        return new CompilationUnit(declarations, span);
    }

    private Declaration ParseDeclaration()
    {
        // The header's first token marks the start of the declaration's span.
        var headerStart = Current;
        DeclarationKind kind;
        if (Match(TokenKind.Module))
        {
            kind = DeclarationKind.Module;
        }
        else if (Match(TokenKind.Model))
        {
            kind = DeclarationKind.Model;
        }
        else
        {
            throw Error(Current, "Expected 'module' or 'model'.");
        }

        // Errors in the header are not caught here: they leave ParseDeclaration and are recovered
        // at the unit level, losing the whole declaration.
        var name = Expect(TokenKind.Identifier, "Expected a declaration name.").Text;
        var parameters = ParseParameters();
        Expect(TokenKind.LeftBrace, "Expected '{' to open the declaration body.");

        var inputs = new List<InputDeclaration>();
        var bindings = new List<LetBinding>();
        ShapeSignature output = null;
        Expr result = null;
        // Snapshot of the error count, compared after the body loop to tell whether any body item
        // failed.
        var errorsBefore = errors.Count;

        // Items may appear in any order.
        while (!Check(TokenKind.RightBrace) && !Check(TokenKind.EndOfFile) && !Check(TokenKind.Module) && !Check(TokenKind.Model))
        {
            // The loop above also stops at 'module' or 'model', so a body missing its '}' does not
            // swallow the next declaration.
            var before = index;
            try
            {
                ParseBodyItem(inputs, bindings, ref output, ref result);
            }
            catch (DslParseException error)
            {
                errors.Add(error);
                // Skips to the next 'in', 'out' or 'let' or to the closing brace; items already
                // added before the error are kept.
                SynchronizeInBody();
            }

            if (index == before)
            {
                Advance(); // guarantees progress on an item that reported an error but consumed nothing
            }
        }

        // Any body error suppresses the missing-'out' reports, so a body broken before its 'out'
        // items gets no extra messages for them.
        var bodyReportedErrors = errors.Count > errorsBefore;
        // Taken before the brace is consumed; it locates the missing-brace and missing-'out'
        // reports and ends the declaration's span even when it is not a '}'.
        var closeToken = Current;
        if (Check(TokenKind.RightBrace))
        {
            Advance();
        }
        else
        {
            // Reported without resynchronising: the next declaration keyword or end of input follows.
            Report(closeToken, "Expected '}' to close the declaration body.");
        }

        // A shape with zero dimensions spanning the closing token stands in for the missing one,
        // so later stages always get a non-null shape.
        if (output == null)
        {
            if (!bodyReportedErrors)
            {
                // Errors already reported in the body account for the missing item.
                Report(closeToken, "Declaration '" + name + "' is missing its 'out : [...]' shape.");
            }

            output = new ShapeSignature(new ShapeDimension[0], closeToken.Span); // placeholder
        }

        if (result == null)
        {
            if (!bodyReportedErrors)
            {
                Report(closeToken, "Declaration '" + name + "' is missing its 'out = ...' result.");
            }

            // An empty-named NameExpr stands in for the missing result, so Declaration always
            // receives a non-null expression.
            result = new NameExpr(string.Empty, closeToken.Span); // placeholder
        }

        // The span encloses the header's first token through closeToken, whether or not that token
        // was the '}'.
        return new Declaration(kind, name, parameters, inputs, output, bindings, result, SourceSpan.Enclose(headerStart.Span, closeToken.Span));
    }

    /// <summary>
    /// A body item: an <c>in</c> declaration, a <c>let</c> binding, or the <c>out</c> shape or result.
    /// </summary>
    private void ParseBodyItem(List<InputDeclaration> inputs, List<LetBinding> bindings, ref ShapeSignature output, ref Expr result)
    {
        // Each branch reads exactly one item and returns; any error it throws is caught by the
        // body loop in ParseDeclaration.
        if (Match(TokenKind.In))
        {
            var nameToken = Expect(TokenKind.Identifier, "Expected an input name after 'in'.");
            Expect(TokenKind.Colon, "Expected ':' after the input name.");
            var shape = ParseShape();
            inputs.Add(new InputDeclaration(nameToken.Text, shape, SourceSpan.Enclose(nameToken.Span, shape.Span)));
            return;
        }

        // Check, not Match: ParseOutItem consumes 'out' itself so that it can place duplicate
        // errors at that token.
        if (Check(TokenKind.Out))
        {
            ParseOutItem(ref output, ref result);
            return;
        }

        if (Match(TokenKind.Let))
        {
            var nameToken = Expect(TokenKind.Identifier, "Expected a binding name after 'let'.");
            Expect(TokenKind.Equals, "Expected '=' in the let binding.");
            var value = ParseExpr();
            bindings.Add(new LetBinding(nameToken.Text, value, SourceSpan.Enclose(nameToken.Span, value.Span)));
            return;
        }

        throw Error(Current, "Expected 'in', 'out', or 'let' in the declaration body.");
    }

    /// <summary>
    /// An <c>out : [...]</c> shape or an <c>out = ...</c> result. Each may appear at most once,
    /// in either order.
    /// </summary>
    private void ParseOutItem(ref ShapeSignature output, ref Expr result)
    {
        // The duplicate checks run after ':' or '=' but before the repeated shape or expression is
        // parsed, so recovery skips over its contents.
        var outToken = Expect(TokenKind.Out, "Expected 'out'.");
        if (Match(TokenKind.Colon))
        {
            if (output != null)
            {
                throw Error(outToken, "Duplicate 'out : [...]' shape declaration.");
            }

            output = ParseShape();
            return;
        }

        if (Match(TokenKind.Equals))
        {
            if (result != null)
            {
                throw Error(outToken, "Duplicate 'out = ...' result.");
            }

            result = ParseExpr();
            return;
        }

        throw Error(Current, "Expected ':' or '=' after 'out'.");
    }

    /// <summary>
    /// '()' yields an empty list, but a trailing comma does not: in '(a: int, )' ParseParameter
    /// fails on ')' with 'Expected a parameter name'.
    /// </summary>
    private List<HyperParameter> ParseParameters()
    {
        Expect(TokenKind.LeftParen, "Expected '(' to open the parameter list.");
        var parameters = new List<HyperParameter>();
        if (!Check(TokenKind.RightParen))
        {
            do
            {
                parameters.Add(ParseParameter());
            }
            while (Match(TokenKind.Comma));
        }

        Expect(TokenKind.RightParen, "Expected ')' to close the parameter list.");
        return parameters;
    }

    private HyperParameter ParseParameter()
    {
        var nameToken = Expect(TokenKind.Identifier, "Expected a parameter name.");
        Expect(TokenKind.Colon, "Expected ':' after the parameter name.");
        // The type token is returned as well, so the parameter's span can end at it when there is
        // no default.
        var (type, typeToken) = ParseScalarType();
        Expr defaultValue = null;
        var parameterSpan = SourceSpan.Enclose(nameToken.Span, typeToken.Span);
        // The default may be any expression, and the span then stretches to its end, e.g. 'n: int
        // = 2 * k' covers through 'k'.
        if (Match(TokenKind.Equals))
        {
            defaultValue = ParseExpr();
            parameterSpan = SourceSpan.Enclose(parameterSpan, defaultValue.Span);
        }

        return new HyperParameter(nameToken.Text, type, defaultValue, parameterSpan);
    }

    private (ScalarType Type, Token Token) ParseScalarType()
    {
        // The cursor advances only after one of the three type keywords matched, so a failed type
        // leaves it on the offending token.
        var token = Current;
        ScalarType type;
        switch (token.Kind)
        {
            case TokenKind.Int:
                type = ScalarType.Int;
                break;
            case TokenKind.FloatType:
                type = ScalarType.Float;
                break;
            case TokenKind.BoolType:
                type = ScalarType.Bool;
                break;
            default:
                throw Error(token, "Expected a scalar type: 'int', 'float', or 'bool'.");
        }

        Advance();
        return (type, token);
    }

    // ------------------------------------------------------------------
    // Shape signatures and dimensions.
    // ------------------------------------------------------------------

    private ShapeSignature ParseShape()
    {
        // '[]' is accepted and gives a shape with zero dimensions.
        var open = Expect(TokenKind.LeftBracket, "Expected '[' to open a shape signature.");
        var dimensions = new List<ShapeDimension>();
        if (!Check(TokenKind.RightBracket))
        {
            do
            {
                dimensions.Add(ParseDimension());
            }
            while (Match(TokenKind.Comma));
        }

        var close = Expect(TokenKind.RightBracket, "Expected ']' to close a shape signature.");
        return new ShapeSignature(dimensions, SourceSpan.Enclose(open.Span, close.Span));
    }

    /// <summary>
    /// For example '[batch, 3, ..]' yields a NamedDimension, a LiteralDimension holding 3, and an
    /// EllipsisDimension.
    /// </summary>
    private ShapeDimension ParseDimension()
    {
        var token = Current;
        switch (token.Kind)
        {
            case TokenKind.Identifier:
                Advance();
                return new NamedDimension(token.Text, token.Span);
            case TokenKind.Integer:
                Advance();
                return new LiteralDimension(Lexer.ParseInteger(token), token.Span);
            case TokenKind.Ellipsis:
                Advance();
                return new EllipsisDimension(token.Span);
            default:
                throw Error(token, "Expected a shape dimension: a name, an integer, or '..'.");
        }
    }

    // ------------------------------------------------------------------
    // Expressions.
    // ------------------------------------------------------------------

    private Expr ParseExpr()
    {
        // Entry point for every expression position: parameter defaults, let values, the out
        // result, call and concat arguments, and stack counts and bodies.
        return ParsePipe();
    }

    /// <summary>
    /// Lowest precedence: 'a + b |> c' parses as '(a + b) |> c'. All three binary levels associate to
    /// the left.
    /// </summary>
    private Expr ParsePipe()
    {
        // Left association by folding: 'a |> b |> c' becomes Pipe(Pipe(a, b), c).
        var left = ParseAdditive();
        while (Match(TokenKind.Pipe))
        {
            var right = ParseAdditive();
            left = new PipeExpr(left, right, SourceSpan.Enclose(left.Span, right.Span));
        }

        return left;
    }

    private Expr ParseAdditive()
    {
        // Operands come from the '*' level, so 'a + b * c' becomes Add(a, Scale(b, c)).
        var left = ParseMultiplicative();
        while (Match(TokenKind.Plus))
        {
            var right = ParseMultiplicative();
            left = new BinaryExpr(BinaryOperator.Add, left, right, SourceSpan.Enclose(left.Span, right.Span));
        }

        return left;
    }

    private Expr ParseMultiplicative()
    {
        // '*' builds a BinaryExpr with the Scale operator; 'a * b * c' becomes Scale(Scale(a, b),
        // c).
        var left = ParsePostfix();
        while (Match(TokenKind.Star))
        {
            var right = ParsePostfix();
            left = new BinaryExpr(BinaryOperator.Scale, left, right, SourceSpan.Enclose(left.Span, right.Span));
        }

        return left;
    }

    private Expr ParsePostfix()
    {
        // Calls chain on any primary, including groups and extern references: 'f(x)(y)' becomes
        // Call(Call(f, [x]), [y]).
        var target = ParsePrimary();
        while (Check(TokenKind.LeftParen))
        {
            var (arguments, closeParen) = ParseArguments();
            target = new CallExpr(target, arguments, SourceSpan.Enclose(target.Span, closeParen.Span));
        }

        return target;
    }

    /// <summary>
    /// The closing parenthesis is returned so the call's span can end at it.
    /// </summary>
    private (IReadOnlyList<Expr> Arguments, Token CloseParen) ParseArguments()
    {
        Expect(TokenKind.LeftParen, "Expected '('.");
        var arguments = new List<Expr>();
        if (!Check(TokenKind.RightParen))
        {
            do
            {
                arguments.Add(ParseExpr());
            }
            while (Match(TokenKind.Comma));
        }

        var close = Expect(TokenKind.RightParen, "Expected ')' to close the argument list.");
        return (arguments, close);
    }

    /// <summary>
    /// Literal and name tokens are consumed here; the compound forms consume their own leading
    /// keyword through Expect.
    /// </summary>
    private Expr ParsePrimary()
    {
        var token = Current;
        switch (token.Kind)
        {
            case TokenKind.Integer:
                Advance();
                return new LiteralExpr(ScalarType.Int, Lexer.ParseInteger(token), token.Span);
            case TokenKind.Float:
                Advance();
                return new LiteralExpr(ScalarType.Float, Lexer.ParseFloat(token.Text), token.Span);
            case TokenKind.True:
                Advance();
                return new LiteralExpr(ScalarType.Bool, true, token.Span);
            case TokenKind.False:
                Advance();
                return new LiteralExpr(ScalarType.Bool, false, token.Span);
            case TokenKind.Identifier:
                Advance();
                return new NameExpr(token.Text, token.Span);
            case TokenKind.LeftParen:
                return ParseGroup();
            case TokenKind.Concat:
                return ParseConcat();
            case TokenKind.Stack:
                return ParseStack();
            case TokenKind.Extern:
                return ParseExtern();
            default:
                throw Error(token, "Expected an expression.");
        }
    }

    /// <summary>
    /// No node is built for the parentheses, so '(a + b)' returns the Add node, whose span excludes
    /// them.
    /// </summary>
    private Expr ParseGroup()
    {
        Expect(TokenKind.LeftParen, "Expected '('.");
        var inner = ParseExpr();
        Expect(TokenKind.RightParen, "Expected ')' to close a parenthesized expression.");
        return inner;
    }

    private ConcatExpr ParseConcat()
    {
        var concatToken = Expect(TokenKind.Concat, "Expected 'concat'.");
        Expect(TokenKind.LeftParen, "Expected '(' after 'concat'.");
        var axisFromEnd = 0; // the default: the trailing axis, same as 'axis: 0,'
        // 'axis' is an ordinary identifier; it is read as the axis option only when followed by
        // ':', so 'concat(axis, x)' has two operands named 'axis' and 'x'.
        if (Check(TokenKind.Identifier) && string.Equals(Current.Text, "axis", System.StringComparison.Ordinal))
        {
            if (Peek(1).Kind == TokenKind.Colon)
            {
                Advance(); // axis
                Advance(); // :
                var axisToken = Expect(TokenKind.Integer, "Expected an integer trailing-axis index after 'axis:'.");
                var value = Lexer.ParseInteger(axisToken);
                // A value below zero is rejected with an error placed at the axis token.
                if (value < 0)
                {
                    throw Error(axisToken, "the concat axis counts from the trailing end and cannot be negative.");
                }

                axisFromEnd = (int)value;
                // The comma after the axis is required, so 'concat(axis: 1)' with no operands
                // fails here.
                Expect(TokenKind.Comma, "Expected ',' after the concat axis.");
            }
        }

        var operands = new List<Expr>();
        // The do-while parses at least one operand before looking for a comma.
        do
        {
            operands.Add(ParseExpr());
        }
        while (Match(TokenKind.Comma));

        var closeToken = Expect(TokenKind.RightParen, "Expected ')' to close the argument list.");
        if (operands.Count == 0)
        {
            throw Error(concatToken, "'concat' requires at least one operand.");
        }

        return new ConcatExpr(operands, SourceSpan.Enclose(concatToken.Span, closeToken.Span), axisFromEnd);
    }

    private StackExpr ParseStack()
    {
        var stackToken = Expect(TokenKind.Stack, "Expected 'stack'.");
        Expect(TokenKind.LeftParen, "Expected '(' after 'stack'.");
        // The count may be any expression, e.g. a hyper-parameter name or 'n + 1'.
        var count = ParseExpr();
        Expect(TokenKind.RightParen, "Expected ')' after the stack count.");
        Expect(TokenKind.LeftBrace, "Expected '{' to open the stacked block.");
        // Counted only while the block body is being parsed; an error thrown inside it skips the
        // decrement below.
        openStacks++;
        var body = ParseExpr();
        var closeToken = Expect(TokenKind.RightBrace, "Expected '}' to close the stacked block.");
        openStacks--;
        return new StackExpr(count, body, SourceSpan.Enclose(stackToken.Span, closeToken.Span));
    }

    private ExternExpr ParseExtern()
    {
        var externToken = Expect(TokenKind.Extern, "Expected 'extern'.");
        // Only a single identifier is accepted as the type name.
        var nameToken = Expect(TokenKind.Identifier, "Expected a C# module type name after 'extern'.");
        return new ExternExpr(nameToken.Text, SourceSpan.Enclose(externToken.Span, nameToken.Span));
    }

    // ------------------------------------------------------------------
    // Token-stream helpers.
    // ------------------------------------------------------------------

    private Token Current => tokens[index];

    /// <summary>
    /// An offset past the end returns the last token, so looking ahead near the end of input never
    /// fails on the index.
    /// </summary>
    private Token Peek(int offset)
    {
        var position = index + offset;
        return tokens[System.Math.Min(position, tokens.Count - 1)];
    }

    private bool Check(TokenKind kind)
    {
        return Current.Kind == kind;
    }

    /// <summary>
    /// On a mismatch the cursor does not move, so the caller can try another token kind.
    /// </summary>
    private bool Match(TokenKind kind)
    {
        if (!Check(kind))
        {
            return false;
        }

        Advance();
        return true;
    }

    /// <summary>
    /// On failure the error is placed at the current token and the cursor is left on it, which
    /// recovery then starts from.
    /// </summary>
    private Token Expect(TokenKind kind, string message)
    {
        if (!Check(kind))
        {
            throw Error(Current, message);
        }

        var token = Current;
        Advance();
        return token;
    }

    /// <summary>
    /// At the last token this does nothing, so the cursor stays there and the loops' EndOfFile
    /// checks stop them.
    /// </summary>
    private void Advance()
    {
        if (index < tokens.Count - 1)
        {
            index++;
        }
    }

    /// <summary>
    /// Appends the location to the message, e.g. "Expected ')' to close the argument list. (near
    /// '}')" or "(near end of input)".
    /// </summary>
    private static DslParseException Error(Token token, string message)
    {
        var where = token.Kind == TokenKind.EndOfFile ? "end of input" : "'" + token.Text + "'";
        return new DslParseException(message + " (near " + where + ")", token.Span);
    }

    // Records an error without interrupting the parse.
    private DslParseException Report(Token token, string message)
    {
        // Unlike Error, this adds the exception to the list immediately and lets the caller carry
        // on.
        var error = Error(token, message);
        this.errors.Add(error);
        return error;
    }

    /// <summary>
    /// Called only after a thrown error, when the cursor sits on a token that did not start a
    /// declaration.
    /// </summary>
    private void SynchronizeToDeclaration()
    {
        // Skip to the next thing a declaration can start with, without consuming it.
        while (!Check(TokenKind.EndOfFile) && !Check(TokenKind.Module) && !Check(TokenKind.Model))
        {
            Advance();
        }
    }

    private void SynchronizeInBody()
    {
        // Skip to the next body item or the body-closing brace, without consuming it:
        // a skipped closing brace would swallow the next declaration's header. The braces of
        // stacked blocks, including one the error left open, are skipped in pairs.
        var depth = openStacks;
        // 'in', 'out', 'let', 'module' and 'model' stop the skip at any depth, even inside a
        // stacked block the error left open.
        while (!Check(TokenKind.EndOfFile) && !(Check(TokenKind.RightBrace) && depth == 0) && !Check(TokenKind.In) && !Check(TokenKind.Out) && !Check(TokenKind.Let) && !Check(TokenKind.Module) && !Check(TokenKind.Model))
        {
            // Only left braces raise the depth; a right brace reaching this line always has a
            // depth above zero and lowers it.
            depth += Check(TokenKind.LeftBrace) ? 1 : Check(TokenKind.RightBrace) ? -1 : 0;
            Advance();
        }

        // Reset because the skip has moved past every stacked block that was open when the error
        // was thrown.
        openStacks = 0;
    }
}
