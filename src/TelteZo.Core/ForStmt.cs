namespace TelteZo.Core;

/// <summary>for Name in Iterable: Body.</summary>
public sealed record ForStmt(string Name, Expr Iterable, BlockExpr Body, SourceSpan Span) : Stmt(Span);
