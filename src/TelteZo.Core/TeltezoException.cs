/*
 * Pairs a failure with a stable code and source span, plus call and import stacks that start empty
 * and can be appended to after construction.
 */
namespace TelteZo.Core;

/// <summary>
/// Exception with a stable machine-readable diagnostic code.
/// </summary>
public sealed class TeltezoException:Exception
{
    public TeltezoException(string code,string message,SourceSpan span):base(message){Code=code;Span=span;CallStack=new();ImportStack=new();}

    public string Code { get; }
    public SourceSpan Span { get; }
    public bool IsIncompleteInput { get; init; }
    public List<string> CallStack { get; }
    public List<string> ImportStack { get; }
}
