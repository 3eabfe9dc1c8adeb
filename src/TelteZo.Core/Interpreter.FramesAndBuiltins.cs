/*
 * Holds the interpreter's private records, exception-based control-flow signals, bytecode VM
 * frames, a capped JSON text buffer, and the list, text and dictionary built-ins of the standard
 * modules. Each built-in receives its argument list and the call-site span, checks argument types
 * through the Require helpers, and calls interpreter.Tick once per element it visits, so its cost
 * follows the size of its input. Where a result can grow, the built-in checks the final length
 * before building it. Lists and dictionaries are never changed in place: every operation returns a
 * new value. The export classes' public fields must be set before Add or any built-in runs.
 */
using System.Text;

namespace TelteZo.Core;

public sealed partial class Interpreter {
    /// <summary>
    /// A function written in script code, with its parameter names, its body and the Scope it
    /// closed over. ParameterTypes defaults to an empty array and ReturnType to null, so a function
    /// built without annotations carries neither.
    /// </summary>
    sealed record UserFunction(string Name, IReadOnlyList<string> Parameters, BlockExpr Body, Scope Closure) {
        public IReadOnlyList<TypeAnnotation> ParameterTypes { get; init; } = Array.Empty<TypeAnnotation>();
        public TypeAnnotation? ReturnType { get; init; }
    }

    sealed record NumberRange(double Start, double End);

    /// <summary>
    /// Derives from Exception so it can be thrown out of nested evaluation, carrying the returned
    /// value and the span of the return.
    /// </summary>
    sealed class ReturnSignal : Exception {
        public ReturnSignal(object? value, SourceSpan span) { Value = value; Span = span; }
        public object? Value { get; }
        public SourceSpan Span { get; }
    }

    sealed class BreakSignal : Exception {
        public BreakSignal(SourceSpan span) { Span = span; }
        public SourceSpan Span { get; }
    }

    sealed class ContinueSignal : Exception {
        public ContinueSignal(SourceSpan span) { Span = span; }
        public SourceSpan Span { get; }
    }

    /// <summary>
    /// Carries a short error code next to the message so the code survives the unwinding.
    /// </summary>
    sealed class JsonDataException : Exception {
        public JsonDataException(string code, string message) : base(message) { Code = code; }
        public string Code { get; }
    }

    /// <summary>
    /// Every append is checked before it is made, so the text never exceeds 1,048,576 characters
    /// and a rejected append leaves the text unchanged.
    /// </summary>
    sealed class BoundedJsonText {
        readonly StringBuilder text = new();

        public void Add(string value) { Check(value.Length); text.Append(value); }
        public void Add(char value) { Check(1); text.Append(value); }
        public void Spaces(int count) { Check(count); text.Append(' ', count); }

        void Check(int count) {
            // The long cast keeps the sum from overflowing: an int length near int.MaxValue plus a
            // large count still compares correctly instead of wrapping negative.
            if ((long)text.Length + count > MaxValueLength) throw JsonTooLarge();
        }

        public override string ToString() => text.ToString();
    }

    sealed record PatternCapture(string Name, object? Value, SourceSpan Span);
    sealed record PatternMismatch(string Path, string Detail, SourceSpan Span);

    /// <summary>
    /// Pairs a compiled function with its image, the captured cells it closes over and the host
    /// literals it may reference.
    /// </summary>
    sealed class VmClosure {
        public VmClosure(BytecodeImage image, BytecodeFunction function, Cell[] captures, IReadOnlyList<object?> hostLiterals) {
            Image = image;
            Function = function;
            Captures = captures;
            HostLiterals = hostLiterals;
        }
        public BytecodeImage Image { get; }
        public BytecodeFunction Function { get; }
        public Cell[] Captures { get; }
        public IReadOnlyList<object?> HostLiterals { get; }
    }

    abstract class VmFrame {
        /// <summary>
        /// StackBase and DepthBase record where this call's stack and depth begin; CallName and
        /// CallSite identify the call.
        /// </summary>
        protected VmFrame(int stackBase, int depthBase, string callName, SourceSpan callSite) {
            StackBase = stackBase;
            DepthBase = depthBase;
            CallName = callName;
            CallSite = callSite;
        }
        public int StackBase { get; }
        public int DepthBase { get; }
        public string CallName { get; }
        public SourceSpan CallSite { get; }
    }

    sealed class VmCodeFrame : VmFrame {
        public VmCodeFrame(BytecodeImage image, BytecodeFunction function, Cell[] captures, IReadOnlyList<object?> hostLiterals, Scope rootScope, int stackBase, int depthBase, string callName, SourceSpan callSite)
            : base(stackBase, depthBase, callName, callSite) {
            Image = image;
            Function = function;
            Captures = captures;
            HostLiterals = hostLiterals;
            // Locals is sized from the function's declared local count. Scopes starts empty and
            // Position at 0.
            Locals = new Cell[function.Locals.Count];
            RootScope = rootScope;
            Scopes = new List<BytecodeScope>();
        }
        public BytecodeImage Image { get; }
        public BytecodeFunction Function { get; }
        public Cell[] Captures { get; }
        public IReadOnlyList<object?> HostLiterals { get; }
        public Cell[] Locals { get; }
        public Scope RootScope { get; }
        public List<BytecodeScope> Scopes { get; }
        public int Position { get; set; }
        public VmTask? CompletionTask { get; init; }
    }

    sealed partial class VmBuiltinFrame : VmFrame {
        /// <summary>
        /// Besides the Builtin and its Arguments, the frame carries settable working state (items,
        /// callback, index, accumulator, result list, sort items) and Started and Waiting flags.
        /// </summary>
        public VmBuiltinFrame(Builtin builtin, IReadOnlyList<object?> arguments, int stackBase, int depthBase, SourceSpan callSite)
            : base(stackBase, depthBase, builtin.Name, callSite) {
            Builtin = builtin;
            Arguments = arguments;
            Result = new List<object?>();
        }
        public Builtin Builtin { get; }
        public IReadOnlyList<object?> Arguments { get; }
        public bool Started { get; set; }
        public bool Waiting { get; set; }
        public List<object?>? Items { get; set; }
        public object? Callback { get; set; }
        public int Index { get; set; }
        public object? Accumulator { get; set; }
        public List<object?> Result { get; }
        public SortItem[]? SortItems { get; set; }
        public bool? NumericKeys { get; set; }
    }

    /// <summary>
    /// The three fields start as null! and are never checked, so the creator must assign all of
    /// them before calling Add or any built-in.
    /// </summary>
    sealed class ListTextExports {
        public Dictionary<string, object?> exports = null!;
        public ModuleUnit unit = null!;
        public Interpreter interpreter = null!;

        internal void Add(string name, int count, Func<IReadOnlyList<object?>, SourceSpan, object?> body) {
            // Callback kinds are assigned only for the std:list unit. The same name in another
            // unit, such as a map in std:text, gets VmCallbackKind.None.
            VmCallbackKind callbackKind = unit.Id == "std:list"
                ? name switch {
                    "map" => VmCallbackKind.Map,
                    "filter" => VmCallbackKind.Filter,
                    "fold" => VmCallbackKind.Fold,
                    "any" => VmCallbackKind.Any,
                    "all" => VmCallbackKind.All,
                    "find_index" => VmCallbackKind.FindIndex,
                    "sort_by" => VmCallbackKind.SortBy,
                    _ => VmCallbackKind.None,
                }
                : VmCallbackKind.None;
            // The same count is passed as both minimum and maximum arity, so each export takes an
            // exact argument count. Registering a name twice throws, because Dictionary.Add
            // rejects duplicate keys.
            exports.Add(name, new Builtin(unit.Id + "." + name, count, count, body, callbackKind));
        }

        /// <summary>
        /// Any, All and FindIndex share SearchList and differ only in the ListSearch mode passed.
        /// </summary>
        internal object? Any(IReadOnlyList<object?> args, SourceSpan at) => interpreter.SearchList(args, at, ListSearch.Any);

        internal object? All(IReadOnlyList<object?> args, SourceSpan at) => interpreter.SearchList(args, at, ListSearch.All);

        internal object? FindIndex(IReadOnlyList<object?> args, SourceSpan at) => interpreter.SearchList(args, at, ListSearch.Index);

        internal object? Map(IReadOnlyList<object?> args, SourceSpan at) {
            List<object?> items = RequireList(args[0], at);
            object callback = RequireCallback(args[1], 1, at);
            List<object?> mapped = new(items.Count);
            foreach (object? item in items) {
                interpreter.Tick(at);
                // Each element costs one Tick before its callback call, and the callback receives
                // the element as its only argument.
                mapped.Add(interpreter.Call(callback, [item], at));
            }
            return mapped;
        }

        internal object? Filter(IReadOnlyList<object?> args, SourceSpan at) {
            List<object?> items = RequireList(args[0], at);
            object callback = RequireCallback(args[1], 1, at);
            List<object?> kept = new();
            foreach (object? item in items) {
                interpreter.Tick(at);
                // The original item is kept, not the callback's result. A result that Boolean does
                // not accept fails the whole call.
                if (Boolean(interpreter.Call(callback, [item], at), at)) kept.Add(item);
            }
            return kept;
        }

        internal object? Fold(IReadOnlyList<object?> args, SourceSpan at) {
            List<object?> items = RequireList(args[0], at);
            // The callback sits at argument 2 and the initial value at argument 1. Example:
            // fold([1,2,3], 0, add) calls add(0,1), add(1,2), add(3,3) and returns 6; an empty
            // list returns the initial value untouched.
            object callback = RequireCallback(args[2], 2, at);
            object? accumulator = args[1];
            foreach (object? item in items) {
                interpreter.Tick(at);
                accumulator = interpreter.Call(callback, [accumulator, item], at);
            }
            return accumulator;
        }

        internal object? Append(IReadOnlyList<object?> args, SourceSpan at) {
            List<object?> items = RequireList(args[0], at);
            // The length is checked before copying, so an oversized result fails before any copy
            // work is done.
            CheckListLength(items.Count + 1L, at);
            List<object?> copy = interpreter.CopyList(items, at);
            interpreter.Tick(at);
            copy.Add(args[1]);
            return copy;
        }

        internal object? Concat(IReadOnlyList<object?> args, SourceSpan at) {
            List<object?> left = RequireList(args[0], at);
            List<object?> right = RequireList(args[1], at);
            // The counts are added as long so two large lists cannot overflow before the limit
            // check.
            CheckListLength((long)left.Count + right.Count, at);
            List<object?> joined = interpreter.CopyList(left, at);
            foreach (object? item in right) {
                interpreter.Tick(at);
                joined.Add(item);
            }
            return joined;
        }

        internal object? Slice(IReadOnlyList<object?> args, SourceSpan at) {
            List<object?> items = RequireList(args[0], at);
            double start = Number(args[1], at);
            double end = Number(args[2], at);
            // Bounds must be whole numbers, and end is exclusive. Example: slice([a,b,c,d], 1, 3)
            // yields [b,c]; start equal to end yields an empty list, and 2.5 or end 5 on four
            // items fails.
            if (!SafeInteger(start) || !SafeInteger(end) || start < 0 || end < start || end > items.Count)
                throw Fail("TL2040", "list.slice() requires integer bounds 0 <= start <= end <= list length.", at);
            List<object?> slice = new((int)(end - start));
            for (int index = (int)start; index < (int)end; index++) {
                interpreter.Tick(at);
                slice.Add(items[index]);
            }
            return slice;
        }

        internal object? Split(IReadOnlyList<object?> args, SourceSpan at) {
            string text = RequireText(args[0], at);
            string separator = RequireText(args[1], at);
            // An empty separator would always be found at start, so start would never advance and
            // the loop would not end.
            if (separator.Length == 0) throw Fail("TL2080", "text.split() requires a nonempty separator.", at);
            List<object?> parts = new();
            int start = 0;
            while (true) {
                interpreter.Tick(at);
                int found = text.IndexOf(separator, start, StringComparison.Ordinal);
                CheckListLength(parts.Count + 1L, at);
                // Text between separators is kept even when empty. Example: split("a,,b", ",")
                // gives ["a","","b"], a trailing separator adds a final "", and splitting "" gives
                // [""].
                parts.Add(found >= 0 ? text[start..found] : text[start..]);
                if (found < 0) return parts;
                start = found + separator.Length;
            }
        }

        internal object? Join(IReadOnlyList<object?> args, SourceSpan at) {
            List<object?> items = RequireList(args[0], at);
            string separator = RequireText(args[1], at);
            StringBuilder builder = new();
            for (int index = 0; index < items.Count; index++) {
                interpreter.Tick(at);
                string part = RequireText(items[index], at);
                // The separator counts only from the second item on. The check comes before both
                // appends, so the builder never passes the text limit; a non-text item fails the
                // whole join.
                CheckTextLength((long)builder.Length + part.Length + (index == 0 ? 0 : separator.Length), at);
                if (index != 0) builder.Append(separator);
                builder.Append(part);
            }
            return builder.ToString();
        }
    }

    sealed partial class DictionaryExports {
        /// <summary>
        /// Set up like ListTextExports, but every export registers with VmCallbackKind.None.
        /// </summary>
        public Dictionary<string, object?> exports = null!;
        public ModuleUnit unit = null!;
        public Interpreter interpreter = null!;

        internal void Add(string name, int count, Func<IReadOnlyList<object?>, SourceSpan, object?> body) {
            exports.Add(name, new Builtin(unit.Id + "." + name, count, count, body, VmCallbackKind.None));
        }

        internal object? FromPairs(IReadOnlyList<object?> args, SourceSpan at) {
            List<object?> pairs = RequireList(args[0], at);
            List<KeyValuePair<string, object?>> entries = new(pairs.Count);
            // Keys are compared ordinally, so "a" and "A" are distinct. A repeated key is an error
            // rather than a later value winning.
            HashSet<string> keys = new(StringComparer.Ordinal);
            foreach (object? item in pairs) {
                interpreter.Tick(at);
                List<object?> pair = RequireList(item, at);
                // Each element must itself be a two-item list of text key and value; any other
                // length fails.
                if (pair.Count != 2) throw Fail("TL2080", "dict.from_pairs() expects lists containing exactly a key and value.", at);
                string key = RequireText(pair[0], at);
                if (!keys.Add(key)) throw Fail("TL2080", "dict.from_pairs() cannot contain duplicate keys.", at);
                entries.Add(new KeyValuePair<string, object?>(key, pair[1]));
            }
            return new DictionaryValue(entries);
        }

        internal object? Set(IReadOnlyList<object?> args, SourceSpan at) {
            DictionaryValue dictionary = RequireDictionary(args[0], at);
            string key = RequireText(args[1], at);
            // Whether the key exists decides the size: replacing keeps the count and the key's
            // position, while a new key is appended last. Example: set({a:1,b:2}, "a", 9) gives
            // {a:9,b:2}, and set(..., "c", 3) gives {a:1,b:2,c:3}.
            bool exists = dictionary.TryGet(key, out _);
            CheckListLength((long)dictionary.Entries.Count + (exists ? 0 : 1), at);
            List<KeyValuePair<string, object?>> entries = new(dictionary.Entries.Count + (exists ? 0 : 1));
            foreach (KeyValuePair<string, object?> entry in dictionary.Entries) {
                interpreter.Tick(at);
                entries.Add(entry.Key == key ? new KeyValuePair<string, object?>(key, args[2]) : entry);
            }
            if (!exists) {
                interpreter.Tick(at);
                entries.Add(new KeyValuePair<string, object?>(key, args[2]));
            }
            return new DictionaryValue(entries);
        }

        internal object? Remove(IReadOnlyList<object?> args, SourceSpan at) {
            DictionaryValue dictionary = RequireDictionary(args[0], at);
            string key = RequireText(args[1], at);
            // Removing an absent key is not an error; it returns a new dictionary with the same
            // entries in the same order.
            List<KeyValuePair<string, object?>> entries = new(dictionary.Entries.Count);
            foreach (KeyValuePair<string, object?> entry in dictionary.Entries) {
                interpreter.Tick(at);
                if (entry.Key != key) entries.Add(entry);
            }
            return new DictionaryValue(entries);
        }

        internal object? Keys(IReadOnlyList<object?> args, SourceSpan at) {
            DictionaryValue dictionary = RequireDictionary(args[0], at);
            // Keys come back in the dictionary's entry order, one Tick per entry.
            List<object?> keys = new(dictionary.Entries.Count);
            foreach (KeyValuePair<string, object?> entry in dictionary.Entries) {
                interpreter.Tick(at);
                keys.Add(entry.Key);
            }
            return keys;
        }
    }
}
