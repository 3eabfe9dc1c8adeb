/*
 * Immutable records for module statements and expressions; each passes its SourceSpan to its base
 * record, and record equality compares every field, spans included.
 */
using System;
using System.Collections.Generic;
namespace TelteZo.Core;

/* ---------- MODULE STATEMENTS ---------- */
public sealed record UseStmt(string Path, string Alias, SourceSpan Span) : Stmt(Span);
public sealed record ExportStmt(Stmt Declaration, SourceSpan Span) : Stmt(Span);

/* ---------- EXPRESSIONS ---------- */

public abstract record Expr(SourceSpan Span) : Node(Span);

public sealed record LiteralExpr(object? Value, SourceSpan Span) : Expr(Span);

public sealed record NameExpr(string Name, SourceSpan Span) : Expr(Span);

public sealed record UnaryExpr(string Op, Expr Right, SourceSpan Span) : Expr(Span);

public sealed record BinaryExpr(Expr Left, string Op, Expr Right, SourceSpan Span) : Expr(Span);

/// <summary>
/// Record equality compares Arguments by reference, so two calls built from separate but equal
/// argument lists are unequal.
/// </summary>
public sealed record CallExpr(Expr Callee, IReadOnlyList<Expr> Arguments, SourceSpan Span) : Expr(Span);
