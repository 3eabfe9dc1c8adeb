/*
 * Nested helpers for the interpreter's stack machine. They cover dictionary builtins that meter
 * each entry, a call-and-return core that keeps a value stack and a frame stack, a debug-frame
 * describer, print and warning builtins, and a wrapper that runs async native host functions. The
 * machine's Call either pushes a frame or pushes a finished result, and Return later pops that
 * frame. Both adjust the interpreter's shared callDepth and evaluationDepth, so every increment in
 * Call must be matched once, either on its own early paths, in its error handler or in Return.
 * Native calls charge work to the interpreter's shared steps counter, which is capped by maxSteps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelteZo.Core;

public sealed partial class Interpreter
{
    private sealed partial class DictionaryExports
    {
        /// <summary>
        /// Collects the dictionary's values in the order Entries enumerates them. Tick is called
        /// once per entry so that large dictionaries count against the execution limit.
        /// </summary>
        internal object Values(IReadOnlyList<object?> args, SourceSpan at)
        {
            DictionaryValue dictionary = RequireDictionary(args[0], at);
            var values = new List<object?>(dictionary.Entries.Count);
            foreach (KeyValuePair<string, object?> entry in dictionary.Entries)
            {
                interpreter.Tick(at);
                values.Add(entry.Value);
            }

            return values;
        }

        /// <summary>
        /// Builds one two-element list per entry, so a dictionary holding "a" mapped to 1 yields a
        /// list containing ["a", 1]. Each entry costs one Tick.
        /// </summary>
        internal object Entries(IReadOnlyList<object?> args, SourceSpan at)
        {
            DictionaryValue dictionary = RequireDictionary(args[0], at);
            var pairs = new List<object?>(dictionary.Entries.Count);
            foreach (KeyValuePair<string, object?> entry in dictionary.Entries)
            {
                interpreter.Tick(at);
                pairs.Add(new List<object?> { entry.Key, entry.Value });
            }

            return pairs;
        }
    }

    /// <summary>
    /// Holds the machine's value stack and frame stack, the owning interpreter, and the result that
    /// is set once the outermost frame finishes.
    /// </summary>
    private sealed class VmMachine
    {
        public List<object?> values;
        public List<VmFrame> frames;
        public Interpreter interpreter;
        public object? result;

        /// <summary>
        /// Pops the top of the value stack. On an empty stack the index is -1, and List throws.
        /// </summary>
        internal object? Pop()
        {
            int index = values.Count - 1;
            object? value = values[index];
            values.RemoveAt(index);
            return value;
        }

        /// <summary>
        /// Returns from the top frame with value. A code frame first checks value against the
        /// function's declared return type, falling back to the function's span for errors. It then
        /// completes any task waiting on that frame and releases its locals.
        /// </summary>
        internal void Return(object? value)
        {
            VmFrame frame = frames[^1];
            if (frame is VmCodeFrame codeFrame)
            {
                interpreter.CheckAnnotatedValue(value, codeFrame.Function.ReturnType, codeFrame.Function.ReturnType?.Span ?? codeFrame.Function.Span);
                VmTask? completionTask = codeFrame.CompletionTask;
                if (completionTask is not null)
                {
                    completionTask.Result = value;
                    completionTask.Completed = true;
                    completionTask.Running = false;
                }

                ReleaseVmLocals(codeFrame);
            }
            // Drops any operands the returning frame left above the stack height it started with.
            if (values.Count > frame.StackBase)
            {
                values.RemoveRange(frame.StackBase, values.Count - frame.StackBase);
            }

            interpreter.evaluationDepth = frame.DepthBase;
            // Frames pushed by Call carry a call name, so this undoes the callDepth increment Call
            // made when it pushed them.
            if (frame.CallName is not null)
            {
                interpreter.callDepth--;
            }

            frames.RemoveAt(frames.Count - 1);
            // When no frame is left, the value becomes the machine's final result instead of being
            // pushed for a caller.
            if (frames.Count == 0)
            {
                result = value;
            }
            else
            {
                values.Add(value);
            }
        }

        /// <summary>
        /// Calls a closure or builtin. Early-finishing paths store the result the same way Return does:
        /// into result when no frame is active, otherwise onto the value stack. Other paths push a
        /// frame that Return later unwinds.
        /// </summary>
        internal void Call(object? value, IReadOnlyList<object?> args, SourceSpan at, bool executeAsync = false, VmTask? completionTask = null)
        {
            if (value is not (VmClosure or Builtin))
            {
                throw Fail("TL2030", $"Cannot call a {TypeName(value)} value.", at);
            }

            string name = value is VmClosure closure ? closure.Function.Name : ((Builtin)value).Name;
            // The depth is checked before it is incremented, so callDepth never exceeds
            // MaxCallDepth.
            if (interpreter.callDepth >= MaxCallDepth)
            {
                throw Fail("TL2091", $"Maximum function call depth of {MaxCallDepth} reached.", at);
            }

            interpreter.callDepth++;
            try
            {
                (int minimum, int? maximum) = value is VmClosure function
                    ? (function.Function.Parameters.Count, function.Function.Parameters.Count)
                    : (((Builtin)value).Min, ((Builtin)value).Max);
                // Closures need exactly as many arguments as parameters. Builtins accept Min to
                // Max, and a null Max means no upper bound. For example, Min 2 and Max 3 give the
                // message "2 to 3", and Min 1 with no Max gives "at least 1".
                if (args.Count < minimum || (maximum is int allowed && args.Count > allowed))
                {
                    string expected = maximum is null
                        ? $"at least {minimum}"
                        : minimum == maximum ? minimum.ToString(CultureInfo.InvariantCulture) : $"{minimum} to {maximum}";
                    throw Fail("TL2031", $"{name}() expects {expected} argument(s), received {args.Count}.", at);
                }

                if (value is VmClosure vmFunction)
                {
                    // Argument types are checked only when no completion task is supplied. An
                    // empty ParameterTypes list means every argument is checked against null.
                    if (completionTask is null)
                    {
                        for (int i = 0; i < args.Count; i++)
                        {
                            interpreter.CheckAnnotatedValue(args[i], vmFunction.Function.ParameterTypes.Count == 0 ? null : vmFunction.Function.ParameterTypes[i], at);
                        }
                    }

                    // A call to an async function that is not being run asynchronously only
                    // creates a VmTask over a copy of the arguments. No frame stays open, so the
                    // depth increment is undone here.
                    if (vmFunction.Function.IsAsync && !executeAsync)
                    {
                        var task = new VmTask(interpreter, vmFunction, args.ToArray());
                        interpreter.callDepth--;
                        if (frames.Count == 0)
                        {
                            result = task;
                        }
                        else
                        {
                            values.Add(task);
                        }

                        return;
                    }
                    if (interpreter.TryJitCall(vmFunction, args, out object? jitResult))
                    {
                        interpreter.callDepth--;
                        if (frames.Count == 0)
                        {
                            result = jitResult;
                        }
                        else
                        {
                            values.Add(jitResult);
                        }

                        return;
                    }
                    // The frame's stack base is the current stack height, which lets Return discard
                    // everything the call pushes. Each argument goes into its parameter's slot
                    // together with that parameter's annotation.
                    var codeFrame = new VmCodeFrame(vmFunction.Image, vmFunction.Function, vmFunction.Captures, vmFunction.HostLiterals, null, values.Count, interpreter.evaluationDepth, name, at) { CompletionTask = completionTask };
                    for (int i = 0; i < args.Count; i++)
                    {
                        codeFrame.Locals[vmFunction.Function.ParameterSlots[i]] = new Cell(args[i])
                        {
                            Annotation = vmFunction.Function.ParameterTypes.Count == 0 ? null : vmFunction.Function.ParameterTypes[i]
                        };
                    }

                    frames.Add(codeFrame);
                    return;
                }

                var builtin = (Builtin)value;
                // Builtins with no callback kind run inline. The others get a VmBuiltinFrame,
                // which keeps the depth increment until Return pops it.
                if (builtin.CallbackKind == VmCallbackKind.None)
                {
                    object? builtinResult = builtin.Body(args, at);
                    interpreter.callDepth--;
                    if (frames.Count == 0)
                    {
                        result = builtinResult;
                    }
                    else
                    {
                        values.Add(builtinResult);
                    }

                    return;
                }

                frames.Add(new VmBuiltinFrame(builtin, args, values.Count, interpreter.evaluationDepth, at));
            }
            catch (TeltezoException error)
            {
                // Undoes the increment, appends "name at file:line:column" to the error's call
                // stack and rethrows with the original trace. Each failing call level adds one
                // such line as the error unwinds.
                interpreter.callDepth--;
                error.CallStack.Add($"{name} at {at.File}:{at.Line}:{at.Column}");
                throw;
            }
        }
    }

    /// <summary>
    /// Captures a span and the machine so the current frames can be described for debugging later.
    /// </summary>
    private sealed class VmFrameDescriber
    {
        public SourceSpan at;
        public VmMachine machine;

        internal IReadOnlyList<ScriptDebugFrame> Describe()
        {
            return machine.interpreter.DescribeVmFrames(machine.frames, at);
        }
    }

    private sealed class BuiltinRegistration
    {
        public Scope scope;
        public SourceSpan span;
        public Interpreter interpreter;

        internal void Add(string name, int min, int? max, Func<IReadOnlyList<object?>, SourceSpan, object?> body)
        {
            // Registers a builtin in the scope under its own name with the given argument bounds.
            scope.Define(name, new Builtin(name, min, max, body), true, span);
        }

        internal object? Purr(IReadOnlyList<object?> args, SourceSpan at)
        {
            // Writes all arguments, formatted together, as one line to the output writer and
            // returns null.
            interpreter.output.WriteLine(FormatArguments(args, at));
            return null;
        }

        internal object? Ears(IReadOnlyList<object?> args, SourceSpan at)
        {
            // Same as the print helper, but writes to the error writer with a "warning: " prefix.
            interpreter.error.WriteLine("warning: " + FormatArguments(args, at));
            return null;
        }
    }

    /// <summary>
    /// State for one native function call: the interpreter, the call site, a node counter, the
    /// argument copy and a cached step-charging callback.
    /// </summary>
    private sealed class NativeCall
    {
        public Interpreter interpreter;
        public SourceSpan at;
        public int nodes;
        public NativeFunction function;
        public object?[] copy;
        public Action<int>? chargeSteps;

        internal object? ExportArgument(object? value)
        {
            // Exports one argument from depth 0. The ref counter is shared across every argument
            // of the call, so the node count covers all of them together.
            return interpreter.ExportNativeValue(value, at, 0, ref nodes);
        }

        internal async ValueTask<object?> RunAsync(CancellationToken cancellationToken)
        {
            // The step callback is created once and cached in chargeSteps. The host callback receives a
            // read-only view of the copied arguments.
            var context = new NativeCallContext(at, chargeSteps ??= ChargeSteps, cancellationToken);
            try
            {
                object? native = await function.AsyncCallback!(context, copy.AsReadOnly()).ConfigureAwait(false);
                // Cancellation is checked again after the await, before the result is imported
                // with a fresh node count and an identity-based set.
                interpreter.CheckCancellation(at);
                int importedNodes = 0;
                return interpreter.ImportNativeValue(native, at, 0, ref importedNodes, new HashSet<object>(ReferenceEqualityComparer.Instance));
            }
            catch (TeltezoException)
            {
                throw;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                throw Fail("TL2094", "Script execution was cancelled.", at);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                throw Fail("TL2081", $"Native function '{function.Name}' failed: {ex.Message}", at);
            }
            finally
            {
                // The context is closed on every path, including success and failure.
                context.Close();
            }
        }

        internal void ChargeSteps(int count)
        {
            interpreter.CheckCancellation(at);
            // Comparing against the remaining budget avoids overflow in steps + count. With
            // maxSteps 1000 and steps 990, a count of 10 is allowed and brings steps to 1000,
            // while a count of 11 throws.
            if (count > interpreter.maxSteps - interpreter.steps)
            {
                throw Fail("TL2090", $"Execution limit of {interpreter.maxSteps} evaluation steps reached.", at);
            }

            interpreter.steps += count;
        }
    }

    /// <summary>
    /// Signature of a JIT-compiled function body: it takes the runtime, the function and its
    /// arguments, and returns the result.
    /// </summary>
    private delegate object? JitBody(Interpreter runtime, BytecodeFunction function, IReadOnlyList<object?> arguments);
    private enum ListSearch
    {
        Any, All, Index
    }

    /// <summary>
    /// None makes Call run a builtin inline. Every other kind makes Call push a VmBuiltinFrame instead.
    /// </summary>
    private enum VmCallbackKind
    {
        None,
        Map,
        Filter,
        Fold,
        Any,
        All,
        FindIndex,
        SortBy
    }
}
