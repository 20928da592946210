/*
 * Turns a DSL source string into a token list that ends with exactly one end-of-file token,
 * recording line, column and offset for each token. Tokenize calls Next repeatedly; Next skips
 * whitespace and // comments, then picks identifier, number or symbol scanning from the first
 * character. Every scanner moves the shared offset, line and column cursor only through Advance,
 * so positions stay consistent. Bad input throws DslParseException; when given an error list,
 * Tokenize records the error, steps past it and keeps going.
 */
namespace Alreto.Dsl;

using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Hand-written tokenizer for the model DSL; tracks line, column and offset for every token.
/// Comments are dropped and layout discarded, so formatting never influences structure.
/// </summary>
internal sealed class Lexer
{
    /// <summary>
    /// Ordinal lookup makes keywords case-sensitive, so "Model" lexes as an identifier; "float"
    /// maps to the FloatType keyword, not the Float literal kind.
    /// </summary>
    private static readonly Dictionary<string, TokenKind> Keywords = new Dictionary<string, TokenKind>(System.StringComparer.Ordinal)
    {
        ["module"] = TokenKind.Module,
        ["model"] = TokenKind.Model,
        ["in"] = TokenKind.In,
        ["out"] = TokenKind.Out,
        ["let"] = TokenKind.Let,
        ["stack"] = TokenKind.Stack,
        ["concat"] = TokenKind.Concat,
        ["extern"] = TokenKind.Extern,
        ["int"] = TokenKind.Int,
        ["float"] = TokenKind.FloatType,
        ["bool"] = TokenKind.BoolType,
        ["true"] = TokenKind.True,
        ["false"] = TokenKind.False,
    };

    private readonly string source;

    /// <summary>
    /// Offset is 0-based, while line and column start at 1.
    /// </summary>
    private int offset;

    private int line = 1;

    private int column = 1;

    internal Lexer(string source)
    {
        this.source = source;
    }

    internal List<Token> Tokenize()
    {
        // With no error list, the exception filter below is false, so the first lexical error
        // propagates to the caller.
        return this.Tokenize(null);
    }

    internal List<Token> Tokenize(List<DslParseException> errors)
    {
        var tokens = new List<Token>();
        while (true)
        {
            Token token;
            try
            {
                token = this.Next();
            }
            catch (DslParseException error) when (errors != null)
            {
                errors.Add(error);
                // When the failure happened at the token start (an unexpected character), this
                // steps one character past it so the loop cannot retry the same spot forever. When
                // a number scan already moved past its start, the loop advances nothing.
                while (this.offset < this.source.Length && this.offset <= error.Span.Start.Offset)
                {
                    this.Advance();
                }

                // Recovery may consume the rest of the input, so an end-of-file token is made here
                // to keep the list terminated.
                if (this.offset >= this.source.Length)
                {
                    token = new Token(TokenKind.EndOfFile, string.Empty, new SourceSpan(this.Position(), this.Position()));
                }
                else
                {
                    continue;
                }
            }

            tokens.Add(token);
            if (token.Kind == TokenKind.EndOfFile)
            {
                return tokens;
            }
        }
    }

    private Token Next()
    {
        this.SkipTrivia();
        var start = this.Position();
        if (this.offset >= this.source.Length)
        {
            return new Token(TokenKind.EndOfFile, string.Empty, new SourceSpan(start, start));
        }

        var c = this.source[this.offset];
        // char.IsLetter accepts any Unicode letter, not only ASCII.
        if (char.IsLetter(c) || c == '_')
        {
            return this.LexIdentifier(start);
        }

        if (char.IsDigit(c))
        {
            return this.LexNumber(start);
        }

        return this.LexSymbol(start, c);
    }

    private Token LexIdentifier(SourcePosition start)
    {
        var begin = this.offset;
        while (this.offset < this.source.Length && (char.IsLetterOrDigit(this.source[this.offset]) || this.source[this.offset] == '_'))
        {
            this.Advance();
        }

        var text = this.source.Substring(begin, this.offset - begin);
        // The whole word is scanned before the keyword lookup, so "models" stays an identifier.
        return new Token(Keywords.GetValueOrDefault(text, TokenKind.Identifier), text, new SourceSpan(start, this.Position()));
    }

    private Token LexNumber(SourcePosition start)
    {
        var begin = this.offset;
        while (this.offset < this.source.Length && char.IsDigit(this.source[this.offset]))
        {
            this.Advance();
        }

        var isFloat = false;
        // A fraction needs a digit after the dot, so "1..4" lexes as Integer 1, Ellipsis, Integer
        // 4. "3." yields Integer 3 followed by a lone '.', which then fails as an unexpected
        // character.
        if (this.offset + 1 < this.source.Length && this.source[this.offset] == '.' && char.IsDigit(this.source[this.offset + 1]))
        {
            isFloat = true;
            this.Advance();
            while (this.offset < this.source.Length && char.IsDigit(this.source[this.offset]))
            {
                this.Advance();
            }
        }

        // An exponent alone makes the literal a float, so "2e3" is Float. "2e" or "2e+" throws
        // with a span from the number start to the current cursor.
        if (this.offset < this.source.Length && (this.source[this.offset] == 'e' || this.source[this.offset] == 'E'))
        {
            isFloat = true;
            this.Advance();
            if (this.offset < this.source.Length && (this.source[this.offset] == '+' || this.source[this.offset] == '-'))
            {
                this.Advance();
            }

            if (this.offset >= this.source.Length || !char.IsDigit(this.source[this.offset]))
            {
                throw new DslParseException("Malformed float literal: the exponent needs at least one digit.", new SourceSpan(start, this.Position()));
            }

            while (this.offset < this.source.Length && char.IsDigit(this.source[this.offset]))
            {
                this.Advance();
            }
        }

        var text = this.source.Substring(begin, this.offset - begin);
        return new Token(isFloat ? TokenKind.Float : TokenKind.Integer, text, new SourceSpan(start, this.Position()));
    }

    private Token LexSymbol(SourcePosition start, char c)
    {
        switch (c)
        {
            case '(':
                return this.Single(TokenKind.LeftParen, start);
            case ')':
                return this.Single(TokenKind.RightParen, start);
            case '{':
                return this.Single(TokenKind.LeftBrace, start);
            case '}':
                return this.Single(TokenKind.RightBrace, start);
            case '[':
                return this.Single(TokenKind.LeftBracket, start);
            case ']':
                return this.Single(TokenKind.RightBracket, start);
            case ',':
                return this.Single(TokenKind.Comma, start);
            case ':':
                return this.Single(TokenKind.Colon, start);
            case '=':
                return this.Single(TokenKind.Equals, start);
            case '+':
                return this.Single(TokenKind.Plus, start);
            case '*':
                return this.Single(TokenKind.Star, start);
            case '|':
                // A lone '|' or '.' breaks out of the switch and reaches the throw below.
                if (this.Peek(1) == '>')
                {
                    return this.Double(TokenKind.Pipe, start);
                }

                break;
            case '.':
                if (this.Peek(1) == '.')
                {
                    return this.Double(TokenKind.Ellipsis, start);
                }

                break;
        }

        // The error span covers one character without advancing the cursor; Tokenize's recovery
        // does the advancing.
        throw new DslParseException($"Unexpected character '{c}'.", new SourceSpan(start, new SourcePosition(this.line, this.column + 1, this.offset + 1)));
    }

    private Token Single(TokenKind kind, SourcePosition start)
    {
        this.Advance();
        // The text is sliced from start.Offset, so it is exactly the characters consumed.
        return new Token(kind, this.source.Substring(start.Offset, this.offset - start.Offset), new SourceSpan(start, this.Position()));
    }

    private Token Double(TokenKind kind, SourcePosition start)
    {
        this.Advance();
        this.Advance();
        return new Token(kind, this.source.Substring(start.Offset, this.offset - start.Offset), new SourceSpan(start, this.Position()));
    }

    private void SkipTrivia()
    {
        while (this.offset < this.source.Length)
        {
            var c = this.source[this.offset];
            // '\r' is skipped as plain whitespace and only '\n' increments the line in Advance, so
            // CRLF counts as one line break.
            if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\v' || c == '\f')
            {
                this.Advance();
            }
            else if (c == '/' && this.Peek(1) == '/')
            {
                // The comment stops before '\n', which the next iteration consumes as whitespace,
                // so Advance still counts the line.
                while (this.offset < this.source.Length && this.source[this.offset] != '\n')
                {
                    this.Advance();
                }
            }
            else
            {
                return;
            }
        }
    }

    private char Peek(int ahead)
    {
        // Returning '\0' past the end matches no case, so callers need no bounds check of their
        // own.
        return this.offset + ahead < this.source.Length ? this.source[this.offset + ahead] : '\0';
    }

    private SourcePosition Position()
    {
        return new SourcePosition(this.line, this.column, this.offset);
    }

    private void Advance()
    {
        // Advance indexes source directly, so it must only be called while offset < source.Length;
        // every caller checks this first.
        if (this.source[this.offset] == '\n')
        {
            this.line++;
            this.column = 1;
        }
        else
        {
            // Columns count UTF-16 chars, and a tab counts as one column.
            this.column++;
        }

        this.offset++;
    }

    internal static double ParseFloat(string text)
    {
        // The invariant culture keeps '.' as the decimal separator regardless of the machine's
        // locale.
        return double.Parse(text, CultureInfo.InvariantCulture);
    }

    internal static long ParseInteger(Token token)
    {
        // Integer token text holds only digits, so the only failure is overflow past
        // long.MaxValue, e.g. "9223372036854775808".
        if (!long.TryParse(token.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            throw new DslParseException($"Integer literal '{token.Text}' is out of range.", token.Span);
        }

        return value;
    }
}
