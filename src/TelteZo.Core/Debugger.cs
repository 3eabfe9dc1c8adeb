/*
 * Holds the data shown for a suspended run and decides, at each checkpoint, whether the run should
 * stop. After `Attach`, every `Checkpoint` call passes the current span and call depth. It picks a
 * stop reason in a fixed order: pause request, then breakpoint, then the active step mode. It then
 * publishes a numbered snapshot, raises `Stopped`, and awaits an action that `Resume` supplies
 * from another thread. That action and the stop's depth become the step target for later
 * checkpoints. All shared fields are read and written only under `gate`, and `Detach` clears the
 * per-invocation state.
 */
namespace TelteZo.Core;

/// <summary>A visible value in a suspended frame. Values are copied, small, and not mutable.</summary>
public sealed record ScriptDebugVariable(
    string Name,
    string Type,
    string Display,
    bool IsConstant);

/// <summary>One suspended Teltezo call or entry frame.</summary>
public sealed record ScriptDebugFrame(
    string Name,
    SourceSpan Span,
    IReadOnlyList<ScriptDebugVariable> Variables);

/// <summary>A deterministic suspension snapshot for one debugger monitor.</summary>
public sealed record ScriptDebugSnapshot(
    long Sequence,
    string Reason,
    IReadOnlyList<ScriptDebugFrame> Frames);

/// <summary>
/// A bounded, thread-safe cooperative debugger.
/// Breakpoint actions and resumption are thread-safe.
/// </summary>
public sealed class ScriptDebugger
{
    private readonly object gate = new();
    /// <summary>
    /// Replaced as a whole array under `gate`, so `Checkpoint` always sees one complete set and
    /// never a partly built one.
    /// </summary>
    private ScriptBreakpoint[] breakpoints = Array.Empty<ScriptBreakpoint>();
    /// <summary>
    /// Non-null only while a checkpoint is waiting. `Resume` completes it, and the waiting
    /// checkpoint clears it.
    /// </summary>
    private TaskCompletionSource<ScriptDebugResume>? resume;
    private ScriptDebugResume mode;
    /// <summary>
    /// Depth of the stop that chose the current step mode. After StepOver at depth 2, the next stop
    /// comes at depth 2 or less. After StepOut at depth 2, it comes only at depth 1 or less.
    /// </summary>
    private int targetDepth;
    private bool pauseRequested;
    /// <summary>Breakpoints registered before `Configure`; they join the set when it runs.</summary>
    private readonly List<ScriptBreakpoint> pending = [];
    private bool terminated;
    private long sequence;
    private bool attached;
    private ScriptDebugSnapshot? current;

    /// <summary>The currently suspended snapshot, if any.</summary>
    public ScriptDebugSnapshot? Current
    {
        get
        {
            lock (gate) return current;
        }
    }

    /// <summary>The frames of the current stop, top frame first; empty when nothing is stopped.</summary>
    public IReadOnlyList<ScriptDebugFrame> CurrentFrames => Current?.Frames ?? Array.Empty<ScriptDebugFrame>();

    /// <summary>Called once per stop before waiting for an action.</summary>
    public event Action<ScriptDebugSnapshot>? Stopped;

    /// <summary>Replaces the breakpoint set. Each request must identify a file and positive line.</summary>
    public void SetBreakpoints(IEnumerable<ScriptBreakpoint> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        ScriptBreakpoint[] batch = values.ToArray();
        // Validation runs before taking the lock, so a rejected batch leaves the previous
        // breakpoint set in place.
        if (batch.Length > 10_000 || batch.Any(value => value is null || string.IsNullOrEmpty(value.File) || value.Line < 1))
            throw new ArgumentException("Breakpoints require a file and positive line; at most 10,000 are supported.", nameof(values));
        lock (gate) breakpoints = batch.Distinct().ToArray();
    }

    /// <summary>Adds one breakpoint; before configuration it waits until `Configure`.</summary>
    public void Register(ScriptBreakpoint point, bool configured)
    {
        if (configured) SetBreakpoints(Breakpoints().Append(point));
        else lock (gate) pending.Add(point);
    }

    /// <summary>Removes one breakpoint, pending or active.</summary>
    public void Unregister(ScriptBreakpoint point)
    {
        lock (gate) pending.Remove(point);
        SetBreakpoints(Breakpoints().Where(value => value != point));
    }

    /// <summary>Marks configuration done, activating the pending breakpoints.</summary>
    public void Configure()
    {
        ScriptBreakpoint[] waiting;
        lock (gate)
        {
            waiting = pending.ToArray();
            pending.Clear();
        }
        SetBreakpoints(Breakpoints().Concat(waiting));
    }

    /// <summary>
    /// The variables of a stopped frame, counted from the bottom frame; `root` reads the bottom
    /// frame.
    /// </summary>
    public IReadOnlyList<ScriptDebugVariable> Variables(int frameIndex, bool root)
    {
        IReadOnlyList<ScriptDebugFrame> frames = CurrentFrames;
        int index = frames.Count - 1 - (root ? 0 : frameIndex);
        return index >= 0 && index < frames.Count ? frames[index].Variables : Array.Empty<ScriptDebugVariable>();
    }

    /// <summary>Runs on until a breakpoint or pause. False means nothing was paused.</summary>
    public bool Continue() => Resume(ScriptDebugResume.Continue);

    /// <summary>Stops at the next checkpoint, inside a call too. False means nothing was paused.</summary>
    public bool StepIn() => Resume(ScriptDebugResume.StepInto);

    /// <summary>Stops at the next checkpoint no deeper than this one. False means nothing was paused.</summary>
    public bool StepOver() => Resume(ScriptDebugResume.StepOver);

    /// <summary>Stops at the next checkpoint in a calling frame. False means nothing was paused.</summary>
    public bool StepOut() => Resume(ScriptDebugResume.StepOut);

    /// <summary>Ends the run: a stopped run at once, a running one at its next checkpoint.</summary>
    public void Terminate()
    {
        lock (gate)
        {
            terminated = true;
            resume?.TrySetResult(ScriptDebugResume.Continue);
        }
    }

    /// <summary>Requests a stop at the next checkpoint.</summary>
    public void Pause()
    {
        lock (gate) pauseRequested = true;
    }

    /// <summary>Continues, steps, or returns from the current pause. False means nothing was paused.</summary>
    public bool Resume(ScriptDebugResume action = ScriptDebugResume.Continue)
    {
        if (!Enum.IsDefined(action)) throw new ArgumentOutOfRangeException(nameof(action));
        // Returns false when no stop is waiting. It also returns false when this stop was already
        // resumed, because `TrySetResult` succeeds only once.
        lock (gate) return resume?.TrySetResult(action) == true;
    }

    internal void Attach()
    {
        lock (gate)
        {
            // Only one invocation may own the debugger at a time, until `Detach` runs.
            if (attached) throw new InvalidOperationException("This debugger is already attached to an invocation.");
            attached = true;
            // Starting in Continue means only a pause or a breakpoint can cause the first stop.
            mode = ScriptDebugResume.Continue;
            targetDepth = 0;
        }
    }

    internal void Detach()
    {
        lock (gate)
        {
            attached = false;
            current = null;
            resume = null;
            // `pauseRequested`, `breakpoints` and `sequence` are kept, so a Pause issued while
            // detached takes effect at the next attached checkpoint.
            mode = ScriptDebugResume.Continue;
        }
    }

    internal async ValueTask Checkpoint(
        SourceSpan span,
        int depth,
        Func<IReadOnlyList<ScriptDebugFrame>> snapshot,
        CancellationToken cancellationToken)
    {
        ScriptDebugSnapshot published;
        TaskCompletionSource<ScriptDebugResume> waiting;
        lock (gate)
        {
            if (terminated) throw Terminated(span);
            // A pause request wins over a breakpoint, and both win over stepping. StepInto stops
            // at any checkpoint, while StepOver and StepOut compare the depth against
            // `targetDepth`.
            string? reason = pauseRequested ? "pause"
                : breakpoints.Any(value => value.Line == span.Line && SameFile(value.File, span.File)) ? "breakpoint"
                : mode is ScriptDebugResume.StepInto ? "step"
                : mode is ScriptDebugResume.StepOver && depth <= targetDepth ? "step"
                : mode is ScriptDebugResume.StepOut && depth < targetDepth ? "step"
                : null;
            if (reason is null) return;
            pauseRequested = false;
            // Asynchronous continuations stop `Resume`, which calls `TrySetResult` while holding
            // `gate`, from running the script's continuation inline on its own thread.
            waiting = resume = new TaskCompletionSource<ScriptDebugResume>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The frame delegate runs while `gate` is held, and `sequence` grows by one for each
            // stop.
            published = current = new ScriptDebugSnapshot(++sequence, reason, snapshot());
        }

        try
        {
            // Raised outside the lock. A handler that calls `Resume` synchronously completes
            // `waiting` before the await, so the run goes on without blocking.
            Stopped?.Invoke(published);
            // Cancellation throws out of the await, and the `finally` still clears this stop's
            // state.
            ScriptDebugResume action = await waiting.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            lock (gate)
            {
                if (terminated) throw Terminated(span);
                mode = action;
                targetDepth = depth;
            }
        }
        finally
        {
            lock (gate)
            {
                current = null;
                // `resume` is cleared only if it is still this stop's source, so a newer waiting
                // source is never dropped.
                if (ReferenceEquals(resume, waiting)) resume = null;
            }
        }
    }

    private ScriptBreakpoint[] Breakpoints()
    {
        lock (gate) return breakpoints;
    }

    private static TeltezoException Terminated(SourceSpan span) => new("TL2094", "Script execution was cancelled.", span);

    private static bool SameFile(string left, string right) =>
        string.Equals(left, right,
            OperatingSystem.IsWindows()
            && !left.StartsWith("pkg://", StringComparison.Ordinal)
            && !right.StartsWith("pkg://", StringComparison.Ordinal)
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);
}

public enum ScriptDebugResume
{
    Continue,
    StepInto,
    StepOver,
    StepOut
}
