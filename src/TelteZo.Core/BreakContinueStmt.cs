/*
 * Two loop-control nodes with no payload, so two of the same kind are equal whenever their spans
 * are equal.
 */
namespace TelteZo.Core;

public sealed record BreakStmt(SourceSpan Span) : Stmt(Span);
public sealed record ContinueStmt(SourceSpan Span) : Stmt(Span);
