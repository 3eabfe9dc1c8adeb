/*
 * Match patterns: a literal holding any value, null allowed, and a wildcard holding only its span.
 */
namespace TelteZo.Core;

public abstract record Pattern(SourceSpan Span) : Node(Span);

public sealed record LiteralPattern(object? Value, SourceSpan Span) : Pattern(Span);

public sealed record WildcardPattern(SourceSpan Span) : Pattern(Span);
