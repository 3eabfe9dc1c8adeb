/*
 * Match patterns: a literal holding any value, null allowed, and a wildcard holding only its span.
 */
namespace TelteZo.Core;

public abstract record Pattern(SourceSpan Span) : Node(Span);

public sealed record LiteralPattern(object? Value, SourceSpan Span) : Pattern(Span);

public sealed record WildcardPattern(SourceSpan Span) : Pattern(Span);

public sealed record BindingPattern(string Name, SourceSpan Span) : Pattern(Span);

public sealed record PatternField(string Name, Pattern Pattern, SourceSpan Span) : Node(Span);

public sealed record RecordPattern(IReadOnlyList<PatternField> Fields, SourceSpan Span) : Pattern(Span);

public sealed record DictionaryPattern(IReadOnlyList<PatternField> Fields, SourceSpan Span) : Pattern(Span);

/// <summary>
/// RestCapture sits outside the positional parameters, so deconstruction omits it while record
/// equality and with-expressions still carry it; it stays null unless set in an initializer.
/// </summary>
public sealed record ListPattern(IReadOnlyList<Pattern> Items, bool AllowRest, SourceSpan Span) : Pattern(Span)
{
    public BindingPattern? RestCapture { get; init; }
}

/// <summary>
/// Alternatives are typed as LiteralPattern, so only literal options can be combined here.
/// </summary>
public sealed record AlternativePattern(IReadOnlyList<LiteralPattern> Alternatives, SourceSpan Span) : Pattern(Span);

/// <summary>
/// Guard may be null for an unguarded arm, while Value is always required.
/// </summary>
public sealed record MatchArm(Pattern Pattern, Expr? Guard, Expr Value, SourceSpan Span) : Node(Span);

public sealed record MatchExpr(Expr Subject, IReadOnlyList<MatchArm> Arms, SourceSpan Span) : Expr(Span);
