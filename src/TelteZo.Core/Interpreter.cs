/*
 * Runs checked scripts through a tree walker or a bytecode VM/JIT, and provides the standard
 * value, dictionary, list and text helpers they call. Each run starts by clearing the per-run
 * state: the step count, the depths, the loaded module values and the JIT caches. A single script
 * runs in a fresh builtin scope. A module graph runs unit by unit, and each unit's exports are
 * stored under its id so later units and exported-function calls can find them. Every helper
 * charges steps through Tick, which also checks cancellation. Runtime errors are TeltezoException
 * diagnostics, and the import trace of the failing module is added before they leave. Delays and
 * async native functions become VmTask values that only the VM or JIT engines can run.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace TelteZo.Core;

/// <summary>Executes a checked script and reports runtime diagnostics.</summary>
public sealed partial class Interpreter
{
    const int MaxCallDepth = 32;
    const int MaxEvaluationDepth = 64;
    const int MaxValueLength = 1024 * 1024;
    const int MaxDictionaryKeyArgumentBytes = 1024 * 1024;
    const int MaxDictionaryPairs = 4096;
    const int MaxCollectionItems = 4096;
    const int MaxFormatDepth = 128;
    /// <summary>
    /// 2^53 − 1, the largest integer a double holds exactly.
    /// </summary>
    const double MaxSafeInteger = 9007199254740991;

    readonly TextWriter output;
    readonly TextWriter error;
    readonly int maxSteps;
    readonly ExecutionEngine engine;
    /// <summary>
    /// Counted up by Tick and zeroed at the start of every Execute or exported call, so the step
    /// budget applies per run.
    /// </summary>
    long steps;
    int callDepth;
    int evaluationDepth;
    /// <summary>
    /// Replaced in ExecuteModules by the program's own comparer. Module ids therefore match
    /// case-insensitively only when the program says so.
    /// </summary>
    Dictionary<string, ModuleValue> moduleValues = new(OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal);
    /// <summary>
    /// Set only while a module body or exported call is running, and cleared in finally blocks so a
    /// later run never sees a stale module or scope.
    /// </summary>
    ModuleUnit? currentModule;
    Scope? topLevelScope;
    Scope? replScope;
    const int MaxJsonDepth = 64;
    int jitCompiled, jitUnsupported;
    long jitCalls, jitFallbackCalls, jitPreparationTicks;
    /// <summary>
    /// Keyed by object identity rather than value equality, and emptied by Reset together with the
    /// JIT counters.
    /// </summary>
    readonly Dictionary<BytecodeFunction, JitBody> jitBodies = new(ReferenceEqualityComparer.Instance);
    const int MaxNativeDepth = 64;
    readonly RuntimeHost host;
    /// <summary>
    /// Guards against starting an exported call while another one is still in progress on this
    /// instance.
    /// </summary>
    bool executing;
    const int MaxPatternDepth = 128;
    internal ScriptDebugger? debugger;
    /// <summary>
    /// Holds the caller's token only for the duration of InvokeInstanceAsync and is reset to
    /// default afterwards. Native tasks and AwaitNativeTask observe it.
    /// </summary>
    CancellationToken executionCancellation;
    IReadOnlyDictionary<Script, BytecodeImage>? preparedBytecode;

    /// <summary>
    /// Builds an independent exception with the same code, message, span, incomplete-input flag and
    /// stacks. A task can then keep its recorded Failure while a different instance propagates and
    /// has traces appended by catch blocks.
    /// </summary>
    static TeltezoException CopyDiagnostic(TeltezoException original)
    {
        var copy = new TeltezoException(original.Code, original.Message, original.Span)
        {
            IsIncompleteInput = original.IsIncompleteInput
        };
        copy.CallStack.AddRange(original.CallStack);
        copy.ImportStack.AddRange(original.ImportStack);
        return copy;
    }

    /// <summary>
    /// The delay must be a whole number of milliseconds from 0 to 86,400,000 (one day). For
    /// example, -1 or 86,400,001 fail with TL2131. The returned task waits on its own cancellation
    /// token and yields null.
    /// </summary>
    object CreateDelayTask(IReadOnlyList<object?> arguments, SourceSpan at)
    {
        double milliseconds = Number(arguments[0], at);
        if (!SafeInteger(milliseconds) || milliseconds < 0 || milliseconds > 86400000)
            throw Fail("TL2131", "task.delay() expects an integer from 0 to 86400000 milliseconds.", at);
        return new VmTask(this, null, [], async cancellationToken =>
        {
            // The cast cannot overflow because the range check above keeps the value at most
            // 86,400,000.
            await Task.Delay((int)milliseconds, cancellationToken).ConfigureAwait(false);
            return null;
        });
    }

    // Runs an exported, callable value without exposing interpreter-private closures.
    internal async ValueTask<object?> InvokeInstanceAsync(
        ScriptProgram program,
        string name,
        IReadOnlyList<object?> arguments,
        CancellationToken cancellationToken)
    {
        // The flag is cleared only in the finally block, so an exception anywhere still frees the
        // instance for the next call.
        if (executing)
            throw new InvalidOperationException("An interpreter cannot execute another program while a call is running.");
        executing = true;
        // Counters are reset but moduleValues is not. The call runs against the module exports
        // left by the previous Execute of this program.
        steps = 0;
        callDepth = 0;
        evaluationDepth = 0;
        executionCancellation = cancellationToken;
        bool debugAttached = false;
        // Diagnostics point at the export's declaration when its span is known, otherwise at the
        // entry script.
        SourceSpan at = program.ExportSpans.TryGetValue(name, out SourceSpan exportAt)
            ? exportAt : program.Graph.Entry.Script.Span;
        try
        {
            CheckCancellation(at);
            if (!moduleValues[program.Graph.Entry.Id].TryGet(name, out object? exported))
                throw Fail("TL2110", $"The entry module has no exported name '{name}'.", at);
            // Only script functions, VM closures and builtins can be invoked; any other exported
            // value fails with TL2030.
            if (exported is not (UserFunction or VmClosure or Builtin))
                throw Fail("TL2030", $"Export '{name}' is a {TypeName(exported)} value and cannot be called.", at);
            IReadOnlyList<object?> callArguments = ImportInstanceArguments(exported, arguments, at);
            // The tree engine cannot be debugged. debugAttached records a successful Attach so
            // that finally detaches only what was attached.
            if (debugger is not null)
            {
                if (engine == ExecutionEngine.Tree)
                    throw Fail("TL2130", "Debugging requires the vm or jit engine.", at);
                debugger.Attach();
                debugAttached = true;
            }
            // The tree engine calls synchronously. The VM path is awaited with suspension allowed
            // and the entry task unwrapped.
            object? value = engine == ExecutionEngine.Tree
                ? Call(exported, callArguments, at)
                : await RunVmAsync(null, exported, callArguments, at, allowSuspension: true, unwrapEntryTask: true).ConfigureAwait(false);
            // Cancellation is checked again after the call returns, so a result that arrives after
            // cancellation is not exported.
            CheckCancellation(at);
            int nodes = 0;
            // The node counter starts at zero and is passed by reference, so the node count covers
            // the whole exported value.
            return ExportNativeValue(value, at, 0, ref nodes);
        }
        catch (TeltezoException caught) when (caught.ImportStack.Count == 0)
        {
            ModuleUnit? module = program.Graph.Modules.FirstOrDefault(module => module.Id == caught.Span.File);
            if (module is not null) caught.ImportStack.AddRange(module.ImportTrace);
            throw;
        }
        finally
        {
            // All per-call state is restored here whether the call succeeded, failed or was
            // cancelled.
            if (debugAttached) debugger!.Detach();
            executionCancellation = default;
            currentModule = null;
            topLevelScope = null;
            executing = false;
        }
    }

    /// <summary>
    /// Every argument is validated against one shared node counter, so the limit applies to all
    /// arguments together. ToArray forces the lazy Select, which means a bad argument fails when
    /// the task is created, not when it is awaited.
    /// </summary>
    object CreateNativeTask(NativeFunction function, IReadOnlyList<object?> arguments, SourceSpan at)
    {
        if (engine == ExecutionEngine.Tree)
            throw Fail("TL2130", "Async native functions require the vm or jit engine.", at);
        var call = new NativeCall { interpreter = this, at = at, function = function };
        call.copy = arguments.Select(call.ExportArgument).ToArray();
        return new VmTask(this, null, [], call.RunAsync);
    }

    /// <summary>
    /// Running is true only while the native body is awaited. Completed is set on success and on
    /// both recorded failures, so the task's final state is always visible.
    /// </summary>
    async ValueTask<object?> AwaitNativeTask(VmTask task, SourceSpan at)
    {
        task.Running = true;
        try
        {
            task.Result = await task.Native!(executionCancellation).ConfigureAwait(false);
            // A result that arrives after cancellation is discarded here. If this check throws a
            // TeltezoException, the catch below records it as the task's failure.
            CheckCancellation(at);
            task.Completed = true;
            return task.Result;
        }
        catch (OperationCanceledException) when (executionCancellation.IsCancellationRequested)
        {
            task.Failure = Fail("TL2094", "Script execution was cancelled.", at);
            task.Completed = true;
            // The stored Failure and the thrown exception are separate objects, so later trace
            // appending does not alter what the task recorded.
            throw CopyDiagnostic(task.Failure);
        }
        catch (TeltezoException exception)
        {
            task.Failure = CopyDiagnostic(exception);
            task.Completed = true;
            throw;
        }
        finally { task.Running = false; }
    }

    /// <summary>
    /// to_number never throws for badly formed text. It returns a failure result record with code
    /// invalid_number, so scripts can branch on the outcome.
    /// </summary>
    ModuleValue CreateValueModule(ModuleUnit unit)
    {
        var exports = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["type"] = new Builtin("std:value.type", 1, 1, (args, _) => TypeName(args[0])),
            ["to_text"] = new Builtin("std:value.to_text", 1, 1, (args, at) => FormatAt(args[0], at)),
            ["to_number"] = new Builtin("std:value.to_number", 1, 1, (args, at) =>
            {
                string text = RequireText(args[0], at).Trim();
                // " 1e3 " is trimmed and parses to 1000. "0x10", "NaN" and "Infinity" fail the
                // spelling check. "1e999" parses to infinity and is rejected as not finite.
                if (!DecimalSpelling(text) || !double.TryParse(text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double number) || !double.IsFinite(number))
                    return ResultRecord(false, null, new RecordValue(new Dictionary<string, object?>
                    {
                        ["code"] = "invalid_number",
                        ["message"] = "Expected finite decimal text, optionally signed or using an exponent."
                    }));
                return ResultRecord(true, number, null);
            })
        };
        return new ModuleValue(unit, exports);
    }

    /// <summary>
    /// Accepts an optional sign, ASCII digits with an optional fraction (at least one digit in
    /// total), then an optional exponent with its own sign and at least one digit, and nothing
    /// else. ".5" and "5." pass, while "." and "1e+" fail.
    /// </summary>
    static bool DecimalSpelling(string text)
    {
        int index = 0;
        if (index < text.Length && text[index] is '+' or '-') index++;
        int digits = 0;
        while (index < text.Length && char.IsAsciiDigit(text[index])) { index++; digits++; }
        if (index < text.Length && text[index] == '.')
        {
            index++;
            while (index < text.Length && char.IsAsciiDigit(text[index])) { index++; digits++; }
        }
        if (digits == 0) return false;
        if (index < text.Length && text[index] is 'E' or 'e')
        {
            index++;
            if (index < text.Length && text[index] is '+' or '-') index++;
            int exponent = index;
            while (index < text.Length && char.IsAsciiDigit(text[index])) index++;
            // An exponent marker with no digits after it, such as "2e", makes the whole text
            // invalid.
            if (index == exponent) return false;
        }
        return index == text.Length;
    }

    /// <summary>
    /// Each element costs one step and one callback call, and the search stops at the first
    /// decisive result. All stops at the first false, Any at the first true, and Index returns the
    /// position as a number.
    /// </summary>
    object SearchList(IReadOnlyList<object?> arguments, SourceSpan at, ListSearch operation)
    {
        List<object?> values = RequireList(arguments[0], at);
        object? callback = RequireCallback(arguments[1], 1, at);
        for (int i = 0; i < values.Count; i++)
        {
            Tick(at);
            bool matched = Boolean(Call(callback, [values[i]], at), at);
            if (operation == ListSearch.All && !matched) return false;
            if (operation == ListSearch.Any && matched) return true;
            if (operation == ListSearch.Index && matched) return (double)i;
        }
        // The results when no element decided the search: Any is false, All is true (also for an
        // empty list), and Index is null.
        return operation switch { ListSearch.Any => false, ListSearch.All => true, _ => null };
    }

    object SortListBy(IReadOnlyList<object?> arguments, SourceSpan at)
    {
        List<object?> values = RequireList(arguments[0], at);
        object? callback = RequireCallback(arguments[1], 1, at);
        SortItem[] keyed = new SortItem[values.Count];
        // Stays null until the first key decides the kind. NaN and infinities are not numeric and
        // not strings, so they always fail.
        bool? numbers = null;
        for (int i = 0; i < values.Count; i++)
        {
            Tick(at);
            object? key = Call(callback, [values[i]], at);
            bool numeric = key is double number && double.IsFinite(number);
            if ((numbers is not null && numbers != numeric) || (!numeric && key is not string))
                throw Fail("TL2010", "list.sort_by() keys must all be finite numbers or all be strings.", at);
            numbers = numeric;
            keyed[i] = new SortItem(values[i], key);
        }
        return FinishSortItems(keyed, at);
    }

    /// <summary>
    /// Bottom-up merge sort with run widths 1, 2, 4 and so on, swapping the two arrays after each
    /// pass. One step is charged per element per pass and one per element copied out. For 5 items
    /// that is 3 passes × 5 + 5 = 20 steps.
    /// </summary>
    object FinishSortItems(SortItem[] sorted, SourceSpan at)
    {
        SortItem[] buffer = new SortItem[sorted.Length];
        for (int width = 1; width < sorted.Length; width *= 2)
        {
            for (int start = 0; start < sorted.Length; start += width * 2)
            {
                int middle = Math.Min(start + width, sorted.Length);
                int stop = Math.Min(start + width * 2, sorted.Length);
                int left = start, right = middle;
                for (int i = start; i < stop; i++)
                {
                    Tick(at);
                    // Take from the left run when the right run is used up, or when the left key
                    // is not greater. Taking the left element on ties keeps equal keys in their
                    // original order.
                    buffer[i] = right >= stop || (left < middle &&
                        CompareSortKeys(sorted[left].Key, sorted[right].Key) <= 0)
                        ? sorted[left++] : sorted[right++];
                }
            }
            (sorted, buffer) = (buffer, sorted);
        }
        var ordered = new List<object?>(sorted.Length);
        foreach (SortItem item in sorted)
        {
            Tick(at);
            ordered.Add(item.Value);
        }
        return ordered;
    }

    /// <summary>
    /// Relies on SortListBy having made every key a double or every key a string. Strings are
    /// compared ordinally by UTF-16 code unit.
    /// </summary>
    static int CompareSortKeys(object? left, object? right)
    {
        return left is double a
            ? a.CompareTo((double)right!)
            : StringComparer.Ordinal.Compare((string)left!, (string)right!);
    }

    /// <summary>
    /// Replaces non-overlapping matches left to right using ordinal comparison. For example, "aaa"
    /// with "aa" → "b" gives "ba". One step is charged per match plus one for the tail.
    /// </summary>
    object ReplaceText(IReadOnlyList<object?> arguments, SourceSpan at)
    {
        string text = RequireText(arguments[0], at);
        string search = RequireText(arguments[1], at);
        string replacement = RequireText(arguments[2], at);
        // With an empty search string, IndexOf would match at start every time and start would
        // never advance.
        if (search.Length == 0)
            throw Fail("TL2080", "text.replace() requires a nonempty search string.", at);
        var result = new StringBuilder();
        int start = 0;
        while (true)
        {
            Tick(at);
            int found = text.IndexOf(search, start, StringComparison.Ordinal);
            if (found < 0)
            {
                // Each length check runs before the append it covers, so the builder never grows
                // past the text limit.
                CheckTextLength((long)result.Length + text.Length - start, at);
                result.Append(text, start, text.Length - start);
                return result.ToString();
            }
            CheckTextLength((long)result.Length + found - start + replacement.Length, at);
            result.Append(text, start, found - start).Append(replacement);
            start = found + search.Length;
        }
    }

    static string ChangeTextCase(object? value, SourceSpan at, bool upper)
    {
        string text = RequireText(value, at);
        // Uses invariant-culture case mapping, so the result does not depend on the host's
        // culture. The length is checked after conversion.
        string result = upper ? text.ToUpperInvariant() : text.ToLowerInvariant();
        CheckTextLength(result.Length, at);
        return result;
    }

    ModuleValue CreateDictionaryModule(ModuleUnit unit)
    {
        var exports = new Dictionary<string, object?>(StringComparer.Ordinal);
        void Add(string name, int minimum, Func<IReadOnlyList<object?>, SourceSpan, object?> body)
            => exports[name] = new Builtin($"std:dictionary.{name}", minimum, null, body);

        // A fresh empty dictionary cannot be mutated through this module because set()
        // copies the one ordered entry array on every successful update.
        Add("empty", 0, (_, _) => new DictionaryValue(Array.Empty<KeyValuePair<string, object?>>()));
        // A later pair with a repeated key replaces the value but keeps the first occurrence's
        // position. [["a",1],["b",2],["a",3]] gives a:3 then b:2.
        Add("from_pairs", 1, (args, at) =>
        {
            List<object?> pairs = RequireList(args[0], at);
            // Capacity is capped so a large input list does not preallocate more than 4096 slots.
            var entries = new List<KeyValuePair<string, object?>>(Math.Min(pairs.Count, MaxDictionaryPairs));
            var positions = new Dictionary<string, int>(StringComparer.Ordinal);
            int totalBytes = 0;
            for (int index = 0; index < pairs.Count; index++)
            {
                Tick(at);
                if (pairs[index] is not List<object?> { Count: 2 } pair || pair[0] is not string key)
                    throw Fail("TL2010", $"dictionary.from_pairs() element {index} must be a [text, value] pair.", at);
                // Bytes are summed over every pair, including repeated keys, and checked
                // arithmetic turns an int overflow into an exception instead of a wrap.
                totalBytes = checked(totalBytes + System.Text.Encoding.UTF8.GetByteCount(key));
                if (totalBytes > MaxDictionaryKeyArgumentBytes)
                    throw Fail("TL2016", "Dictionary key arguments exceed the 1 MiB limit.", at);
                if (positions.TryGetValue(key, out int position))
                {
                    entries[position] = new(key, pair[1]);
                    continue;
                }
                positions.Add(key, entries.Count);
                entries.Add(new(key, pair[1]));
            }
            return new DictionaryValue(entries);
        });
        Add("get", 3, (args, at) =>
        {
            var dictionary = RequireDictionary(args[0], at);
            string key = RequireText(args[1], at);
            // The third argument is the fallback value, returned only when the key is absent.
            return dictionary.TryGet(key, out object? value) ? value : args[2];
        });
        Add("has", 2, (args, at)
            => RequireDictionary(args[0], at).TryGet(RequireText(args[1], at), out _));
        Add("set", 3, (args, at) =>
        {
            var dictionary = RequireDictionary(args[0], at);
            string key = RequireText(args[1], at);
            // A single key at or above the byte limit is rejected before any search.
            int totalBytes = checked(System.Text.Encoding.UTF8.GetByteCount(key));
            if (totalBytes >= MaxDictionaryKeyArgumentBytes)
                throw Fail("TL2016", "Dictionary keys are limited to 1 MiB including two quotes.", at);
            int index = dictionary.Entries.ToList().FindIndex(entry => Equal(entry.Key, key));
            Tick(at);
            // Replacing an existing key keeps its position and the key set, so the size checks
            // below are skipped.
            if (index >= 0)
            {
                var replaced = dictionary.Entries.ToArray();
                replaced[index] = new(key, args[2]);
                return new DictionaryValue(replaced);
            }
            // Adds each existing key's UTF-8 bytes plus 2. With keys "a" and "bc", a new key "d"
            // totals 1 + 3 + 4 = 8, and 11 is compared with the limit.
            foreach (var entry in dictionary.Entries) totalBytes = checked(totalBytes +
                System.Text.Encoding.UTF8.GetByteCount(entry.Key) + 2);
            if (totalBytes + 3 > MaxDictionaryKeyArgumentBytes)
                throw Fail("TL2016", "Dictionary keys are limited to 1 MiB including two quotes.", at);
            if (dictionary.Entries.Count == MaxDictionaryPairs)
                throw Fail("TL2016", "Dictionaries are limited to 4096 entries.", at);
            var extended = new KeyValuePair<string, object?>[dictionary.Entries.Count + 1];
            Array.Copy(dictionary.Entries.ToArray(), extended, dictionary.Entries.Count);
            extended[^1] = new(key, args[2]);
            return new DictionaryValue(extended);
        });
        Add("remove", 2, (args, at) =>
        {
            var dictionary = RequireDictionary(args[0], at);
            string key = RequireText(args[1], at);
            int index = dictionary.Entries.ToList().FindIndex(entry => Equal(entry.Key, key));
            Tick(at);
            // Removing an absent key returns the same dictionary instance instead of a copy.
            if (index < 0) return dictionary;
            var retained = new KeyValuePair<string, object?>[dictionary.Entries.Count - 1];
            Array.Copy(dictionary.Entries.ToArray(), retained, index);
            // Copies the entries after the removed index one slot left, so insertion order is
            // preserved.
            Array.Copy(dictionary.Entries.ToArray(), index + 1, retained, index,
                dictionary.Entries.Count - index - 1);
            return new DictionaryValue(retained);
        });
        Add("keys", 1, (args, at) =>
        {
            var dictionary = RequireDictionary(args[0], at);
            // Capacity is capped by MaxCollectionItems. Each key costs one step.
            var result = new List<object?>(Math.Min(dictionary.Entries.Count, MaxCollectionItems));
            foreach (var entry in dictionary.Entries)
            {
                Tick(at);
                result.Add(entry.Key);
            }
            return result;
        });
        var dictionaryExports = new DictionaryExports { interpreter = this };
        Add("values", 1, dictionaryExports.Values);
        Add("entries", 1, dictionaryExports.Entries);
        return new ModuleValue(unit, exports);
    }

    static DictionaryValue RequireDictionary(object? value, SourceSpan at)
    {
        if (value is DictionaryValue dictionary) return dictionary;
        throw Fail("TL2010", $"Expected a dictionary, received {TypeName(value)}.", at);
    }

    static string FormatDictionaryKey(string key, SourceSpan at)
    {
        var text = new StringBuilder().Append('"');
        foreach (char character in key)
        {
            string safe = character switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                '\b' => "\\b",
                '\f' => "\\f",
                _ when char.IsControl(character) || char.IsSurrogate(character) =>
                    $"\\u{(int)character:x4}",
                _ => character.ToString()
            };
            // The +1 reserves room for the closing quote, so the final string also stays within
            // the text limit.
            CheckTextLength((long)text.Length + safe.Length + 1, at);
            text.Append(safe);
        }
        return text.Append('"').ToString();
    }

    /// <param name="output">The standard output writer; it defaults to <see cref="Console.Out"/>.</param>
    /// <param name="error">The diagnostic writer; it defaults to <see cref="Console.Error"/>.</param>
    /// <param name="maxSteps">The deterministic maximum number of evaluation steps.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxSteps"/> is less than one.</exception>
    public Interpreter(
        TextWriter? output = null,
        TextWriter? error = null,
        int maxSteps = 1_000_000,
        RuntimeHost? host = null) : this(output, error, maxSteps, host, ExecutionEngine.Tree)
    {
    }

    /// <param name="engine">The execution implementation.</param>
    /// <param name="output">The standard output writer; it defaults to <see cref="Console.Out"/>.</param>
    /// <param name="error">The diagnostic writer; it defaults to <see cref="Console.Error"/>.</param>
    /// <param name="maxSteps">The deterministic maximum number of evaluation steps.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxSteps"/> is less than one.</exception>
    public Interpreter(
        ExecutionEngine engine,
        TextWriter? output = null,
        TextWriter? error = null,
        int maxSteps = 1_000_000,
        RuntimeHost? host = null) : this(output, error, maxSteps, host, engine)
    {
    }

    /// <param name="output">The standard output writer; it defaults to <see cref="Console.Out"/>.</param>
    /// <param name="error">The diagnostic writer; it defaults to <see cref="Console.Error"/>.</param>
    /// <param name="maxSteps">The deterministic maximum number of evaluation steps.</param>
    /// <param name="executionEngine">The execution implementation.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxSteps"/> is less than one, or
    /// <paramref name="executionEngine"/> is not a defined engine.</exception>
    public Interpreter(
        TextWriter? output,
        TextWriter? error,
        int maxSteps,
        RuntimeHost? host,
        ExecutionEngine executionEngine)
    {
        // At least one step must be allowed; zero or negative budgets are rejected.
        if (maxSteps <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxSteps));
        // Rejects engine values cast from integers that name no defined engine.
        if (!Enum.IsDefined(executionEngine))
            throw new ArgumentOutOfRangeException(nameof(executionEngine));
        engine = executionEngine;
        this.output = output ?? Console.Out;
        this.error = error ?? Console.Error;
        this.maxSteps = maxSteps;
        // Without a supplied host, a default RuntimeHost built with no arguments is used.
        this.host = host ?? new RuntimeHost(null, null);
    }

    /// <summary>Interprets the supplied statements.</summary>
    /// <param name="script">The checked script to run.</param>
    /// <returns>The value produced by an explicit <c>return</c>, or <see langword="null"/>.</returns>
    /// <exception cref="TeltezoException">A runtime error or execution-limit violation has occurred.</exception>
    public object? Execute(Script script) => GuardExecution(() => ExecuteScript(script));

    /// <summary>
    /// Each run gets a new root scope seeded with the builtins. The scope field is cleared
    /// afterwards even when the run throws.
    /// </summary>
    object? ExecuteScript(Script script)
    {
        Reset();
        topLevelScope = new Scope(null);
        AddBuiltins(topLevelScope, script.Span);
        try { return RunScript(script, topLevelScope); }
        finally { topLevelScope = null; }
    }

    // Execution never resolves dependency paths. Every unit is looked up in the already-loaded graph;
    // imports are resolved one time while modules run in deterministic post-order.
    /// <summary>Interprets a checked module graph without performing filesystem I/O.</summary>
    /// <param name="program">A checked module graph returned by <see cref="ModuleLoader"/>.</param>
    /// <returns>The explicit entry-script return value, or <see langword="null"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="program"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException">The interpreter is already executing.</exception>
    /// <exception cref="TeltezoException">A runtime, capability, or execution-limit error occurred.</exception>
    public object? Execute(ModuleProgram program) => GuardExecution(() => ExecuteModules(program));

    object? ExecuteModules(ModuleProgram program)
    {
        Reset();
        // The program's comparer replaces the platform-dependent default, so module id matching
        // follows the loaded graph.
        moduleValues = new Dictionary<string, ModuleValue>(program.Comparer);
        object? result = null;
        try
        {
            foreach (ModuleUnit unit in program.Modules)
            {
                // A unit whose id is already loaded is skipped, so a module appearing more than
                // once runs once.
                if (moduleValues.ContainsKey(unit.Id)) continue;
                currentModule = unit;
                // Every unit costs one step, even standard or native ones that run no script.
                Tick(unit.Script.Span);
                if (StandardLibrary.TryGetExports(unit.Id, out string[]? standardExports))
                    moduleValues.Add(unit.Id, CreateStandardModule(unit));
                else if (host.TryGetModule(unit.Id, out _) || RuntimeHost.IsNativePath(unit.Id))
                    moduleValues.Add(unit.Id, CreateNativeModule(unit));
                else
                {
                    // Script modules each run in their own new scope. Exports are read from that
                    // scope after the body finishes.
                    topLevelScope = new Scope(null);
                    AddBuiltins(topLevelScope, unit.Script.Span);
                    object? value = RunScript(unit.Script, topLevelScope);
                    var members = new Dictionary<string, object?>(StringComparer.Ordinal);
                    foreach (string name in unit.Exports)
                    {
                        Tick(unit.Script.Span);
                        Cell cell = topLevelScope.Find(name, unit.Script.Span);
                        // Only constant bindings may be exported; a mutable variable fails with
                        // TL2070.
                        if (!cell.IsConstant)
                            throw Fail("TL2070", $"Export '{name}' must be a fixed binding or function.", unit.Script.Span);
                        members.Add(name, cell.Value);
                    }
                    moduleValues.Add(unit.Id, new ModuleValue(unit, members));
                    // Only the entry module's return value is kept, matched by object identity.
                    if (ReferenceEquals(unit, program.Entry)) result = value;
                }
            }
            // Fails when the entry unit was never listed among the modules, because nothing could
            // produce its exports.
            if (!moduleValues.ContainsKey(program.Entry.Id))
                throw Fail("TL2070", "The module program does not contain its entry module.", program.Entry.Script.Span);
            return result;
        }
        catch (TeltezoException caught) when (caught.ImportStack.Count == 0)
        {
            // Matches the failing module by its id or by its script's file, then copies that
            // module's import trace.
            ModuleUnit? module = program.Modules.FirstOrDefault(module =>
                module.Id == caught.Span.File || module.Script.Span.File == caught.Span.File);
            if (module is not null) caught.ImportStack.AddRange(module.ImportTrace);
            throw;
        }
        finally
        {
            currentModule = null;
            topLevelScope = null;
        }
    }

    /// <summary>
    /// Clears every per-run value, including loaded modules, the REPL scope and the JIT caches and
    /// statistics. It does not touch executing or the cancellation token.
    /// </summary>
    void Reset()
    {
        steps = 0;
        callDepth = 0;
        evaluationDepth = 0;
        moduleValues.Clear();
        replScope = null;
        currentModule = null;
        topLevelScope = null;
        jitBodies.Clear();
        jitCompiled = jitUnsupported = 0;
        jitCalls = jitFallbackCalls = jitPreparationTicks = 0;
    }

    object? RunScript(Script script, Scope scope)
    {
        // The VM and JIT engines take over completely. The signal translation below applies only
        // to the tree walker.
        if (engine is ExecutionEngine.Vm or ExecutionEngine.Jit)
            return RunBytecode(script, scope);
        try
        {
            // Control-flow signals that escape to the top level are turned into diagnostics at the
            // span of the offending statement.
            return Statements(script.Statements, scope);
        }
        catch (ReturnSignal signal)
        {
            throw Fail("TL2001", "'return' is only valid inside a function.", signal.Span);
        }
        catch (BreakSignal signal)
        {
            throw Fail("TL2002", "'break' is only valid inside a loop.", signal.Span);
        }
        catch (ContinueSignal signal)
        {
            throw Fail("TL2003", "'continue' is only valid inside a loop.", signal.Span);
        }
    }

    void AddBuiltins(Scope scope, SourceSpan span)
    {
        var builtins = new BuiltinRegistration { scope = scope, span = span, interpreter = this };
        // Builtins are defined as constants, so scripts cannot reassign them in this scope.
        void Add(string name, int minimum, int? maximum, Func<IReadOnlyList<object?>, SourceSpan, object?> body)
            => builtins.Add(name, minimum, maximum, body);

        // Backend-specific Standard Library modules install native callbacks later; these ambient
        // builtins are portable and flow through the ordinary tree, VM, and JIT call machinery.
        Add("purr", 0, null, builtins.Purr);
        Add("ears", 0, null, builtins.Ears);
        Add("len", 1, 1, (args, at) => args[0] switch
        {
            string text => (double)text.EnumerateRunes().Count(),
            List<object?> values => (double)values.Count,
            DictionaryValue dictionary => dictionary.Entries.Count,
            _ => throw Fail("TL2010", "len() expects a string, list, or dictionary.", at)
        });
        Add("assert", 1, 2, (args, at) =>
        {
            bool condition = Boolean(args[0], at);
            // The message type is checked before the condition, so a non-string message fails even
            // when the assertion holds.
            if (args.Count == 2 && args[1] is not string)
                throw Fail("TL2010", "assert()'s optional message must be a string.", at);
            if (!condition)
                throw Fail("TL2011", args.Count == 2 ? (string)args[1]! : "Assertion failed.", at);
            return null;
        });
    }

    /// <summary>
    /// Cancellation is checked before counting. The step that pushes the count past maxSteps
    /// throws, so with maxSteps 3 the fourth Tick fails.
    /// </summary>
    void Tick(SourceSpan at)
    {
        CheckCancellation(at);
        if (++steps > maxSteps)
            throw Fail("TL2090", $"Execution limit of {maxSteps} evaluation steps reached.", at);
    }

    /// <summary>
    /// Statements run in order, and the value of the last one is the result. An empty list yields
    /// null.
    /// </summary>
    object? Statements(IReadOnlyList<Stmt> statements, Scope scope)
    {
        object? result = null;
        foreach (Stmt statement in statements)
            result = Statement(statement, scope);
        return result;
    }
}
