/*
 * Statement node holding a single expression used in statement position.
 */
namespace TelteZo.Core;

public sealed record ExprStmt(Expr Expression, SourceSpan Span) : Stmt(Span);
