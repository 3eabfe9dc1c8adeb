/*
 * Function declaration node. The positional constructor alone gives an untyped, synchronous
 * function, so parameter types, return type and the async flag must be set in an object
 * initializer. Record equality compares the list and body members by reference, so two separately
 * built nodes with equal parameter names still differ.
 */
using System.Collections.Generic;

namespace TelteZo.Core;

public sealed record FunctionStmt(
    string Name,
    IReadOnlyList<string> Parameters,
    BlockExpr Body,
    SourceSpan Span
) : Stmt(Span)
{
    /// <summary>Optional declared type per parameter.
    /// Empty list when the source used the dynamic syntax (no annotations).</summary>
    public IReadOnlyList<TypeAnnotation> ParameterTypes { get; init; } = System.Array.Empty<TypeAnnotation>();

    /// <summary>Optional declared return type. Null when the
    /// source omitted the ": Type" clause.</summary>
    public TypeAnnotation? ReturnType { get; init; }

    /// <summary>When true, the function was declared as async.</summary>
    public bool IsAsync { get; init; }
}
