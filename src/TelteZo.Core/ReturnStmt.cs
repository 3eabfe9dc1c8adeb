/*
 * Return node holding the expression whose value the function yields.
 */
namespace TelteZo.Core;

public sealed record ReturnStmt(Expr Value, SourceSpan Span) : Stmt(Span);
