/*
 * Turns source text into a flat token list in one forward pass over a character index that also
 * tracks line and column. Scan starts the top-level pass. A string prefixed with ~ is read by
 * ReadString, which calls ScanTokens recursively for each embedded {…} expression, so a template
 * token carries literal text parts and nested token lists that each end with their own End token.
 * All these calls share the cursor fields, so each nested scan resumes exactly where the previous
 * one stopped. Every failure becomes a TL1001 exception, flagged as incomplete when the input
 * simply ran out.
 */
using System.Globalization;

namespace TelteZo.Core;

/// <summary>
/// Value holds the parsed double for numbers, the unescaped text for strings and a list of
/// TemplatePart for templates, and is null for every other kind.
/// </summary>
internal sealed record Token(TokenKind Kind, string Text, object? Value, SourceSpan Span);

/// <summary>
/// As built by ReadString, a part has either Text, a literal run, or Tokens, an embedded expression
/// ending in End, never both.
/// </summary>
internal sealed record TemplatePart(string? Text, IReadOnlyList<Token>? Tokens, SourceSpan Span);

internal sealed class Lexer(string source, string file)
{
    private readonly string _source = source, _file = file;
    /// <summary>
    /// _stringDepth counts strings currently being read, including strings nested inside
    /// interpolations, so that recursion through ReadString and ScanTokens stays bounded.
    /// </summary>
    private int _index, _line = 1, _column = 1, _stringDepth;

    public IReadOnlyList<Token> Scan() => ScanTokens(false);
    /// <summary>
    /// When interpolation is true the scan stops at the '}' that closes the embedded expression
    /// rather than at the end of input.
    /// </summary>
    private IReadOnlyList<Token> ScanTokens(bool interpolation)
    {
        var tokens = new List<Token>();
        // Counts '{' minus '}' operators seen in this scan, so a brace pair inside an expression,
        // as in ~"{ {1} }", does not end it early; only a '}' at depth zero does.
        var braceDepth = 0;
        while (_index < _source.Length)
        {
            var c = Current;
            if (c is '\t' or ' ') Advance();
            else if (c == '/' && Peek(1) == '/')
            {
                while (_index < _source.Length && Current is not '\n' and not '\r') Advance();
            }
            else
            {
                var start = Position();
                if (interpolation && c == '}' && braceDepth == 0)
                {
                    Advance(); tokens.Add(new(TokenKind.End, "", null, start)); return tokens;
                }
                // A \r\n pair yields a single Newline token because Advance consumes both
                // characters. Comments stop before the line break, so the newline is still
                // emitted.
                if (c is '\n' or '\r') { Advance(); tokens.Add(new(TokenKind.Newline, "\n", null, start)); continue; }
                if (char.IsLetter(c) || c == '_')
                {
                    var begin = _index; do Advance(); while (_index < _source.Length && (char.IsLetterOrDigit(Current) || Current == '_'));
                    var name = _source[begin.._index];
                    tokens.Add(new(TokenKind.Identifier, name, null, start with { Length = name.Length }));
                    continue;
                }
                if (char.IsAsciiDigit(c)) { tokens.Add(ReadNumber(start)); continue; }
                if (c == '"') { tokens.Add(ReadString(false, start)); continue; }
                // The ~ must be directly followed by a quote, and the token's span starts at the
                // ~.
                if (c == '~' && Peek(1) == '"') { Advance(); tokens.Add(ReadString(true, start)); continue; }
                string text;
                // Longer operators are tried first, so ..< wins over .. and => wins over a single
                // =. A lone ! is not in the single-character set and is rejected.
                if (c == '.' && Peek(1) == '.' && Peek(2) == '<') { text = "..<"; Advance(); Advance(); Advance(); }
                else if (c == '.' && Peek(1) == '.') { text = ".."; Advance(); Advance(); }
                else if (c == '=' && Peek(1) == '>') { text = "=>"; Advance(); Advance(); }
                else if (c == '|' && Peek(1) == '>') { text = "|>"; Advance(); Advance(); }
                else if (c is '!' or '<' or '=' or '>' && Peek(1) == '=') { text = _source.Substring(_index, 2); Advance(); Advance(); }
                else if ("+-*/%=<>()[]{},;.:|?".Contains(c)) { text = c.ToString(); Advance(); }
                else throw Error($"Unexpected character '{c}'.", start);
                if (text == "{") braceDepth++;
                if (text == "}") braceDepth--;
                tokens.Add(new(TokenKind.Operator, text, null, start with { Length = text.Length }));
            }
        }
        // Input ended while still inside an embedded expression, so more text could complete it.
        if (interpolation) throw Error("Unterminated interpolation; expected '}'.", Position(), incomplete: true);
        tokens.Add(new(TokenKind.End, "", null, Position())); return tokens;
    }
    private Token ReadNumber(SourceSpan start)
    {
        var begin = _index; while (char.IsAsciiDigit(Current)) Advance();
        // A dot counts as a fraction only when a digit follows it, so 1..5 lexes as 1, .., 5.
        if (Current == '.' && char.IsAsciiDigit(Peek(1))) { Advance(); while (char.IsAsciiDigit(Current)) Advance(); }
        if (Current is 'E' or 'e')
        {
            Advance(); if (Current is '+' or '-') Advance();
            if (!char.IsAsciiDigit(Current)) throw Error("Expected digits in the number's exponent.", Position());
            while (char.IsAsciiDigit(Current)) Advance();
        }
        var text = _source[begin.._index];
        // An overflowing literal such as 1e999 parses to infinity, which the IsFinite check turns
        // into an error.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            throw Error("Number is outside the supported finite numeric range.", start);
        return new(TokenKind.Number, text, value, start with { Length = text.Length });
    }
    private Token ReadString(bool interpolated, SourceSpan start)
    {
        // Each string nesting level adds one, and the finally block below undoes it on return or
        // throw.
        if (++_stringDepth > 128) throw Error("String interpolation nesting limit exceeded (128).", start);
        try
        {
        Advance(); var text = new System.Text.StringBuilder(); var parts = new List<TemplatePart>();
        var textSpan = Position();
        while (_index < _source.Length)
        {
            var c = Current;
            // Plain strings return their unescaped text as Value. Templates add the last literal
            // run only when it is non-empty, so "" parts never appear.
            if (c == '"') { Advance(); if (!interpolated) return new(TokenKind.String, "string", text.ToString(), start); if (text.Length > 0) parts.Add(new(text.ToString(), null, textSpan)); return new(TokenKind.Template, "interpolated string", parts, start); }
            if (c is '\n' or '\r') throw Error("A string cannot contain a raw newline; use \\n.", Position());
            if (c == '\\')
            {
                var span = Position(); Advance(); if (_index >= _source.Length) throw Error("Unterminated string escape.", span, incomplete: true);
                text.Append(Current switch
                {
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    '"' => '"',
                    '\\' => '\\',
                    '{' => '{',
                    '}' => '}',
                    _ => throw Error($"Unknown escape '\\{Current}'.", span)
                });
                Advance();
            }
            else if (interpolated && c == '{')
            {
                if (text.Length > 0) parts.Add(new(text.ToString(), null, textSpan));
                text.Clear(); Advance();
                var exprSpan = Position();
                // The nested scan consumes input up to and including the closing '}', leaving the
                // shared cursor just after it for the next text run.
                parts.Add(new(null, ScanTokens(true), exprSpan));
                textSpan = Position();
            }
            else
            {
                // In templates a bare '}' is an error, while plain strings keep it as an ordinary
                // character.
                if (interpolated && c == '}') throw Error("Unmatched '}' in interpolated string; use \\} for a literal brace.", Position());
                text.Append(c); Advance();
            }
        }
        throw Error("Unterminated string; expected a closing quote.", start, incomplete: true);
        }
        finally { _stringDepth--; }
    }
    private char Current => Peek(0);
    /// <summary>
    /// Returns '\0' past the end, so lookahead never throws and the digit loops stop.
    /// </summary>
    private char Peek(int offset) => _index + offset < _source.Length ? _source[_index + offset] : '\0';
    private SourceSpan Position() => new(_file, _line, _column, 1);
    private void Advance()
    {
        if (_index >= _source.Length) return;
        var current = _source[_index++];
        if (current is '\n' or '\r') { if (current == '\r' && Current == '\n') _index++; _line++; _column = 1; }
        else _column++;
    }
    /// <summary>
    /// The incomplete flag lets callers tell input that merely ended too early from input that is
    /// malformed.
    /// </summary>
    private static TeltezoException Error(string message, SourceSpan span, bool incomplete = false)
        => new("TL1001", message, span) { IsIncompleteInput = incomplete };
}

internal enum TokenKind
{
    Identifier,
    Number,
    String,
    Template,
    Operator,
    Newline,
    End,
    Documentation
}
