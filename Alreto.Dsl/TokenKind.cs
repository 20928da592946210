namespace Alreto.Dsl;

/// <summary>The kinds of lexical token the lexer produces.</summary>
internal enum TokenKind
{
    /// <summary>The <c>module</c> keyword.</summary>
    Module,

    /// <summary>The <c>model</c> keyword.</summary>
    Model,

    /// <summary>The <c>in</c> keyword.</summary>
    In,

    /// <summary>The <c>out</c> keyword.</summary>
    Out,

    /// <summary>The <c>let</c> keyword.</summary>
    Let,

    /// <summary>The <c>stack</c> keyword.</summary>
    Stack,

    /// <summary>The <c>concat</c> keyword.</summary>
    Concat,

    /// <summary>The <c>extern</c> keyword.</summary>
    Extern,

    /// <summary>The <c>int</c> type keyword.</summary>
    Int,

    /// <summary>The <c>float</c> type keyword.</summary>
    FloatType,

    /// <summary>The <c>bool</c> type keyword.</summary>
    BoolType,

    /// <summary>The <c>true</c> literal.</summary>
    True,

    /// <summary>The <c>false</c> literal.</summary>
    False,

    /// <summary>A name.</summary>
    Identifier,

    /// <summary>An integer literal.</summary>
    Integer,

    /// <summary>A floating-point literal.</summary>
    Float,

    /// <summary><c>(</c></summary>
    LeftParen,

    /// <summary><c>)</c></summary>
    RightParen,

    /// <summary><c>{</c></summary>
    LeftBrace,

    /// <summary><c>}</c></summary>
    RightBrace,

    /// <summary><c>[</c></summary>
    LeftBracket,

    /// <summary><c>]</c></summary>
    RightBracket,

    /// <summary><c>,</c></summary>
    Comma,

    /// <summary><c>:</c></summary>
    Colon,

    /// <summary><c>=</c></summary>
    Equals,

    /// <summary><c>+</c></summary>
    Plus,

    /// <summary><c>*</c></summary>
    Star,

    /// <summary><c>|&gt;</c></summary>
    Pipe,

    /// <summary><c>..</c></summary>
    Ellipsis,

    /// <summary>The end of the source.</summary>
    EndOfFile,
}
