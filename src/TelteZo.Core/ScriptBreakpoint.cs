/*
 * Names a breakpoint by a file and a line within it.
 */
namespace TelteZo.Core;
public sealed record ScriptBreakpoint(string File, int Line);
