/*
 * Runs a checked program's modules for one interpreter instance, then lets a host list and call
 * the entry module's exported functions. Host arguments are converted in and results converted out
 * around each call. Test entries run synchronously through ExecuteExport or asynchronously through
 * ExecuteExportAsync; the async path rejects overlapping calls with the executing flag and binds a
 * cancellation token for the length of the call. Standard modules are built from their module id.
 * In the bytecode engine, list builtins that take callbacks run as resumable frames through a
 * start, accept and finish sequence, and synchronous callers wrap the async VM loop and require it
 * to finish without suspending.
 */
using System.Globalization;

namespace TelteZo.Core;

public sealed partial class Interpreter
{
    // Runs the program's modules and returns the entry module's exported functions.
    internal IReadOnlyDictionary<string, ScriptFunctionInfo> InitializeInstance(ScriptProgram checkedProgram, CancellationToken cancellationToken)
    {
        ModuleProgram program = checkedProgram.Graph;
        // Ordinal keys mean export names that differ only in case are separate entries, and Add
        // throws if the same name is yielded twice.
        var functions = new Dictionary<string, ScriptFunctionInfo>(StringComparer.Ordinal);
        InstanceOperation(program, cancellationToken, () =>
        {
            // Prepared images apply only to the two VM engines; for tree walking the field is
            // cleared, so RunBytecode falls back to compiling on demand.
            preparedBytecode = engine is ExecutionEngine.Vm or ExecutionEngine.Jit ? checkedProgram.Bytecode : null;
            ExecuteModules(program);
            // moduleValues is filled by ExecuteModules and indexed by module id, so this lookup
            // has to come after it.
            ModuleValue entryModule = moduleValues[program.Entry.Id];
            foreach (var (name, at) in ScriptProgram.ExportDeclarations(program))
            {
                Tick(at);
                // Only functions, closures and builtins are recorded below, so exported
                // non-callable values never appear in the returned map.
                entryModule.TryGet(name, out object? value);
                if (value is UserFunction function)
                {
                    // A user function takes exactly its parameter count, so minimum and maximum
                    // are equal; for example, a paw with parameters a and b reports 2 and 2, and
                    // IsAsync keeps its default.
                    functions.Add(name, new ScriptFunctionInfo(name, function.Parameters.Count, function.Parameters.Count, function.Parameters, at));
                    continue;
                }
                if (value is VmClosure closure)
                {
                    // The closure's async flag is copied so a host can see that InvokeInstance
                    // will refuse this export and InvokeAsync is required.
                    functions.Add(name, new ScriptFunctionInfo(name, closure.Function.Parameters.Count, closure.Function.Parameters.Count,
                        closure.Function.Parameters, at)
                    { IsAsync = closure.Function.IsAsync });
                }
                else if (value is Builtin builtin)
                {
                    // Builtins report their own arity range and carry no parameter list, so null
                    // is passed in its place.
                    functions.Add(name, new ScriptFunctionInfo(name, builtin.Min, builtin.Max, null, at) { IsAsync = builtin.IsAsync });
                }
            }
            return null;
        });
        // The wrapper is a read-only view over the map built above, so callers cannot add or
        // remove exports through it.
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string, ScriptFunctionInfo>(functions);
    }

    // Re-enters this instance, calls an exported function, and exports its result.
    internal object? InvokeInstance(ScriptProgram program, string name, IReadOnlyList<object?> arguments, CancellationToken cancellationToken) =>
        InstanceOperation(program.Graph, cancellationToken, () =>
        {
            // Diagnostics point at the export's declaration when its span is known, otherwise at
            // the whole entry script.
            SourceSpan span = program.ExportSpans.TryGetValue(name, out SourceSpan exportedAt)
                ? exportedAt : program.Graph.Entry.Script.Span;
            if (!moduleValues[program.Graph.Entry.Id].TryGet(name, out object callable))
                throw Fail("TL2110", "The entry module has no exported name '" + name + "'.", span);
            if (callable is not (UserFunction or VmClosure or Builtin))
                throw Fail("TL2030",
                    $"Export '{name}' is a {TypeName(callable)} value and cannot be called.", span);
            // Arguments are arity-checked and converted before the async check, so a wrong
            // argument count on an async export reports TL2031 rather than TL2130.
            IReadOnlyList<object?> values = ImportInstanceArguments(callable, arguments, span);
            CheckCancellation(span);
            // Only closures and builtins are tested for async here; a UserFunction value always
            // passes this check.
            if (callable is VmClosure closure && closure.Function is { IsAsync: true } ||
                callable is Builtin asyncBuiltin && asyncBuiltin.IsAsync)
                throw Fail("TL2130", "An async export requires InvokeAsync.", span);
            object? result = Call(callable, values, span);
            // Each result export starts with a fresh size counter at depth 0.
            int size = 0;
            return ExportNativeValue(result, span, 0, ref size);
        });

    /// <summary>
    /// Checks the host's argument count against the callable's arity, then converts each argument
    /// into a script value, turning any unexpected host exception into TL2082.
    /// </summary>
    private IReadOnlyList<object?> ImportInstanceArguments(object callable, IReadOnlyList<object?> arguments, SourceSpan at)
    {
        try
        {
            int count = arguments.Count;
            // Count comes from a host-implemented list interface, so a negative value is possible
            // and is rejected explicitly.
            if (count < 0) throw Fail("TL2082", "An argument list cannot have a negative count.", at);
            // The final cast to Builtin relies on InvokeInstance having already limited callable
            // to these three types.
            int minimum = callable is UserFunction f ? f.Parameters.Count : callable is VmClosure vc ? vc.Function.Parameters.Count : ((Builtin)callable).Min;
            int? maximum = callable is UserFunction fn ? fn.Parameters.Count : callable is VmClosure vm ? vm.Function.Parameters.Count : ((Builtin)callable).Max;
            if (count < minimum || maximum.HasValue && count > maximum.Value)
            {
                // Worked cases: a two-parameter function gives "2"; a builtin with Min 1 and no
                // Max gives "at least 1"; Min 2 and Max 3 gives "2 to 3".
                string expectation = minimum == maximum ? minimum.ToString(CultureInfo.InvariantCulture) :
                    maximum == null ? $"at least {minimum}" : $"{minimum} to {maximum}";
                throw Fail("TL2031", $"Exported function expects {expectation} argument(s), received {count}.", at);
            }
            CheckListLength(count, at);
            object?[] values = new object?[count];
            int size = 0;
            // The size counter and the set of objects being converted are shared across all
            // arguments of one call, so limits apply to the arguments together rather than to each
            // one alone.
            var active = new HashSet<object>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < count; i++)
                values[i] = ImportNativeValue(arguments[i], at, 0, ref size, active);
            return values;
        }
        catch (TeltezoException)
        {
            // Script diagnostics are rethrown unchanged so they are not rewrapped as TL2082.
            throw;
        }
        catch (OperationCanceledException) when (executionCancellation.IsCancellationRequested)
        {
            // An OperationCanceledException is mapped to TL2094 only when the bound token is
            // cancelled; any other one falls through to the general handler below.
            throw Fail("TL2094", "Script execution was cancelled.", at);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // Out-of-memory and stack overflow are excluded from this handler and propagate as
            // they are.
            throw Fail("TL2082", "Cannot read host argument data: " + exception.Message, at);
        }
    }

    /// <summary>
    /// Resets module state and drops the prepared bytecode, cached JIT bodies and bound
    /// cancellation token, so the instance keeps no per-program data.
    /// </summary>
    internal void ReleaseInstance()
    {
        Reset();
        preparedBytecode = null;
        jitBodies.Clear();
        executionCancellation = default;
    }
    /// <summary>
    /// Builds a standard module from its id: dict, json and value have their own builders, std:list
    /// and std:text split/join register through ListTextExports.Add, the rest register fixed-arity
    /// builtins through Export, and an unknown id fails with TL2070.
    /// </summary>
    private ModuleValue CreateStandardModule(ModuleUnit unit)
    {
        var exports = new Dictionary<string, object>(StringComparer.Ordinal);
        // Each builtin gets equal minimum and maximum arity and a symbol such as "std:math.clamp";
        // indexer assignment means a repeated name replaces the earlier entry.
        void Export(string name, int min, Func<IReadOnlyList<object>, SourceSpan, object?> body)
        {
            string symbol = unit.Id + "." + name;
            exports[name] = new Builtin(symbol, min, min, body);
        }
        switch (unit.Id)
        {
            case "std:task":
                Export("delay", 1, CreateDelayTask);
                break;
            case "std:dict":
                return CreateDictionaryModule(unit);
            case "std:json":
                return CreateJsonModule(unit);
            case "std:value":
                return CreateValueModule(unit);
            case "std:result":
                Export("ok", 1, (args, _) => ResultRecord(true, args[0], null));
                Export("err", 2, (args, at) =>
                {
                    string code = RequireText(args[0], at), message = RequireText(args[1], at);
                    // Rejecting an empty code keeps every failure record valid under
                    // RequireResult's nonempty-code rule.
                    if (code.Length == 0) throw Fail("TL2080", "result.err() requires a nonempty error code.", at);
                    return ResultRecord(false, null, new RecordValue(new Dictionary<string, object?>
                    {
                        ["code"] = code, ["message"] = message
                    }));
                });
                Export("unwrap_or", 2, (args, at) =>
                {
                    // RequireResult guarantees that ok is a bool before the cast below; for
                    // example, unwrap_or(err("E1", "x"), 0) returns 0.
                    RecordValue result = RequireResult(args[0], at);
                    result.TryGet("ok", out object? ok); result.TryGet("value", out object? value);
                    return (bool)ok! ? value : args[1];
                });
                break;
            case "std:list":
                var lists = new ListTextExports { exports = exports, unit = unit, interpreter = this };
                lists.Add("any", 2, lists.Any);
                lists.Add("all", 2, lists.All);
                lists.Add("find_index", 2, lists.FindIndex);
                lists.Add("sort_by", 2, SortListBy);
                lists.Add("map", 2, lists.Map);
                lists.Add("filter", 2, lists.Filter);
                lists.Add("fold", 3, lists.Fold);
                lists.Add("append", 2, lists.Append);
                lists.Add("concat", 2, lists.Concat);
                lists.Add("slice", 3, lists.Slice);
                break;
            case "std:text":
                Export("replace", 3, ReplaceText);
                Export("lower", 1, (args, at) => ChangeTextCase(args[0], at, upper: false));
                Export("upper", 1, (args, at) => ChangeTextCase(args[0], at, upper: true));
                // These text tests use ordinal comparison, so they match exact character codes and
                // do not depend on the current culture.
                Export("starts_with", 2, (args, at) => RequireText(args[0], at).StartsWith(RequireText(args[1], at), StringComparison.Ordinal));
                Export("ends_with", 2, (args, at) => RequireText(args[0], at).EndsWith(RequireText(args[1], at), StringComparison.Ordinal));
                Export("trim", 1, (args, at) => RequireText(args[0], at).Trim());
                Export("contains", 2, (args, at) => RequireText(args[0], at).Contains(RequireText(args[1], at), StringComparison.Ordinal));
                var texts = new ListTextExports { exports = exports, unit = unit, interpreter = this };
                texts.Add("split", 2, texts.Split);
                texts.Add("join", 2, texts.Join);
                break;
            case "std:math":
                Export("abs", 1, (args, at) => Math.Abs(Number(args[0], at)));
                Export("min", 2, (args, at) => Math.Min(Number(args[0], at), Number(args[1], at)));
                Export("max", 2, (args, at) => Math.Max(Number(args[0], at), Number(args[1], at)));
                // AwayFromZero maps 2.5 to 3 and -2.5 to -3, where the default banker's rounding
                // would give 2 and -2.
                Export("round", 1, (args, at) => Math.Round(Number(args[0], at), MidpointRounding.AwayFromZero));
                Export("clamp", 3, (args, at) =>
                {
                    double value = Number(args[0], at), low = Number(args[1], at), high = Number(args[2], at);
                    // Math.Clamp would throw ArgumentException when low exceeds high; this check
                    // reports it as a script error instead, so clamp(5, 10, 1) fails with TL2080.
                    if (low > high) throw Fail("TL2080", "math.clamp() requires low <= high.", at);
                    return Math.Clamp(value, low, high);
                });
                break;
            default:
                throw Fail("TL2070", "Unknown standard module '" + unit.Id + "'.", unit.Script.Span);
        }
        return new ModuleValue(unit, exports);
    }
    private static object RequireCallable(object value, SourceSpan at)
    {
        if (value is not (Builtin or UserFunction or VmClosure)) throw Fail("TL2030", "Cannot call a " + TypeName(value) + " value.", at);
        return value;
    }
    /// <summary>
    /// A result is always a three-field record of ok, value and error.
    /// </summary>
    private static RecordValue ResultRecord(bool ok, object? value, object? error) => new(new Dictionary<string, object?>
    { ["ok"] = ok, ["value"] = value, ["error"] = error });
    /// <summary>
    /// Accepts only exactly three fields with a bool ok. Success needs error none; failure needs
    /// value none and an error record of exactly a nonempty string code and a string message, so an
    /// empty code or an extra field fails TL2010.
    /// </summary>
    private static RecordValue RequireResult(object value, SourceSpan at)
    {
        if (value is not RecordValue record || record.Fields.Count != 3 ||
            !record.TryGet("ok", out object? ok) || ok is not bool success ||
            !record.TryGet("value", out object? payload) || !record.TryGet("error", out object? error))
            throw Fail("TL2010", "Expected a result record with exactly ok, value, and error fields.", at);
        if (success ? error != null
            : payload != null || error is not RecordValue diagnostic ||
              diagnostic.Fields.Count != 2 ||
              !diagnostic.TryGet("code", out object? code) || code is not string text ||
              text.Length == 0 || !diagnostic.TryGet("message", out object? message) || message is not string)
            throw Fail("TL2010", "Invalid result record: success requires error: none; failure requires value: none and a code/message error record.", at);
        return record;
    }
    /// <summary>
    /// Functions and closures must take exactly the given count; a builtin only needs the count
    /// inside its range, and a null Max makes the upper comparison false, so unbounded builtins
    /// pass.
    /// </summary>
    private static object RequireCallback(object value, int arguments, SourceSpan at)
    {
        RequireCallable(value, at);
        if (value is UserFunction fn && fn.Parameters.Count != arguments) throw Fail("TL2031", $"Callback {fn.Name}() must accept {arguments} argument(s).", at);
        if (value is VmClosure closure && closure.Function.Parameters.Count != arguments)
            throw Fail("TL2031", $"Callback {closure.Function.Name}() must accept {arguments} argument(s).", at);
        if (value is Builtin b && (arguments < b.Min || arguments > b.Max)) throw Fail("TL2031", $"Callback {b.Name}() must accept {arguments} argument(s).", at);
        return value;
    }
    /// <summary>
    /// Only List&lt;object&gt; counts as a script list, and its length is checked against the value
    /// limit on every use.
    /// </summary>
    private static List<object> RequireList(object value, SourceSpan at)
    {
        if (value is not List<object> list) throw Fail("TL2010", "Expected a list, received " + TypeName(value) + ".", at);
        CheckListLength(list.Count, at);
        return list;
    }
    private static string RequireText(object value, SourceSpan at)
    {
        if (value is not string text) throw Fail("TL2010", "Expected a string, received " + TypeName(value) + ".", at);
        CheckTextLength(text.Length, at);
        return text;
    }
    /// <summary>
    /// Makes a shallow copy of the items, calling Tick once for each one.
    /// </summary>
    private List<object> CopyList(List<object> items, SourceSpan at)
    {
        var result = new List<object>(items.Count);
        foreach (var item in items)
        {
            Tick(at);
            result.Add(item);
        }
        return result;
    }
    private static void CheckListLength(long length, SourceSpan at)
    {
        // A length equal to MaxValueLength passes; only a larger one fails.
        if (length > MaxValueLength) throw Fail("TL2093", $"List exceeds the {MaxValueLength} item limit.", at);
    }
    public object? ExecuteExport(ModuleProgram program, string name)
    {
        return GuardExecution(() =>
        {
            // The entry is found by syntax before any module runs, so a wrong name, parameters or
            // async flag is reported without executing module code.
            var function = program.Entry.Script.Statements.OfType<ExportStmt>().Select(export => export.Declaration)
                .OfType<FunctionStmt>().FirstOrDefault(function => function.Name == name);
            if (function == null || function.Parameters.Count != 0 || function.IsAsync)
                throw Fail("TL2100", "ExecuteExport requires an exported synchronous paw with no parameters; use ExecuteExportAsync for an async test.", function?.Span ?? program.Entry.Script.Span);
            ExecuteModules(program);
            // The declaration check is syntactic, so this checks the value actually bound under
            // the name after the modules run; builtins are not accepted as test entries.
            if (!moduleValues[program.Entry.Id].TryGet(name, out object? value) ||
                value is not (UserFunction or VmClosure))
                throw Fail("TL2100", "The exported test function is unavailable.", function.Span);
            return CheckTestResult(Call(value, Array.Empty<object?>(), function.Span), function.Span);
        });
    }

    // Binds the driver's cancellation budget to one async interpretation of a parsed module.
    // One interpreter runs one call at a time.
    public async ValueTask<object?> ExecuteExportAsync(ModuleProgram program, string name, CancellationToken cancellationToken = default)
    {
        // Overlapping calls are rejected, and the flag is cleared in the finally block even when
        // the run fails.
        if (executing) throw new InvalidOperationException("An interpreter cannot execute another program while a call is running.");
        executing = true;
        executionCancellation = cancellationToken;
        try
        {
            var function = program.Entry.Script.Statements.OfType<ExportStmt>().Select(export => export.Declaration)
                .OfType<FunctionStmt>().FirstOrDefault(function => function.Name == name);
            // Unlike ExecuteExport, an async entry is accepted here.
            if (function == null || function.Parameters.Count != 0)
                throw Fail("TL2100", "A test entry must be an exported paw with no parameters.", function?.Span ?? program.Entry.Script.Span);
            CheckCancellation(function.Span);
            ExecuteModules(program);
            if (!moduleValues[program.Entry.Id].TryGet(name, out object? value) ||
                value is not (UserFunction or VmClosure))
                throw Fail("TL2100", "The exported test function is unavailable.", function.Span);
            // Tree walking runs through Call, while the VM engines await RunVmAsync with suspension
            // allowed and the entry task unwrapped, both of which the synchronous RunVm path turns
            // off.
            object? result = engine == ExecutionEngine.Tree
                ? Call(value, Array.Empty<object?>(), function.Span)
                : await RunVmAsync(null, value, Array.Empty<object?>(), function.Span, allowSuspension: true, unwrapEntryTask: true)
                    .ConfigureAwait(false);
            // Cancellation is checked again after the run, so a token cancelled near the end still
            // reports TL2094 instead of a result.
            CheckCancellation(function.Span);
            return CheckTestResult(result, function.Span);
        }
        catch (TeltezoException exception)
        {
            // A diagnostic without an import trace gets the trace of the module whose id matches
            // the file named in its span.
            if (exception.ImportStack.Count == 0)
            {
                var module = program.Modules.FirstOrDefault(module => module.Id == exception.Span.File);
                if (module != null) exception.ImportStack.AddRange(module.ImportTrace);
            }
            throw;
        }
        finally
        {
            // Per-call state is cleared on every exit, so the interpreter can run again after a
            // failure.
            executionCancellation = default;
            currentModule = null!;
            topLevelScope = null!;
            executing = false;
        }
    }
    /// <summary>
    /// A VmTask returned from a test means async work was started but never awaited, so it fails
    /// with TL2100 instead of being returned.
    /// </summary>
    private static object? CheckTestResult(object? result, SourceSpan at)
    {
        return result is VmTask
            ? throw Fail("TL2100", "The test returned an unawaited task. Await the work inside an async test.", at)
            : result;
    }

    // The selected execution engine.
    public ExecutionEngine Engine => engine;
    /// <summary>
    /// Prepares the frame before the first callback: fold takes its callback as the third argument,
    /// called with two values, while the other kinds take it as the second argument, called with
    /// one. For example, fold(list, 0, f) requires f to accept 2 arguments, and the accumulator
    /// starts at 0.
    /// </summary>
    private static void StartVmBuiltin(VmBuiltinFrame frame)
    {
        frame.Items = RequireList(frame.Arguments[0], frame.CallSite);
        bool fold = frame.Builtin.CallbackKind == VmCallbackKind.Fold;
        frame.Callback = RequireCallback(frame.Arguments[fold ? 2 : 1], fold ? 2 : 1, frame.CallSite);
        if (fold) frame.Accumulator = frame.Arguments[1];
        // Map produces exactly one result per item, so its capacity is set to the item count up
        // front.
        if (frame.Builtin.CallbackKind is VmCallbackKind.Map)
            frame.Result.Capacity = frame.Items.Count;
        // Sort_by gets one slot per item, filled by Index in AcceptVmCallback.
        if (frame.Builtin.CallbackKind is VmCallbackKind.SortBy)
            frame.SortItems = new SortItem[frame.Items.Count];
        frame.Started = true;
    }

    // Applies one callback result to its builtin. Returns true, with the value to answer with,
    // when a short-circuiting builtin has its answer and must skip the rest of the items.
    private static bool AcceptVmCallback(VmBuiltinFrame frame, object? value, out object? early)
    {
        early = null;
        switch (frame.Builtin.CallbackKind)
        {
            case VmCallbackKind.Map:
                frame.Result.Add(value!);
                break;
            case VmCallbackKind.Filter:
                // Filter keeps the original item at Index rather than the callback value, so Index
                // must still point at the item the callback ran for.
                if (Boolean(value!, frame.CallSite)) frame.Result.Add(frame.Items[frame.Index]);
                break;
            case VmCallbackKind.Fold:
                frame.Accumulator = value!;
                break;
            case VmCallbackKind.Any:
                if (Boolean(value!, frame.CallSite)) { early = true; return true; }
                break;
            case VmCallbackKind.All:
                if (!Boolean(value!, frame.CallSite)) { early = false; return true; }
                break;
            case VmCallbackKind.FindIndex:
                // The index is returned as a double because script numbers are doubles.
                if (Boolean(value!, frame.CallSite)) { early = (double)frame.Index; return true; }
                break;
            case VmCallbackKind.SortBy:
                // Keys must be finite numbers or strings, and the first key fixes NumericKeys; for
                // example, keys 3 then "a" fail on the second key, and a NaN key fails because it
                // is neither.
                bool numeric;
                if (value is double number)
                    numeric = double.IsFinite(number);
                else
                    numeric = false;
                if (!numeric && value is not string || frame.NumericKeys is { } all && all != numeric)
                    throw Fail("TL2010", "list.sort_by() keys must all be finite numbers or all be strings.", frame.CallSite);
                frame.NumericKeys = numeric;
                frame.SortItems![frame.Index] = new SortItem(frame.Items[frame.Index], value!);
                break;
        }
        return false;
    }

    // Produces the builtin's answer once every item has been processed.
    private object? FinishVmBuiltin(VmBuiltinFrame frame)
    {
        // Reached only when nothing short-circuited, so over an empty list any gives false, all
        // gives true and find_index gives none.
        return frame.Builtin.CallbackKind switch
        {
            VmCallbackKind.Map or VmCallbackKind.Filter => frame.Result,
            VmCallbackKind.Fold => frame.Accumulator,
            VmCallbackKind.Any => false,
            VmCallbackKind.All => true,
            VmCallbackKind.FindIndex => null,
            VmCallbackKind.SortBy => FinishSortItems(frame.SortItems!, frame.CallSite),
            _ => throw new InvalidOperationException("Unknown callback continuation."),
        };
    }
    /// <summary>
    /// Uses the prepared image for this script when one exists; otherwise it compiles the script
    /// against the scope's binding names.
    /// </summary>
    private object RunBytecode(Script script, Scope scope)
    {
        IReadOnlyList<object?> constants = Array.Empty<object?>();
        BytecodeImage image = preparedBytecode is not null && preparedBytecode.TryGetValue(script, out BytecodeImage? checkedImage)
            ? checkedImage : BytecodeCompiler.Compile(script, scope.BindingNames, out constants);
        var top = new VmCodeFrame(image, image.Entry, Array.Empty<Cell>(), constants, scope, 0, evaluationDepth, null, script.Span);
        // Copies each initial binding from the scope into its local slot so the bytecode can read
        // it by slot instead of by name.
        foreach (var initial in image.Entry.InitialBindings)
            top.Locals![initial.Slot] = scope.Find(initial.Name, script.Span);
        return RunVm(top, null, null, default);
    }

    // Calls a builtin or a closure directly, with no bytecode to run first.
    private object? InvokeBytecode(object callable, IReadOnlyList<object?> arguments, SourceSpan at)
    {
        return RunVm(null, callable, arguments, at);
    }
    /// <summary>
    /// Drives the async VM loop synchronously with suspension and entry task unwrapping off; if
    /// the loop suspends, it throws rather than blocking on the pending task.
    /// </summary>
    private object? RunVm(VmCodeFrame? entry, object? callable, IReadOnlyList<object?>? arguments, SourceSpan callAt)
    {
        ValueTask<object?> task = RunVmAsync(entry, callable, arguments, callAt, allowSuspension: false, unwrapEntryTask: false);
        if (!task.IsCompleted) throw new InvalidOperationException("Synchronous execution unexpectedly suspended.");
        return task.GetAwaiter().GetResult();
    }
}
