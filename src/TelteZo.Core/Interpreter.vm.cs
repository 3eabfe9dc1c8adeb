/*
 * Executes compiled bytecode with an explicit operand stack (values) and frame stack (frames)
 * rather than host recursion, so script calls only add frames. RunVmAsync runs the top code frame
 * one instruction at a time. It steps callback-taking builtins as small state machines that push a
 * script call and resume when its result comes back. The loop shares callDepth, evaluationDepth,
 * the debugger, the current module and its imported values. The helpers below keep locals as cells
 * grouped into scopes, dispose loop iterators when their slots are left, and preflight
 * destructuring patterns before any value is bound. Failures gain call-stack lines and fail any
 * pending task, and the finally block always restores both depth counters.
 */
using System.Text;

namespace TelteZo.Core;

public sealed partial class Interpreter
{
    /// <summary>
    /// Starts either from a prepared code frame or from a callable with its arguments, then loops
    /// until the frame stack is empty. allowSuspension gates both debugger checkpoints and await.
    /// unwrapEntryTask lets an async builtin entry be awaited down to its value before returning.
    /// </summary>
    private async ValueTask<object?> RunVmAsync(VmCodeFrame? entry, object callable, IReadOnlyList<object?> arguments, SourceSpan callAt, bool allowSuspension,
        bool unwrapEntryTask = false)
    {
        // A single operand stack is shared by every frame; each code frame remembers its StackBase
        // so an unwind can trim the stack back to that frame's own portion.
        var values = new List<object?>();
        var frames = new List<VmFrame>();
        // Both depth counters are saved here so the finally block can restore them, whether the
        // run returns or throws.
        int initialCallDepth = callDepth, initialEvaluationDepth = evaluationDepth;
        object? result = null;
        var machine = new VmMachine { values = values, frames = frames, interpreter = this };
        object? PopVmValue() => machine.Pop();
        void ReturnVm(object? value) => machine.Return(value);
        void CallVm(object? target, IReadOnlyList<object?> targetArguments, SourceSpan site, bool executeAsync, VmTask? completionTask = null) =>
            machine.Call(target, targetArguments, site, executeAsync, completionTask);

        try
        {
            // With no entry frame, CallVm begins the call. Nothing is executed here; the loop
            // does the work.
            if (entry != null) frames.Add(entry);
            else CallVm(callable, arguments, callAt, unwrapEntryTask);

            // Each pass performs exactly one step: a whole non-callback builtin, one callback step
            // of a builtin, or one bytecode instruction.
            while (frames.Count != 0)
            {
                if (frames[^1] is VmBuiltinFrame builtinFrame)
                {
                    // A builtin without callbacks cannot re-enter the script, so its body runs at
                    // once and its frame is completed in the same pass.
                    if (builtinFrame.Builtin.CallbackKind == VmCallbackKind.None)
                    {
                        ReturnVm(builtinFrame.Builtin.Body(builtinFrame.Arguments, builtinFrame.CallSite));
                        continue;
                    }

                    // Callback builtins are driven by Started, Waiting and Index. Waiting means
                    // the callback pushed on the previous step has finished and its result is on
                    // top of values.
                    if (!builtinFrame.Started) StartVmBuiltin(builtinFrame);
                    if (builtinFrame.Waiting)
                    {
                        builtinFrame.Waiting = false;
                        // AcceptVmCallback may end the builtin early with a result in continued.
                        // Otherwise Index moves on to the next item.
                        if (AcceptVmCallback(builtinFrame, PopVmValue(), out var continued))
                        {
                            ReturnVm(continued);
                            continue;
                        }
                        builtinFrame.Index++;
                    }
                    // The Index check also covers an empty item list, which finishes at once
                    // without calling the callback.
                    if (builtinFrame.Index == builtinFrame.Items.Count)
                    {
                        ReturnVm(FinishVmBuiltin(builtinFrame));
                        continue;
                    }

                    // Tick is called once per callback invocation, with the builtin's call site as
                    // the location.
                    Tick(builtinFrame.CallSite);
                    builtinFrame.Waiting = true;
                    var item = builtinFrame.Items[builtinFrame.Index];
                    // A fold passes the accumulator then the item; other kinds pass the item
                    // alone. A fold over [1, 2] starting at 0 first calls the callback with (0,
                    // 1).
                    CallVm(builtinFrame.Callback,
                        builtinFrame.Builtin.CallbackKind == VmCallbackKind.Fold ? new[] { builtinFrame.Accumulator!, item } : new[] { item },
                        builtinFrame.CallSite, false);
                    continue;
                }

                // Position is advanced before the instruction runs, so Jump and similar ops simply
                // overwrite it with the target address.
                var frame = (VmCodeFrame)frames[^1];
                var function = frame.Function;
                int address = frame.Position++;

                var instruction = function.ReadInstruction(address);
                var at = function.ReadSpan(address);
                switch (instruction.Op)
                {
                    // These fused loads check the nesting limit of 64 as EnterExpression does, but
                    // never change evaluationDepth themselves.
                    case BytecodeOp.EvaluateConstant:
                    case BytecodeOp.EvaluateHostLiteral:
                    case BytecodeOp.EvaluateLocal:
                    case BytecodeOp.EvaluateCapture:
                        {
                            Tick(at);
                            if (evaluationDepth >= MaxEvaluationDepth) throw Fail("TL2092", "Maximum evaluation nesting of 64 reached.", at);
                            var evaluated = instruction.Op switch
                            {
                                BytecodeOp.EvaluateConstant => function.ReadOperand(instruction.A),
                                BytecodeOp.EvaluateHostLiteral => frame.HostLiterals[instruction.A],
                                BytecodeOp.EvaluateLocal => VmLocal(frame, instruction.A, at).Value,
                                _ => frame.Captures[instruction.A].Value
                            };
                            // Only constant text is length-checked here. Values read from locals
                            // or captures are used as they are.
                            if (instruction.Op == BytecodeOp.EvaluateConstant && evaluated is string evaluatedText) CheckTextLength(evaluatedText.Length, at);
                            values.Add(evaluated);
                            break;
                        }
                    case BytecodeOp.DebugPoint:
                        // Checkpoints are a no-op unless suspension is allowed and a debugger is
                        // attached.
                        if (allowSuspension && debugger != null)
                        {
                            IReadOnlyList<ScriptDebugFrame> VmDebugFrames() => new VmFrameDescriber { at = at, machine = machine }.Describe();
                            // Cancellation becomes TL2094 only when this run's token was
                            // triggered. Other callback failures are wrapped as TL2133, while
                            // TeltezoException and fatal runtime errors pass through unchanged.
                            try { await debugger.Checkpoint(at, frames.Count, VmDebugFrames, executionCancellation).ConfigureAwait(false); }
                            catch (OperationCanceledException) when (executionCancellation.IsCancellationRequested) { throw Fail("TL2094", "Script execution was cancelled.", at); }
                            catch (Exception failure) when (failure is not TeltezoException and not OutOfMemoryException and not StackOverflowException)
                            { throw Fail("TL2133", "Debugger callback failed: " + failure.Message, at); }
                        }
                        break;
                    case BytecodeOp.Tick: Tick(at); break;
                    case BytecodeOp.EnterExpression:
                        Tick(at);
                        // The bound is checked before incrementing, so evaluationDepth never
                        // exceeds 64. LeaveExpression undoes the increment.
                        if (evaluationDepth >= MaxEvaluationDepth) throw Fail("TL2092", "Maximum evaluation nesting of 64 reached.", at);
                        evaluationDepth++;
                        break;
                    case BytecodeOp.LeaveExpression: evaluationDepth--; break;
                    case BytecodeOp.Constant:
                        object? constant = function.ReadOperand(instruction.A);
                        if (constant is string constantText) CheckTextLength(constantText.Length, at);
                        values.Add(constant); break;
                    case BytecodeOp.None: values.Add(null); break;
                    case BytecodeOp.HostLiteral: values.Add(frame.HostLiterals[instruction.A]); break;
                    case BytecodeOp.Pop: PopVmValue(); break;
                    case BytecodeOp.Dup: values.Add(values[^1]); break;
                    case BytecodeOp.Swap: (values[^1], values[^2]) = (values[^2], values[^1]); break;
                    // Removes the second value from the top and keeps the top: [a, b, c] becomes
                    // [a, c].
                    case BytecodeOp.DropUnder:
                        values.RemoveAt(values.Count - 2);
                        break;
                    case BytecodeOp.LoadLocal: values.Add(VmLocal(frame, instruction.A, at).Value); break;
                    case BytecodeOp.LoadCapture: values.Add(frame.Captures[instruction.A].Value); break;
                    case BytecodeOp.CheckNew: CheckVmNew(frame, instruction.A, at); break;
                    // DefineVmLocal repeats the redeclaration check and applies the slot's type
                    // annotation before the cell is created.
                    case BytecodeOp.Define: DefineVmLocal(frame, instruction.A, PopVmValue(), at); break;
                    case BytecodeOp.CheckAssignLocal: CheckVmAssignment(VmLocal(frame, instruction.A, at), function.Locals[instruction.A].Name, at); break;
                    case BytecodeOp.CheckAssignCapture:
                        // Captures carry no local metadata, so the name shown in the error comes
                        // from operand B.
                        CheckVmAssignment(frame.Captures[instruction.A], (string)function.ReadOperand(instruction.B), at); break;
                    case BytecodeOp.StoreLocal:
                        {
                            // VmLocal fails with TL2020 when the slot is unset. The annotation is
                            // checked before the write, so a rejected value leaves the old one in
                            // place.
                            var cell = VmLocal(frame, instruction.A, at);
                            var assigned = PopVmValue();
                            CheckAnnotatedValue(assigned, cell.Annotation, at);
                            cell.Value = assigned; break;
                        }
                    case BytecodeOp.StoreCapture:
                        {
                            var cell = frame.Captures[instruction.A];
                            var assigned = PopVmValue();
                            CheckAnnotatedValue(assigned, cell.Annotation, at);
                            cell.Value = assigned; break;
                        }
                    // Clearing the scope's slots on entry means a loop body re-entering the scope
                    // never sees cells from the previous pass, and reads report an unknown name
                    // until Define runs.
                    case BytecodeOp.EnterScope:
                        var scope = (BytecodeScope)function.ReadOperand(instruction.A);
                        for (int i = 0; i < scope.Slots.Count; i++) frame.Locals[scope.Slots[i]] = null;
                        frame.Scopes.Add(scope);
                        break;
                    case BytecodeOp.LeaveScope: LeaveVmScope(frame); break;
                    case BytecodeOp.ValidateParameters:
                        {
                            // Parameter checks for a nested function run where the function is
                            // created, using that function's own metadata.
                            var body = frame.Image.Functions[instruction.A];
                            TypeAnnotations.ValidateParameters(body.Parameters, body.ParameterTypes, body.ReturnType, at, "TL2141");
                            if (body.HasDuplicateParameters) throw Fail("TL2022", body.Name == "anonymous" ? "Anonymous function has duplicate parameter names." : $"Function '{body.Name}' has duplicate parameter names.", at);
                            break;
                        }
                    // The closure receives the Cell objects themselves, not their values, so later
                    // stores through either side are visible to both.
                    case BytecodeOp.Closure:
                        var fn = frame.Image.Functions[instruction.A];
                        var captures = new Cell[fn.Captures.Count];
                        for (int i = 0; i < captures.Length; i++)
                        {
                            var reference = fn.Captures[i];
                            captures[i] = reference.IsCapture ? frame.Captures[reference.Index] : VmLocal(frame, reference.Index, at);
                        }
                        values.Add(new VmClosure(frame.Image, fn, captures, frame.HostLiterals));
                        break;
                    case BytecodeOp.Unary:
                        values.Add(UnaryValue((string)function.ReadOperand(instruction.A), PopVmValue(), at));
                        break;
                    case BytecodeOp.Binary:
                        {
                            var binary = (BytecodeBinary)function.ReadOperand(instruction.A);
                            // The right operand was pushed last, so it is popped first.
                            var right = PopVmValue();
                            var left = PopVmValue();
                            values.Add(BinaryValue(binary.Operator, left, right, at, binary.Left, binary.Right));
                            break;
                        }
                    // Replaces the top value with one of the shared boxed booleans after Boolean
                    // has enforced that it is a boolean.
                    case BytecodeOp.RequireBoolean: values[^1] = BoxVmBoolean(Boolean(values[^1], at)); break;
                    case BytecodeOp.RequireCallable: RequireCallable(values[^1], at); break;
                    // Arguments are popped in reverse to restore source order. For f(1, 2) the
                    // stack holds [f, 1, 2], so callArguments becomes [1, 2] and f is popped last.
                    case BytecodeOp.Call:
                        var callArguments = new object?[instruction.A];
                        for (int i = callArguments.Length - 1; i >= 0; i--) callArguments[i] = PopVmValue();
                        CallVm(RequireCallable(PopVmValue(), at), callArguments, at, executeAsync: false);
                        break;
                    case BytecodeOp.Await:
                        if (!allowSuspension) throw Fail("TL2130", "await requires asynchronous invocation (InvokeAsync or teltezo invoke).", at);
                        // Only VmTask objects owned by this interpreter can be awaited.
                        if (PopVmValue() is not VmTask awaited || !ReferenceEquals(awaited.Owner, this)) throw Fail("TL2131", "await expects a task owned by this script instance.", at);
                        CheckCancellation(at);
                        if (awaited.Completed)
                        {
                            // A completed task returns its stored result or throws a fresh copy of
                            // its stored failure, so each await sees the same outcome.
                            if (awaited.Failure != null) throw CopyDiagnostic(awaited.Failure);
                            values.Add(awaited.Result);
                        }
                        else
                        {
                            // Running marks a task that is already on the current await chain;
                            // awaiting it again would wait on itself forever.
                            if (awaited.Running) throw Fail("TL2132", "A task cannot await itself or another task already on its await chain.", at);
                            awaited.Running = true;
                            // A script-backed task resumes as a new frame with the task as its
                            // completion target. If starting that call fails, the task is recorded
                            // as failed so later awaits rethrow the same diagnostic. Native tasks
                            // are awaited asynchronously instead.
                            if (awaited.Function is { } suspendedFunction) { try { CallVm(suspendedFunction, awaited.Arguments, at, true, awaited); } catch (TeltezoException failure) { awaited.Failure = CopyDiagnostic(failure); awaited.Completed = true; awaited.Running = false; throw; } }
                            else values.Add(await AwaitNativeTask(awaited, at).ConfigureAwait(false));
                        }
                        break;
                    case BytecodeOp.Jump: frame.Position = instruction.A; break;
                    case BytecodeOp.JumpFalse:
                        var condition = PopVmValue();
                        if (!Boolean(condition, at)) frame.Position = instruction.A;
                        break;
                    case BytecodeOp.Return:
                    case BytecodeOp.Finish:
                        // Return and Finish behave the same here: the single result value is
                        // handed to ReturnVm, which completes the current frame.
                        ReturnVm(PopVmValue());
                        break;
                    case BytecodeOp.UnwindJump:
                        var unwind = (BytecodeUnwind)function.ReadOperand(instruction.A);
                        // Trims the stack to the frame's base plus the recorded depth. With
                        // StackBase 10, StackDepth 2 and 15 values, the last 3 are removed.
                        values.RemoveRange(frame.StackBase + unwind.StackDepth, values.Count - frame.StackBase - unwind.StackDepth);
                        evaluationDepth = frame.DepthBase + unwind.ExpressionDepth;
                        while (frame.Scopes.Count > unwind.ScopeDepth) LeaveVmScope(frame);
                        frame.Position = unwind.Target;
                        break;
                    case BytecodeOp.MakeList:
                        // The top count values become one list in push order. With count 3 and
                        // stack [x, a, b, c], the result is [x, [a, b, c]].
                        int count = instruction.A, start = values.Count - count;
                        var items = values.GetRange(start, count);
                        values.RemoveRange(start, count);
                        values.Add(items);
                        break;
                    case BytecodeOp.ValidateFields:
                        ValidateVmFields((BytecodeFields)function.ReadOperand(instruction.A));
                        break;
                    case BytecodeOp.MakeRecord:
                        // MakeVmRecord receives the whole operand stack, not a popped slice.
                        values.Add(MakeVmRecord((BytecodeFields)function.ReadOperand(instruction.A), values));
                        break;
                    case BytecodeOp.ReadField:
                        values.Add(ReadFieldValue(PopVmValue(), (string)function.ReadOperand(instruction.A), at));
                        break;
                    case BytecodeOp.CheckUpdate:
                        CheckVmUpdate(values[^1], (BytecodeFields)function.ReadOperand(instruction.A), at);
                        break;
                    case BytecodeOp.UpdateRecord:
                        {
                            var fields = (BytecodeFields)function.ReadOperand(instruction.A);
                            var replacements = new object?[fields.Fields.Count];
                            // Replacements are popped in reverse so they line up with
                            // fields.Fields. The record being updated sits below them and is
                            // popped last.
                            for (int i = replacements.Length - 1; i >= 0; i--) replacements[i] = PopVmValue();
                            var updates = new KeyValuePair<string, object?>[fields.Fields.Count];
                            for (int i = 0; i < updates.Length; i++)
                                updates[i] = new(fields.Fields[i].Name, replacements[i]);
                            values.Add(UpdateRecordValue((RecordValue)PopVmValue()!, updates));
                            break;
                        }
                    case BytecodeOp.Index:
                        var indexTarget = PopVmValue(); var container = PopVmValue();
                        values.Add(Index(container, indexTarget, at)); break;
                    case BytecodeOp.TextStart:
                        // The builder stays on the stack while TextAppend adds formatted pieces,
                        // and TextFinish turns it into a string.
                        values.Add(new StringBuilder()); break;
                    case BytecodeOp.TextAppend:
                        var appendedText = FormatAt(PopVmValue(), at);
                        var textBuilder = (StringBuilder)values[^1]!;
                        // Adding as long keeps a very large total from overflowing int before the
                        // length limit is checked.
                        CheckTextLength(textBuilder.Length + (long)appendedText.Length, at);
                        textBuilder.Append(appendedText); break;
                    case BytecodeOp.TextFinish: values.Add(((StringBuilder)PopVmValue()!).ToString()); break;
                    case BytecodeOp.IteratorStart:
                        // The enumerator lives in a hidden local slot created as a constant cell,
                        // so script code cannot reassign it. Leaving the scope or releasing the
                        // frame disposes it.
                        frame.Locals[instruction.A] = new Cell(Items(PopVmValue(), at).GetEnumerator(), true); break;
                    case BytecodeOp.IteratorMoveNext:
                        values.Add(BoxVmBoolean(((IEnumerator<object?>)VmLocal(frame, instruction.A, at).Value!).MoveNext())); break;
                    case BytecodeOp.IteratorCurrent: values.Add(((IEnumerator<object?>)VmLocal(frame, instruction.A, at).Value!).Current); break;
                    case BytecodeOp.IteratorClose: CloseVmIterator(frame, instruction.A); break;
                    case BytecodeOp.Import:
                        // Imports are valid only in the entry function with no open scope, which
                        // keeps them at module top level.
                        if (!function.IsEntry || frame.Scopes.Count != 0) throw Fail("TL2070", "'use' is only valid at module top level.", at);
                        if (currentModule == null) throw Fail("TL2070", "'use' requires a loaded module program. Load modules before executing this script.", at);
                        string importName = (string)function.ReadOperand(instruction.A);
                        // The dependency must already have produced its value in moduleValues;
                        // otherwise the import fails rather than binding nothing.
                        if (!currentModule.Imports.TryGetValue(importName, out var imported) || !moduleValues.TryGetValue(imported.Id, out var importedValue))
                            throw Fail("TL2070", $"Imported module '{importName}' is unavailable. Modules must initialize in dependency order.", at);
                        DefineVmLocal(frame, instruction.B, importedValue, at); break;
                    case BytecodeOp.CheckExport:
                        if (!function.IsEntry || frame.Scopes.Count != 0) throw Fail("TL2070", "'export' is only valid at module top level.", at);
                        // Operand A is zero for bindings that cannot be exported.
                        if (instruction.A == 0) throw Fail("TL2070", "Only 'paw' functions and 'keep' bindings can be exported.", at);
                        break;
                    case BytecodeOp.PatternPreflight:
                        PreflightVmPattern((BytecodePatternPlan)function.ReadOperand(instruction.A), frame);
                        break;
                    case BytecodeOp.PatternDeclare:
                    case BytecodeOp.PatternMatch:
                        {
                            var plan = (BytecodePatternPlan)function.ReadOperand(instruction.A);
                            bool declaring = instruction.Op == BytecodeOp.PatternDeclare;
                            var captured = plan.HasCaptures ? new List<(int Slot, string Name, object? Value, SourceSpan Span)>() : null;
                            // When the plan is known to be valid, names is null and the
                            // duplicate-capture checks are skipped.
                            var names = plan.KnownValidMatch ? null : new HashSet<string>(StringComparer.Ordinal);
                            if (MatchVmPattern(plan, 0, PopVmValue(), captured, names, declaring, out var mismatch))
                            {
                                // Captures are collected during matching and committed only after
                                // the whole pattern succeeds, so a failed match binds nothing.
                                if (captured != null) CommitVmCaptures(frame, captured);
                            }
                            else
                            {
                                // A failing declaration throws with the path of the mismatch,
                                // while a failing match jumps to operand B to try the next case.
                                if (declaring) throw Fail("TL2062", $"Destructuring failed at {mismatch.Path}: {mismatch.Detail}", mismatch.Span);
                                frame.Position = instruction.B;
                            }
                            break;
                        }
                    case BytecodeOp.Error:
                        var error = (BytecodeError)function.ReadOperand(instruction.A);
                        throw Fail(error.Code, error.Message, at);
                    default: throw Fail("TL2121", "Invalid instruction in verified bytecode.", at);
                }
            }

            result = machine.result;
            // For an async builtin entry with unwrapEntryTask set, the returned task is awaited
            // here so the caller receives its value instead of the task.
            if (unwrapEntryTask && callable is Builtin { IsAsync: true } && result is VmTask returnedTask)
            {
                try { result = await AwaitNativeTask(returnedTask, callAt).ConfigureAwait(false); }
                catch (TeltezoException failure)
                {
                    // The builtin appears in no frame, so its call-site line is added to the call
                    // stack by hand before rethrowing.
                    failure.CallStack.Add($"{((Builtin)callable).Name} at {callAt.File}:{callAt.Line}:{callAt.Column}");
                    throw;
                }
            }

            return result;
        }
        catch (TeltezoException failure)
        {
            // Frames are walked from innermost to outermost, so call-stack lines read from the
            // failure point outward.
            for (int index = frames.Count - 1; index >= 0; index--)
            {
                var frame = frames[index];
                if (frame.CallName != null)
                    failure.CallStack.Add($"{frame.CallName} at {frame.CallSite.File}:{frame.CallSite.Line}:{frame.CallSite.Column}");
                // Tasks whose frames die with the failure are marked failed and no longer Running,
                // so a later await rethrows instead of reporting a cycle.
                if (frame is VmCodeFrame completionFrame && completionFrame.CompletionTask is { } completionTask)
                {
                    completionTask.Failure = CopyDiagnostic(failure);
                    completionTask.Completed = true;
                    completionTask.Running = false;
                }
            }
            throw;
        }
        finally
        {
            // Runs on success and failure alike: temporary slots are disposed, locals cleared, and
            // the depth counters restored for the next run.
            for (int index = 0; index < frames.Count; index++)
                if (frames[index] is VmCodeFrame frame) ReleaseVmLocals(frame);
            frames.Clear();
            values.Clear();
            callDepth = initialCallDepth;
            evaluationDepth = initialEvaluationDepth;
        }
    }

    /// <summary>
    /// Reusing the two boxed objects avoids allocating a new box for every boolean result.
    /// </summary>
    private static object BoxVmBoolean(bool value) => value ? VmTrue : VmFalse;
    /// <summary>
    /// A null cell means the slot was never defined or its scope was left, so reading it reports an
    /// unknown name.
    /// </summary>
    private static Cell VmLocal(VmCodeFrame frame, int index, SourceSpan at) =>
        frame.Locals[index] ?? throw Fail("TL2020", $"Unknown name '{frame.Function.Locals[index].Name}'.", at);
    private static void CheckVmNew(VmCodeFrame frame, int index, SourceSpan at)
    {
        var info = frame.Function.Locals[index];
        // Top-level names are checked against the root scope by name. Other slots count as
        // declared when their cell is non-null.
        if (info.TopLevel) frame.RootScope.EnsureNew(info.Name, at);
        else if (frame.Locals[index] != null) throw Fail("TL2022", $"'{info.Name}' is already declared in this scope.", at);
    }
    private void DefineVmLocal(VmCodeFrame frame, int index, object? value, SourceSpan at)
    {
        var info = frame.Function.Locals[index];
        CheckVmNew(frame, index, at);
        CheckAnnotatedValue(value, info.Annotation, at);
        // Top-level bindings are created through RootScope.Define so they are visible by name.
        // Nested ones are plain cells held only in the slot.
        frame.Locals[index] = info.TopLevel ? frame.RootScope.Define(info.Name, value, info.IsConstant, at) : new Cell(value, info.IsConstant);
        frame.Locals[index]!.Annotation = info.Annotation;
    }
    private static void CheckVmAssignment(Cell cell, string name, SourceSpan at)
    {
        if (cell.IsConstant) throw Fail("TL2021", $"Cannot reassign fixed binding '{name}'.", at);
    }
    private static void CloseVmIterator(VmCodeFrame frame, int index)
    {
        // Only enumerators are disposed. The slot is cleared either way, so closing twice is
        // harmless.
        if (frame.Locals[index]?.Value is IEnumerator<object?> enumerator) enumerator.Dispose();
        frame.Locals[index] = null;
    }
    private static void LeaveVmScope(VmCodeFrame frame)
    {
        var scope = frame.Scopes[^1];
        foreach (int slot in scope.SlotSpan)
        {
            // Temporary slots hold loop iterators and must be disposed. Ordinary slots are just
            // cleared.
            if (frame.Function.Locals[slot].Temporary) CloseVmIterator(frame, slot);
            else frame.Locals[slot] = null;
        }
        frame.Scopes.RemoveAt(frame.Scopes.Count - 1);
    }
    private static void ReleaseVmLocals(VmCodeFrame frame)
    {
        // Disposes every temporary slot across the whole frame, including ones whose scopes were
        // never left because of a throw or early exit.
        for (int i = 0; i < frame.Locals.Length; i++) if (frame.Function.Locals[i].Temporary) CloseVmIterator(frame, i);
        Array.Clear(frame.Locals); frame.Scopes.Clear();
    }
    /// <summary>
    /// Validates a declaration pattern's shape, nesting depth, field and key names, and capture
    /// targets before any value is bound.
    /// </summary>
    private void PreflightVmPattern(BytecodePatternPlan plan, VmCodeFrame frame)
    {
        var root = plan.ReadNode(0).Op;
        if (root is not (BytecodePatternOp.Record or BytecodePatternOp.List or BytecodePatternOp.Dictionary))
            throw Fail("TL2060", "A destructuring declaration requires a record, dictionary, or list pattern.", plan.ReadNode(0).Span);
        var names = plan.KnownValidDeclaration ? null : new HashSet<string>(StringComparer.Ordinal);

        void Visit(int index, int depth)
        {
            var node = plan.ReadNode(index); CheckPatternDepth(depth, node.Span);
            // A DepthLimit node fails with TL2092 when it is reached during the walk.
            if (node.Op == BytecodePatternOp.DepthLimit) throw Fail("TL2092", "Pattern nesting limit exceeded (128).", node.Span);
            Tick(node.Span);
            switch (node.Op)
            {
                case BytecodePatternOp.Capture:
                    if (names != null) ValidateVmCapture(node, names);
                    CheckVmNew(frame, node.Slot, node.Span); break;
                case BytecodePatternOp.Record:
                    var fieldNames = names == null ? null : new HashSet<string>(StringComparer.Ordinal);
                    // Field names are tracked per record node, so duplicates are rejected within
                    // one record but may repeat in separate nested records.
                    foreach (var field in node.FieldSpan) { Tick(field.Span); if (fieldNames != null) ValidateVmPatternField(field, fieldNames); Visit(field.Child, depth + 1); }
                    break;
                case BytecodePatternOp.List:
                    // A rest capture is accepted only when the list node allows a rest marker.
                    if (node.RestChild != -1 && !node.AllowRest) throw Fail("TL2060", "A list rest capture requires a rest marker.", node.Span);
                    foreach (int child in node.ChildSpan) Visit(child, depth + 1);
                    if (node.RestChild != -1) Visit(node.RestChild, depth + 1);
                    break;
                case BytecodePatternOp.Dictionary:
                    var keys = names == null ? null : new HashSet<string>(StringComparer.Ordinal);
                    // Dictionary keys are length-checked like text and must be unique within the
                    // same dictionary node.
                    foreach (var field in node.FieldSpan) { Tick(field.Span); CheckTextLength(field.Name.Length, field.Span); if (keys != null && !keys.Add(field.Name)) throw Fail("TL2060", $"Duplicate dictionary pattern key '{field.Name}'.", field.Span); Visit(field.Child, depth + 1); }
                    break;
                case BytecodePatternOp.Wildcard: break;
                // Literal and other test nodes reach this branch and are rejected, since
                // declarations can only bind values.
                default: throw Fail("TL2060", "Declaration patterns allow only names, '_', records, and lists; use 'match' for literal tests.", node.Span);
            }
        }
        Visit(0, 0);
    }
}
