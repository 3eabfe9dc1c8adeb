/*
 * Locates source text by file, line and column, with a length that defaults to one character.
 */
namespace TelteZo.Core;

public readonly record struct SourceSpan(string File, int Line, int Column, int Length = 1);
