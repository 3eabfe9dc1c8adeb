/*
 * Loop node pairing a condition expression with a block body.
 */
namespace TelteZo.Core;

public sealed record WhileStmt(Expr Condition, BlockExpr Body, SourceSpan Span) : Stmt(Span);
