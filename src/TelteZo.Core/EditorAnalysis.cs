/*
 * Groups one analysis pass's results into a single immutable value.
 */
using System.Collections.Generic;

namespace TelteZo.Core;

/// <summary>
/// Record equality compares these lists by reference, not by their items.
/// </summary>
public sealed record EditorAnalysis(
    IReadOnlyList<EditorDiagnostic> Diagnostics,
    IReadOnlyList<EditorSymbol> Completions,
    IReadOnlyList<EditorSymbol> Symbols,
    EditorSymbol? Target,
    EditorSignature? Signature,
    bool Recovered);
