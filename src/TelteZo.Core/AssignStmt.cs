/*
 * Assignment node holding the target name, the value expression and the source position.
 */
namespace TelteZo.Core;

public sealed record AssignStmt(string Name, Expr Value, SourceSpan Span) : Stmt(Span);
