/*
 * Syntax tree records; every node keeps a span, and statement records pass theirs through Stmt to
 * Node.
 */
namespace TelteZo.Core;
/// <summary>Every AST node records its origin, enabling precise syntax and runtime diagnostics.</summary>
public abstract record Node(SourceSpan Span);
public sealed record Script(IReadOnlyList<Stmt> Statements,SourceSpan Span):Node(Span);
public abstract record Stmt(SourceSpan Span):Node(Span);
/// <summary>
/// Annotation is null unless set with an object initializer.
/// </summary>
public sealed record BindingStmt(string Name,bool IsConstant,Expr Value,SourceSpan Span):Stmt(Span)
{public TypeAnnotation? Annotation{get;init;}}

public sealed record DestructureStmt(Pattern Pattern,bool IsConstant,Expr Value,SourceSpan Span):Stmt(Span);
