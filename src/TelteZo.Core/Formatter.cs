/*
 * Reformats source by splitting it into pieces (words, symbols, comments and newlines) with its
 * own scanner and rebuilding each line. Indentation is four spaces per open bracket, one fewer for
 * each closer leading the line, and one more for continuation lines. Spacing between pieces comes
 * from NeedsSpace. The result is returned only if the language Lexer yields the same tokens for it
 * as for the input, and both input and output are run through Parser.Parse. Three records for
 * editor diagnostics, symbols and signature help follow.
 */
using System.Text;

namespace TelteZo.Core;

/// <summary>
/// Rewrites insignificant lexical whitespace while proving the token stream remains identical. The
/// original layout is left untouched if the formatter ever sees a program it cannot reproduce.
/// </summary>
public static class Formatter
{
    private enum PieceKind { Atom, Symbol, Comment, Newline }
    private sealed record Piece(PieceKind Kind, string Text);

    /// <summary>
    /// One cap applies twice: to the input length and, through Append, to the output as it grows.
    /// </summary>
    private const int MaximumSourceCharacters = 1_048_576;

    public static string Format(string source, string file = "<format>")
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Length > MaximumSourceCharacters)
            throw Failure("Source exceeds the formatter size limit.", file);
        // The parse result is unused; the call is made only for whatever checking Parser.Parse
        // performs, here on the input and again on the output before returning.
        Parser.Parse(source, file);
        var original = new Lexer(source, file).Scan();
        // Unlike the Lexer tokens, these pieces keep comments and newlines, which the layout must
        // place.
        var pieces = Scan(source);
        var output = new StringBuilder();
        // Only the count matters for indentation; what was pushed is never compared with what
        // closes it.
        var brackets = new Stack<string>();
        Piece? previousPiece = null;
        var atLineStart = true;
        // True when the previous line ended with an operator, so the next line is a continuation.
        var wasOperator = false;
        var wasUnary = false;
        // The long cast keeps the size sum from overflowing before it is compared with the cap.
        void Append(string text)
        {
            if ((long)output.Length + text.Length > MaximumSourceCharacters)
                throw Failure("Formatted source exceeds the formatter size limit.", file);
            output.Append(text);
        }

        for (var index = 0; index < pieces.Count; index++)
        {
            var piece = pieces[index];
            if (piece.Kind == PieceKind.Newline)
            {
                // A blank or comment-only line leaves previousPiece null here, which clears any
                // pending continuation.
                wasOperator = previousPiece is not null && IsOperator(previousPiece.Text);
                Append(piece.Text);
                // Clearing this gives the next line's first piece no leading space and lets a
                // leading `-` count as unary.
                previousPiece = null;
                wasUnary = false;
                atLineStart = true;
                continue;
            }

            if (atLineStart)
            {
                var indentation = brackets.Count;
                // Each closer at the start of the line dedents it. Example: at depth 2, a line
                // beginning `)}` gets indentation 0.
                for (var look = index; look < pieces.Count && IsClose(pieces[look].Text); look++)
                    indentation--;
                // At depth 1, a line after one ending in `+` gets 2 levels, which is 8 spaces;
                // Math.Max keeps surplus closers from going negative.
                if (piece.Text == "|>" || (wasOperator && !IsClose(piece.Text))) indentation++;
                Append(new string(' ', Math.Max(0, indentation) * 4));
                atLineStart = false;
            }

            // In `x = -1`, the `-` follows `=`, so it is unary and `1` then attaches to it with no
            // space.
            var unary = piece.Text == "-" &&
                        (previousPiece is null || ExpectsOperand(previousPiece.Text));
            // `let [a, b] = ...` is a destructuring pattern, not the indexed access in
            // `table[key]`; the target contextual keyword is what distinguishes them.
            var bindingPattern = piece.Text == "[" &&
                                 previousPiece?.Text is "let" or "keep";
            // This forces a space after a `let` or `keep` that opens a bracket, which NeedsSpace
            // alone would omit after a word, except when that word follows `.`.
            var destructuring = bindingPattern && (index < 2 || pieces[index - 2].Text != ".");
            if (previousPiece is not null)
            {
                if (destructuring || NeedsSpace(previousPiece, piece, wasUnary))
                    Append(piece.Kind == PieceKind.Comment ? "  " : " ");
            }
            Append(piece.Text);

            // Comments never become previousPiece, so the spacing of the next token is judged
            // against the last code piece.
            if (piece.Kind != PieceKind.Comment)
            {
                // Strings are Atom pieces, so brackets inside them never reach the stack; a closer
                // with an empty stack is ignored.
                if (piece.Kind == PieceKind.Symbol &&
                    piece.Text is "(" or "[" or "{")
                    brackets.Push(piece.Text);
                else if (IsClose(piece.Text) && brackets.Count > 0)
                    brackets.Pop();
                previousPiece = piece;
                wasUnary = unary;
            }
        }

        var formatted = output.ToString();
        // Nothing has been written anywhere, so throwing here leaves the caller's text as it was.
        if (!SameTokens(original, new Lexer(formatted, file).Scan()))
            throw Failure("Formatting would change the program's tokens; the source was left unchanged.", file);
        Parser.Parse(formatted, file);
        return formatted;
    }

    private static bool IsClose(string text) =>
        text is ")" or "]" or "}";

    /// <summary>
    /// This set includes `=` and `|`, so a line ending in either makes the next line a
    /// continuation.
    /// </summary>
    private static bool IsOperator(string text) => text is "-" or "+" or "*" or "/" or "%" or "==" or
        "!=" or "<" or ">" or "<=" or ">=" or "=" or "=>" or "and" or "or" or
        "..<" or "|>" or "|";

    /// <summary>
    /// After any of these, a `-` is read as a sign rather than subtraction.
    /// </summary>
    private static bool ExpectsOperand(string text) =>
        IsOperator(text) || text is "return" or "not" or "if" or "while" or "match" or "in" or "(" or "[" or
        "{" or "," or ":" or ";";

    /// <summary>
    /// Rules are tried in order and the first match wins. `f(x)` stays tight because `(` follows a
    /// word, while `a + (b)`, `if (` and `return [` get a space, and `)(` does not.
    /// </summary>
    private static bool NeedsSpace(Piece previous, Piece next, bool previousUnary)
    {
        var before = previous.Text;
        var after = next.Text;
        if (next.Kind == PieceKind.Comment) return true;
        if (after is ")" or "]" or "," or ";" or ":" or "." or "?") return false;
        if (before is "(" or "[" or "." or "..") return false;
        // This keeps empty braces as `{}` but spaces a closing brace that has content before it.
        if (after == "}") return before != "{";
        if (before is "{" or "," or ";" or ":") return true;
        if (previousUnary) return false;
        if (after is "(" or "[")
            return IsOperator(before) || before is "if" or "while" or "match" or "return" or "in" or "not" ||
                   (previous.Kind != PieceKind.Atom && !IsClose(before));
        return true;
    }

    private static List<Piece> Scan(string source)
    {
        var pieces = new List<Piece>();
        var position = 0;
        char Peek(int offset) => position + offset < source.Length ? source[position + offset] : '\0';

        void SkipString(bool interpolated)
        {
            // Steps past the opening `"` or `~"`. A backslash skips the next character, and an
            // unterminated string runs to the end of the source.
            position += interpolated ? 2 : 1;
            while (position < source.Length)
            {
                var character = source[position++];
                if (character == '\\') position++;
                else if (character == '"') return;
                else if (interpolated && character == '{') SkipInterpolation();
            }
        }

        // Entered just after an interpolation's `{`; it returns after the matching `}`, skipping
        // strings and `//` comments so braces inside them are not counted. In `~"{ {x} }"` the
        // inner pair raises and lowers depth, and the last `}` ends it.
        void SkipInterpolation()
        {
            var depth = 0;
            while (position < source.Length)
            {
                var character = source[position];
                if (character == '"' || (character == '~' && Peek(1) == '"'))
                {
                    SkipString(character == '~');
                    continue;
                }
                if (character == '/' && Peek(1) == '/')
                {
                    while (position < source.Length && source[position] is not '\n' and not '\r') position++;
                    continue;
                }
                position++;
                if (character == '{') depth++;
                else if (character == '}' && depth-- == 0) return;
            }
        }

        while (position < source.Length)
        {
            var character = source[position];
            int start;
            if (character is '\t' or ' ') { position++; continue; }
            start = position;
            if (character is '\n' or '\r')
            {
                position++;
                // CRLF stays a single piece, so line endings are copied exactly as written.
                if (character == '\r' && position < source.Length && source[position] == '\n') position++;
                pieces.Add(new Piece(PieceKind.Newline, source[start..position]));
                continue;
            }
            if (character == '/' && Peek(1) == '/')
            {
                while (position < source.Length && source[position] is not '\n' and not '\r') position++;
                pieces.Add(new Piece(PieceKind.Comment, source[start..position]));
                continue;
            }
            if (character == '"' || (character == '~' && Peek(1) == '"'))
            {
                SkipString(character == '~');
                pieces.Add(new Piece(PieceKind.Atom, source[start..position]));
                continue;
            }
            if (char.IsLetter(character) || character == '_')
            {
                // Keywords such as `and`, `let` or `return` are scanned here as Atom pieces, like
                // identifiers.
                do { position++; } while (position < source.Length && (char.IsLetterOrDigit(source[position]) || source[position] == '_'));
                pieces.Add(new Piece(PieceKind.Atom, source[start..position]));
                continue;
            }
            if (char.IsAsciiDigit(character))
            {
                while (position < source.Length && char.IsAsciiDigit(source[position])) position++;
                // A fraction needs a digit after the dot, so `1..<5` scans as `1`, `..<`, `5`.
                if (Peek(0) == '.' && char.IsAsciiDigit(Peek(1)))
                {
                    position++;
                    while (position < source.Length && char.IsAsciiDigit(source[position])) position++;
                }
                if (Peek(0) is 'E' or 'e')
                {
                    position++;
                    if (Peek(0) is '+' or '-') position++;
                    while (position < source.Length && char.IsAsciiDigit(source[position])) position++;
                }
                pieces.Add(new Piece(PieceKind.Atom, source[start..position]));
                continue;
            }
            // Longest match first: `..<` before `..`, then the two-character operators; any other
            // character becomes a one-character symbol.
            if (character == '.' && Peek(1) == '.' && Peek(2) == '<') position += 3;
            else if (character == '.' && Peek(1) == '.') position += 2;
            else if ((character is '!' or '<' or '=' or '>' && Peek(1) == '=') ||
                     (character == '=' && Peek(1) == '>') || (character == '|' && Peek(1) == '>'))
                position += 2;
            else position++;
            pieces.Add(new Piece(PieceKind.Symbol, source[start..position]));
        }
        return pieces;
    }

    /// <summary>
    /// Compares kind, text and value pairwise; template tokens are compared part by part, recursing
    /// into each part's embedded tokens.
    /// </summary>
    private static bool SameTokens(IReadOnlyList<Token> left, IReadOnlyList<Token> right)
    {
        if (left.Count != right.Count) return false;
        for (var index = 0; index < left.Count; index++)
        {
            var a = left[index];
            var b = right[index];
            if (a.Kind != b.Kind || a.Text != b.Text) return false;
            if (a.Kind == TokenKind.Template)
            {
                var aParts = (IReadOnlyList<TemplatePart>)a.Value!;
                var bParts = (IReadOnlyList<TemplatePart>)b.Value!;
                if (aParts.Count != bParts.Count) return false;
                for (var part = 0; part < aParts.Count; part++)
                {
                    if (aParts[part].Text != bParts[part].Text) return false;
                    // A part matches only if both embedded token lists are absent or both are
                    // present and equal.
                    if (aParts[part].Tokens is { } aTokens && (bParts[part].Tokens is not { } bTokens || !SameTokens(aTokens, bTokens))) return false;
                    if (aParts[part].Tokens is null && bParts[part].Tokens is not null) return false;
                }
            }
            else if (!Equals(a.Value, b.Value)) return false;
        }
        return true;
    }

    /// <summary>
    /// Every formatter failure carries code TL4001 and the same fixed span in the named file.
    /// </summary>
    private static TeltezoException Failure(string message, string file) =>
        new("TL4001", message, new SourceSpan(file, 1, 1, 1));
}

/// <summary>
/// These three records hold editor data; a symbol's Parameters is optional and defaults to null.
/// </summary>
public sealed record EditorDiagnostic(string Code, string Message, SourceSpan Span);
public sealed record EditorSymbol(string Name, string Kind, string Detail, SourceSpan Span,
    IReadOnlyList<string>? Parameters = null);
public sealed record EditorSignature(EditorSymbol Symbol, int ActiveParameter);
