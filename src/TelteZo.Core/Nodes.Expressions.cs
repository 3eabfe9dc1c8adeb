/*
 * Immutable expression nodes for indexing, interpolation, record literals, field reads and record
 * copies; each inherits the span of the source text it came from.
 */
namespace TelteZo.Core;

public sealed record IndexExpr(Expr Target, Expr Index, SourceSpan Span) : Expr(Span);

public sealed record InterpolationExpr(IReadOnlyList<Expr> Parts, SourceSpan Span) : Expr(Span);

public sealed record RecordField(string Name, Expr Value, SourceSpan Span) : Node(Span);

public sealed record RecordExpr(IReadOnlyList<RecordField> Fields, SourceSpan Span) : Expr(Span);

public sealed record FieldExpr(Expr Target, string Name, SourceSpan Span) : Expr(Span);

/// <summary>
/// Target is the record being copied; Fields holds only the fields given new values.
/// </summary>
public sealed record WithExpr(Expr Target, IReadOnlyList<RecordField> Fields, SourceSpan Span) : Expr(Span);
