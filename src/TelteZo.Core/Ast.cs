/*
 * Records nest by reference: function bodies and then-branches are BlockExpr, a pipeline always
 * targets a CallExpr, and annotations recurse through Element.
 */
namespace TelteZo.Core;

public sealed record FunctionExpr(IReadOnlyList<string> Parameters, BlockExpr Body, SourceSpan Span) : Expr(Span)
{
    /// <summary>
    /// Defaults to empty and is never checked against Parameters, so its length may differ.
    /// </summary>
    public IReadOnlyList<TypeAnnotation> ParameterTypes { get; init; } = [];
    public TypeAnnotation? ReturnType { get; init; }
    public bool IsAsync { get; init; }
}

public sealed record AwaitExpr(Expr Value, SourceSpan Span) : Expr(Span);

public sealed record TypeAnnotation(string Name, TypeAnnotation? Element, bool Nullable, SourceSpan Span) : Node(Span)
{
    /// <summary>
    /// Recurses through Element; for example, List with a nullable int element, itself nullable,
    /// prints List&lt;int?&gt;?.
    /// </summary>
    public override string ToString() => Name + (Element is null ? "" : "<" + Element + ">") + (Nullable ? "?" : "");
}

public sealed record PipelineExpr(Expr Value, CallExpr Call, SourceSpan Span) : Expr(Span);
public sealed record BlockExpr(IReadOnlyList<Stmt> Statements, SourceSpan Span) : Expr(Span);
public sealed record IfExpr(Expr Condition, BlockExpr Then, Expr? Else, SourceSpan Span) : Expr(Span);
public sealed record ListExpr(IReadOnlyList<Expr> Items, SourceSpan Span) : Expr(Span);
