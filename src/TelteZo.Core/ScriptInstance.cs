/*
 * Keeps one interpreter alive across calls to a loaded script's functions, guarded by a
 * three-state field that calls change only through atomic compare-and-swap. The constructor runs
 * script initialization and, if it throws, releases the interpreter and leaves the instance
 * disposed. Invoke and InvokeAsync claim the idle state, run, and restore idle when done. The Try
 * variants turn any TeltezoException, lifecycle errors included, into a result holding a
 * ScriptDiagnostic. Dispose works only when idle and frees the interpreter once.
 */
namespace TelteZo.Core;
public sealed class ScriptFunctionInfo
{
    public string Name{get;}
    public int MinimumArguments{get;}
    public int?MaximumArguments{get;}
    public IReadOnlyList<string>Parameters{get;}
    public SourceSpan Span{get;}
    public bool IsAsync{get;internal init;}
    internal ScriptFunctionInfo(string name,int minimumArguments,int?maximumArguments,IReadOnlyList<string>parameters,SourceSpan span)
    {
        Name=name;
        MinimumArguments=minimumArguments;
        MaximumArguments=maximumArguments;
        Span=span;
        Parameters=parameters is null?null:Array.AsReadOnly(parameters.ToArray());
    }
}
/// <summary>
/// Both stacks are copied into new arrays, so later changes to the exception's lists do not reach
/// the diagnostic.
/// </summary>
public sealed class ScriptDiagnostic
{
    public string Code{get;}
    public string Message{get;}
    public SourceSpan Span{get;}
    public IReadOnlyList<string>CallStack{get;}
    public IReadOnlyList<string>ImportStack{get;}
    internal ScriptDiagnostic(TeltezoException exception)
    {
        Code=exception.Code;
        Message=exception.Message;
        Span=exception.Span;
        CallStack=Array.AsReadOnly(exception.CallStack.ToArray());
        ImportStack=Array.AsReadOnly(exception.ImportStack.ToArray());
    }
}
public sealed class ScriptInvocationResult
{
    public bool Success{get;}
    public object?Value{get;}
    public ScriptDiagnostic?Diagnostic{get;}
    internal ScriptInvocationResult(object?value){Success=true;Value=value;}
    internal ScriptInvocationResult(TeltezoException exception){Diagnostic=new(exception);}
}
/// <summary>Single-threaded retained interpreter. Concurrent and reentrant calls are rejected.</summary>
public sealed class ScriptInstance:IDisposable
{
    private Interpreter?interpreter;
    private int state; // 0 idle, 1 executing, 2 disposed
    public ScriptProgram Program{get;}
    public ExecutionEngine Engine{get;}
    public IReadOnlyDictionary<string,ScriptFunctionInfo>Functions{get;}
    public bool IsDisposed=>Volatile.Read(ref state)==2;
    /// <summary>
    /// After disposal or a failed construction the interpreter is null, so zeroed statistics come
    /// back.
    /// </summary>
    public JitStatistics JitStatistics=>interpreter?.JitStatistics??new(0,0,0L,0L);
    internal ScriptInstance(ScriptProgram program,ScriptInstanceOptions options,CancellationToken cancellationToken)
    {
        if(options.MaxSteps<=0)throw new ArgumentOutOfRangeException(nameof(options),"MaxSteps must be positive.");
        Program=program;
        Engine=options.Engine??ExecutionEngine.Tree;
        interpreter=new(options.Output,options.Error,options.MaxSteps,program.Host,Engine);
        interpreter.debugger=options.Debugger;
        // Marked executing during initialization; a throw moves it to disposed, so later calls get
        // TL2112 instead of reaching a released interpreter.
        state=1;
        try{Functions=interpreter.InitializeInstance(program,cancellationToken);}
        catch{interpreter.ReleaseInstance();interpreter=null;state=2;throw;}
        state=0;
    }
    public object?Invoke(string name,IReadOnlyList<object?>?arguments=null,CancellationToken cancellationToken=default)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // Enter sits outside the try on purpose: if it throws, the finally must not reset state,
        // or a busy or disposed instance would be marked idle.
        Enter();
        try{return interpreter!.InvokeInstance(Program,name,arguments??Array.Empty<object?>(),cancellationToken);}
        finally{Volatile.Write(ref state,0);}
    }
    public ScriptInvocationResult TryInvoke(string name,IReadOnlyList<object?>?arguments=null,CancellationToken cancellationToken=default)
    {
        // Lifecycle errors are TeltezoException too, so a busy or disposed instance yields a failed
        // result, while a null or empty name still throws ArgumentException.
        try{return new(Invoke(name,arguments,cancellationToken));}
        catch(TeltezoException exception){return new(exception);}
    }

    public async ValueTask<object?>InvokeAsync(string name,
        IReadOnlyList<object?>? arguments=null,
        CancellationToken cancellationToken=default)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        Enter();
        try
        {
            return await interpreter!.InvokeInstanceAsync(
                Program,
                name,
                arguments??Array.Empty<object?>(),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // State stays executing until the awaited call finishes, so a second call made while
            // this one is pending is rejected with TL2111.
            Volatile.Write(ref state,0);
        }
    }

    public async ValueTask<ScriptInvocationResult>TryInvokeAsync(string name,
        IReadOnlyList<object?>? arguments=null,
        CancellationToken cancellationToken=default)
    {
        try
        {
            return new(await InvokeAsync(name,arguments,cancellationToken).ConfigureAwait(false));
        }
        catch(TeltezoException exception)
        {
            return new(exception);
        }
    }

    /// <summary>
    /// Example: state 0 becomes 1 and the call proceeds; state 1 gives TL2111 and state 2 gives
    /// TL2112, both leaving state unchanged.
    /// </summary>
    private void Enter()
    {
        int old=Interlocked.CompareExchange(ref state,1,0);
        if(old==2)throw LifecycleError("TL2112","This script instance has been disposed.");
        if(old!=0)throw LifecycleError("TL2111","This script instance is already executing. Concurrent and reentrant calls are not supported.");
    }
    /// <summary>
    /// A second Dispose returns quietly; disposing mid-call throws and keeps the interpreter in
    /// place.
    /// </summary>
    public void Dispose()
    {
        int old=Interlocked.CompareExchange(ref state,2,0);
        if(old==2)return;
        if(old!=0)throw LifecycleError("TL2111","Cannot dispose a script instance while it is executing.");
        interpreter!.ReleaseInstance();
        interpreter=null;
    }
    private TeltezoException LifecycleError(string code,string message)=>new(code,message,new(Program.EntryPath,1,1));
}
