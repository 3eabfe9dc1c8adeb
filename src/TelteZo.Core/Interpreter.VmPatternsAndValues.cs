/*
 * Matches runtime values against compiled pattern plans, collecting captures and, when asked, a
 * mismatch whose path is rooted at "$". It then defines the captured names in a VM frame, but only
 * after CheckVmNew has run for every slot. It also checks values against type annotations
 * recursively and emits IL that loads interpreter arguments and calls static Jit helpers found by
 * reflection. Finally it declares the runtime value types: ordered dictionaries and records,
 * modules, scope chains of cells, background tasks and builtins. Pattern matching and annotation
 * checks both call Tick on each step and stop at a nesting depth of 128 by throwing coded
 * failures.
 */
namespace TelteZo.Core;

public sealed partial class Interpreter
{
    /// <summary>
    /// Pairs a value with a key; being a record, two items are equal only when both members are
    /// equal.
    /// </summary>
    private sealed record SortItem(object? Value, object? Key);

    /// <summary>
    /// Walks the plan recursively by node index, appending every capture to the shared list in
    /// match order. Entries added before a later failure stay in the list. When names is non-null,
    /// binding names, record labels and dictionary keys are validated as they are visited; when
    /// null, those checks are skipped. The mismatch is filled only when reportMismatch is set, and
    /// a nested mismatch reaches the caller through the out parameter of each recursive call.
    /// </summary>
    private bool MatchVmPattern(
        BytecodePatternPlan plan,
        int index,
        object? value,
        List<(int Slot, string Name, object? Value, SourceSpan Span)> captures,
        HashSet<string>? names,
        bool reportMismatch,
        out PatternMismatch? mismatch,
        int depth = 0)
    {
        var node = plan.ReadNode(index);
        // The depth check runs before the node is interpreted, and a DepthLimit node then throws
        // the same limit message whatever the current depth is.
        CheckPatternDepth(depth, node.Span);
        if (node.Op == BytecodePatternOp.DepthLimit)
        {
            throw Fail("TL2092", $"Pattern nesting limit exceeded ({MaxPatternDepth}).", node.Span);
        }

        Tick(node.Span);
        // The out parameter must be assigned before any return; every branch that matches leaves
        // it null.
        mismatch = null;
        switch (node.Op)
        {
            case BytecodePatternOp.Wildcard:
                return true;
            case BytecodePatternOp.Capture:
                // A capture always matches and binds the whole value, whatever its type.
                if (names is not null) ValidateVmCapture(node, names);
                captures.Add((node.Slot, node.Name!, value, node.Span));
                return true;
            case BytecodePatternOp.Literal:
                if (node.Literal is string text) CheckTextLength(text.Length, node.Span);
                // Only none, strings, booleans and finite doubles are accepted as literals, so a
                // NaN or infinity literal throws TL2060 instead of silently failing to match.
                if (node.Literal is not null and not string and not bool and not double
                    || node.Literal is double finite && !double.IsFinite(finite))
                    throw Fail("TL2060", "A literal pattern must be a finite number, string, boolean, or none.", node.Span);
                return Equal(value, node.Literal);
            case BytecodePatternOp.InvalidLiteral:
                throw Fail("TL2060", "A literal pattern must be a finite number, string, boolean, or none.", node.Span);
            case BytecodePatternOp.Record:
            {
                if (value is not RecordValue record)
                {
                    if (reportMismatch)
                        mismatch = new PatternMismatch(
                            VmPatternPath(plan, index),
                            $"expected a record, received {TypeName(value)}.",
                            node.Span);
                    return false;
                }
                // A fresh label set per record node rejects a label repeated within one record
                // while allowing the same label in sibling or nested records.
                var fieldNames = names is null
                    ? null
                    : new HashSet<string>(StringComparer.Ordinal);
                foreach (var pattern in node.FieldSpan)
                {
                    Tick(pattern.Span);
                    if (fieldNames is not null) ValidateVmPatternField(pattern, fieldNames);
                    if (!record.TryGet(pattern.Name, out var actual))
                    {
                        // The mismatch path extends this node's path with ".name", so a missing
                        // field "a" on the root record reports "$.a".
                        if (reportMismatch)
                            mismatch = new PatternMismatch(
                                VmPatternPath(plan, index) + "." + pattern.Name,
                                "expected field '" + pattern.Name + "', received a record without that field.",
                                pattern.Span);
                        return false;
                    }

                    // The loop stops at the first failing field, so later fields are neither
                    // checked nor captured.
                    if (!MatchVmPattern(plan, pattern.Child, actual, captures, names,
                            reportMismatch, out mismatch, depth + 1)) return false;
                }

                return true;
            }
            case BytecodePatternOp.Dictionary:
            {
                if (value is not DictionaryValue dictionary)
                {
                    if (reportMismatch)
                        mismatch = new PatternMismatch(
                            VmPatternPath(plan, index),
                            $"expected a dictionary, received {TypeName(value)}.",
                            node.Span);
                    return false;
                }
                var keys = names is null
                    ? null
                    : new HashSet<string>(StringComparer.Ordinal);
                foreach (var pattern in node.FieldSpan)
                {
                    Tick(pattern.Span);
                    // Key length is checked on every match, even when names is null and duplicate
                    // keys go unchecked.
                    CheckTextLength(pattern.Name.Length, pattern.Span);
                    if (keys is not null && !keys.Add(pattern.Name))
                        throw Fail("TL2060", "Duplicate dictionary pattern key '" + pattern.Name + "'.", pattern.Span);
                    if (!dictionary.TryGet(pattern.Name, out var actual))
                    {
                        if (reportMismatch)
                            mismatch = new PatternMismatch(
                                VmPatternPath(plan, index) + "[" + FormatDictionaryKey(pattern.Name, pattern.Span) + "]",
                                $"expected key {FormatDictionaryKey(pattern.Name, pattern.Span)}, received a dictionary without that key.",
                                pattern.Span);
                        return false;
                    }

                    if (!MatchVmPattern(plan, pattern.Child, actual, captures, names,
                            reportMismatch, out mismatch, depth + 1)) return false;
                }

                return true;
            }
            case BytecodePatternOp.List:
            {
                // A rest capture node without AllowRest is a malformed plan and throws before the
                // value is even inspected.
                if (node.RestChild != -1 && !node.AllowRest)
                    throw Fail("TL2060", "A list rest capture requires a rest marker.", node.Span);
                if (value is not List<object?> list)
                {
                    if (reportMismatch)
                        mismatch = new PatternMismatch(
                            VmPatternPath(plan, index),
                            $"expected a list, received {TypeName(value)}.",
                            node.Span);
                    return false;
                }
                // With a rest marker the list only needs at least as many items as there are
                // positional children: two children accept a list of 5. Without it, the count must
                // be exactly 2.
                if (node.AllowRest ? list.Count < node.Children.Count : list.Count != node.Children.Count)
                {
                    if (reportMismatch)
                        mismatch = new PatternMismatch(
                            VmPatternPath(plan, index),
                            "expected a list with "
                            + (node.AllowRest ? "at least " : "exactly ")
                            + node.Children.Count
                            + " item(s), received a list with " + list.Count + " item(s).",
                            node.Span);
                    return false;
                }
                // Positional children are matched first, by position, against the list's leading
                // items.
                for (var child = 0; child < node.Children.Count; child++)
                {
                    if (!MatchVmPattern(plan, node.ChildSpan[child], list[child], captures, names,
                            reportMismatch, out mismatch, depth + 1)) return false;
                }

                if (node.RestChild != -1)
                {
                    // The rest node is not dispatched through MatchVmPattern, so its depth check,
                    // Tick and binding validation are repeated here by hand.
                    var rest = plan.ReadNode(node.RestChild);
                    CheckPatternDepth(depth + 1, rest.Span);
                    Tick(rest.Span);
                    if (names is not null) ValidateVmCapture(rest, names);
                    // For two positional children and a list of 5, the remainder holds items 2 to
                    // 4, three items, which is what CheckListLength is given.
                    CheckListLength(list.Count - node.Children.Count, rest.Span);
                    // The remainder is a new list, so the capture does not share storage with the
                    // matched list.
                    var remainder = new List<object?>();
                    for (var position = node.Children.Count;
                         position < list.Count;
                         position++)
                    {
                        Tick(rest.Span);
                        remainder.Add(list[position]);
                    }
                    captures.Add((rest.Slot, rest.Name!, remainder, rest.Span));
                }

                return true;
            }
            case BytecodePatternOp.Alternative:
            {
                // The first child that matches wins and its captures stand. If none matches,
                // mismatch holds whatever the last child left, and captures from earlier failed
                // children remain in the list.
                if (node.Children.Count < 2)
                    throw Fail("TL2060", "An alternative pattern requires at least two literals.", node.Span);
                foreach (var child in node.ChildSpan)
                {
                    if (MatchVmPattern(plan, child, value, captures, names,
                            reportMismatch, out mismatch, depth + 1)) return true;
                }

                return false;
            }
            default:
                throw Fail("TL2060", "Unsupported match pattern.", node.Span);
        }
    }

    /// <summary>
    /// Follows parent links from index until a node with a negative parent, pushing each non-root
    /// node so the path is rebuilt from root to leaf. Record parents add ".label", dictionary
    /// parents add "[key]" and list parents add "[position]", while other parents add nothing. For
    /// example, the second item of a list held in field "a" of the root record gives "$.a[1]".
    /// </summary>
    private static string VmPatternPath(BytecodePatternPlan plan, int index)
    {
        var chain = new Stack<int>();
        // The root node itself is never pushed; it is represented by the leading "$".
        for (var parent = index; plan.ReadParent(parent) >= 0; parent = plan.ReadParent(parent))
            chain.Push(parent);
        var path = new System.Text.StringBuilder("$");
        while (chain.TryPop(out var child))
        {
            var parent = plan.ReadNode(plan.ReadParent(child));
            if (parent.Op == BytecodePatternOp.Record)
            {
                foreach (var field in parent.FieldSpan)
                {
                    if (field.Child != child) continue;
                    path.Append('.').Append(field.Name);
                    break;
                }
            }
            else if (parent.Op == BytecodePatternOp.Dictionary)
            {
                foreach (var field in parent.FieldSpan)
                {
                    if (field.Child != child) continue;
                    path.Append('[').Append(FormatDictionaryKey(field.Name, field.Span)).Append(']');
                    break;
                }
            }
            else if (parent.Op == BytecodePatternOp.List)
            {
                for (var item = 0; item < parent.Children.Count; item++)
                {
                    if (parent.ChildSpan[item] != child) continue;
                    path.Append('[').Append(item).Append(']');
                    break;
                }
            }
        }

        return path.ToString();
    }

    /// <summary>
    /// The names set is shared across the whole pattern, so the same binding used in two different
    /// branches of the pattern is rejected as a duplicate.
    /// </summary>
    private static void ValidateVmCapture(
        BytecodePatternNode node,
        HashSet<string> names)
    {
        if (node.Name is null || !Parser.IsPatternBindingName(node.Name))
            throw Fail("TL2060", "Invalid pattern binding '" + node.Name + "'.", node.Span);
        if (!names.Add(node.Name))
            throw Fail("TL2060", "Duplicate pattern binding '" + node.Name + "'.", node.Span);
    }

    /// <summary>
    /// Record labels must pass IsPatternIdentifier and be unique within the set passed in, which
    /// MatchVmPattern creates afresh for each record node.
    /// </summary>
    private static void ValidateVmPatternField(
        BytecodePatternField field,
        HashSet<string> names)
    {
        if (!IsPatternIdentifier(field.Name))
            throw Fail("TL2060", "Record pattern fields require identifier labels.", field.Span);
        if (!names.Add(field.Name))
            throw Fail("TL2060", "Duplicate record pattern field '" + field.Name + "'.", field.Span);
    }

    /// <summary>
    /// Runs CheckVmNew on every capture before defining any of them, so a failure in the first pass
    /// happens before any DefineVmLocal call has changed the frame.
    /// </summary>
    private void CommitVmCaptures(
        VmCodeFrame frame,
        List<(int Slot, string Name, object? Value, SourceSpan Span)> captures)
    {
        for (var index = 0; index < captures.Count; index++)
            CheckVmNew(frame, captures[index].Slot, captures[index].Span);
        for (var index = 0; index < captures.Count; index++)
            DefineVmLocal(
                frame,
                captures[index].Slot,
                captures[index].Value,
                captures[index].Span);
    }

    private static readonly object VmTrue = true;
    private static readonly object VmFalse = false;

    /// <summary>
    /// Ldc_I4 always uses the four-byte operand form, whatever the value.
    /// </summary>
    private static void EmitInt(int value, System.Reflection.Emit.ILGenerator il)
        => il.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, value);

    /// <summary>
    /// Pushes argument 0, argument 1 and the ip as an int32, in that order, for a following helper
    /// call to consume.
    /// </summary>
    private static void EmitBoundary(int ip, System.Reflection.Emit.ILGenerator il)
    {
        il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
        il.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
        EmitInt(ip, il);
    }

    /// <summary>
    /// Maps a helper name to the static non-public Interpreter method of the same name and emits a
    /// direct call to it. An unknown name throws InvalidOperationException while the IL is being
    /// emitted, not when it runs.
    /// </summary>
    private static void EmitHelper(string name, System.Reflection.Emit.ILGenerator il)
    {
        var method = name switch
        {
            "JitTick" => typeof(Interpreter).GetMethod(nameof(JitTick),
                System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.NonPublic),
            "JitEnter" => typeof(Interpreter).GetMethod(nameof(JitEnter),
                System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.NonPublic),
            "JitLeave" => typeof(Interpreter).GetMethod(nameof(JitLeave),
                System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.NonPublic),
            "JitLeaf" => typeof(Interpreter).GetMethod(nameof(JitLeaf),
                System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.NonPublic),
            "JitConstant" => typeof(Interpreter).GetMethod(nameof(JitConstant),
                System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.NonPublic),
            "JitBinary" => typeof(Interpreter).GetMethod(nameof(JitBinary),
                System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.NonPublic),
            "JitUnary" => typeof(Interpreter).GetMethod(nameof(JitUnary),
                System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.NonPublic),
            "JitBoolean" => typeof(Interpreter).GetMethod(nameof(JitBoolean),
                System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.NonPublic),
            _ => throw new InvalidOperationException("Unknown managed IL helper."),
        };
        il.Emit(System.Reflection.Emit.OpCodes.Call, method!);
    }

    /// <summary>
    /// "any" accepts every value, and null is accepted when the annotation is nullable or named
    /// "none". Any other name not in the switch fails, so a non-null value checked against "none"
    /// throws TL2140. Lists and dictionaries are then checked item by item against type.Element,
    /// extending the path. For example, [1, "x"] against a list of number fails at path + "[1]".
    /// </summary>
    private void CheckAnnotatedValue(
        object? value,
        TypeAnnotation type,
        string path,
        int depth,
        SourceSpan at)
    {
        Tick(at);
        // Depth grows by one for each nested list or dictionary level, so more than 128 levels
        // throw TL2092 before any type test is made.
        if (depth > 128)
            throw Fail(
                "TL2092",
                "Annotated value nesting limit exceeded (128).",
                at);
        if (type.Name == "any" || (value is null && (type.Nullable || type.Name == "none")))
            return;
        var valid = type.Name switch
        {
            "number" => value is double number && double.IsFinite(number),
            "string" => value is string,
            "bool" => value is bool,
            "list" => value is List<object?>,
            "dict" => value is DictionaryValue,
            _ => false,
        };
        if (!valid)
            throw Fail(
                "TL2140",
                $"Type check failed at {path}: expected {type}, received {TypeName(value)}.",
                at);
        if (value is List<object?> list)
        {
            CheckListLength(list.Count, at);
            for (var index = 0; index < list.Count; index++)
                CheckAnnotatedValue(list[index], type.Element!, path + "[" + index + "]", depth + 1, at);
        }
        else if (value is DictionaryValue dictionary)
        {
            // A dictionary's entry count goes through the same length limit as a list's item
            // count.
            CheckListLength(dictionary.Entries.Count, at);
            foreach (var entry in dictionary.Entries)
                CheckAnnotatedValue(
                    entry.Value,
                    type.Element!,
                    path + "[" + FormatDictionaryKey(entry.Key, at) + "]",
                    depth + 1,
                    at);
        }
    }
    /// <summary>
    /// Holds either a VmClosure with its arguments or a native delegate that takes a cancellation
    /// token. Its Running, Completed, Result and Failure properties are mutable state written
    /// outside this class.
    /// </summary>
    private sealed class VmTask
    {
        public VmTask(
            Interpreter owner,
            VmClosure? function,
            IReadOnlyList<object?> arguments,
            Func<System.Threading.CancellationToken, System.Threading.Tasks.ValueTask<object?>>? native = null)
        {
            Owner = owner;
            Function = function;
            Arguments = arguments;
            Native = native;
        }

        public Interpreter Owner { get; }
        public VmClosure? Function { get; }
        public IReadOnlyList<object?> Arguments { get; }
        public Func<System.Threading.CancellationToken, System.Threading.Tasks.ValueTask<object?>>? Native { get; }
        public bool Running { get; set; }
        public bool Completed { get; set; }
        public object? Result { get; set; }
        public TeltezoException? Failure { get; set; }
    }

    /// <summary>
    /// Keeps entries in the order given for iteration and an ordinal-keyed map for lookup. The
    /// input is copied into an array first, so later changes to the source sequence are not seen. A
    /// repeated key makes Dictionary.Add throw ArgumentException during construction.
    /// </summary>
    private sealed class DictionaryValue
    {
        private readonly Dictionary<string, object?> lookup;

        public IReadOnlyList<KeyValuePair<string, object?>> Entries { get; }

        public DictionaryValue(IEnumerable<KeyValuePair<string, object?>> entries)
        {
            var array = entries.ToArray();
            Entries = Array.AsReadOnly(array);
            lookup = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var entry in array) lookup.Add(entry.Key, entry.Value);
        }

        public bool TryGet(string key, out object? value) => lookup.TryGetValue(key, out value);
    }

    private sealed class ModuleValue
    {
        private readonly Dictionary<string, object?> exports;

        public string Name { get; }
        /// <summary>
        /// The name is the full unit id for standard-library and native paths, and otherwise only
        /// the file-name part of the id.
        /// </summary>
        public ModuleUnit Unit { get; }

        public ModuleValue(ModuleUnit unit, IEnumerable<KeyValuePair<string, object?>> values)
        {
            Unit = unit;
            Name = StandardLibrary.IsStandardPath(unit.Id)
                || RuntimeHost.IsNativePath(unit.Id)
                ? unit.Id
                : Path.GetFileName(unit.Id);
            // The Dictionary constructor throws ArgumentException if two exports share a name
            // under ordinal comparison.
            exports = new Dictionary<string, object?>(values, StringComparer.Ordinal);
        }

        public bool TryGet(string name, out object? value) => exports.TryGetValue(name, out value);
    }
    /// <summary>
    /// Same layout as DictionaryValue: fields keep their given order for iteration and are looked
    /// up ordinally, and a repeated field name throws during construction.
    /// </summary>
    private sealed class RecordValue
    {
        private readonly Dictionary<string, object?> lookup;

        public IReadOnlyList<KeyValuePair<string, object?>> Fields { get; }

        public RecordValue(IEnumerable<KeyValuePair<string, object?>> fields)
        {
            var array = fields.ToArray();
            Fields = Array.AsReadOnly(array);
            lookup = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var field in array) lookup.Add(field.Key, field.Value);
        }

        public bool TryGet(string name, out object? value) => lookup.TryGetValue(name, out value);
    }

    /// <summary>
    /// IsConstant is fixed when the cell is created, while Annotation is assigned separately after
    /// creation.
    /// </summary>
    private sealed class Cell
    {
        public Cell(object? value, bool isConstant = false)
        {
            Value = value;
            IsConstant = isConstant;
        }

        public object? Value { get; set; }
        public bool IsConstant { get; }
        public TypeAnnotation? Annotation { get; set; }
    }

    /// <summary>
    /// A chain of binding tables. Lookups go from the innermost scope outward, so an inner binding
    /// shadows an outer one of the same name.
    /// </summary>
    private sealed class Scope
    {
        private readonly Scope? parentScope;
        private readonly Dictionary<string, Cell> cells;

        public Scope(Scope? parent)
        {
            parentScope = parent;
            cells = new Dictionary<string, Cell>(StringComparer.Ordinal);
        }

        public IEnumerable<string> BindingNames => cells.Keys;

        /// <summary>
        /// Only this scope is checked, so redeclaring a name that exists in an outer scope is
        /// allowed and shadows it.
        /// </summary>
        public void EnsureNew(string name, SourceSpan at)
        {
            if (cells.ContainsKey(name))
                throw Fail("TL2022", $"'{name}' is already declared in this scope.", at);
        }

        public Cell Define(string name, object? value, bool isConstant, SourceSpan at)
        {
            EnsureNew(name, at);
            var cell = new Cell(value, isConstant);
            cells.Add(name, cell);
            return cell;
        }

        public Cell Find(string name, SourceSpan at)
        {
            for (var scope = this; scope is not null; scope = scope.parentScope)
                if (scope.cells.TryGetValue(name, out var cell)) return cell;
            // Reaching past the outermost scope without a hit throws TL2020.
            throw Fail("TL2020", $"Unknown name '{name}'.", at);
        }

        /// <summary>
        /// Copies every level of the chain, outermost first, into new Scope objects but shares the
        /// same Cell instances. New bindings later added to the original scopes do not appear in
        /// the snapshot, while changes to an existing cell's Value are seen by both.
        /// </summary>
        public Scope Snapshot()
        {
            var ancestry = new Stack<Scope>();
            for (var scope = this; scope is not null; scope = scope.parentScope)
                ancestry.Push(scope);

            Scope? parent = null;
            while (ancestry.TryPop(out var ancestor))
            {
                var copy = new Scope(parent);
                foreach (var binding in ancestor.cells)
                    copy.cells.Add(binding.Key, binding.Value);
                parent = copy;
            }

            // The chain always contains at least this scope, so parent is non-null after the loop.
            return parent!;
        }

        /// <summary>
        /// Describes only this scope's own bindings, leaving out "purr", "ears", "len" and
        /// "assert". A module unit is reported only for constant cells whose value is a
        /// ModuleValue.
        /// </summary>
        public IReadOnlyDictionary<string, ReplBinding> DescribeBindings() =>
            cells.Where(pair => pair.Key is not
            (
                "purr" or "ears" or "len" or "assert"
            )).ToDictionary(
                pair => pair.Key,
                pair => new ReplBinding(
                    pair.Value.IsConstant,
                    pair.Value.IsConstant ? (pair.Value.Value as ModuleValue)?.Unit : null),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Body receives the argument list and the call span. IsAsync sits outside the positional
    /// members, so it is set with an initializer, and like them it takes part in record equality.
    /// </summary>
    private sealed record Builtin(
        string Name,
        int Min,
        int? Max,
        Func<IReadOnlyList<object?>, SourceSpan, object?> Body,
        VmCallbackKind CallbackKind = VmCallbackKind.None)
    {
        public bool IsAsync { get; init; }
    }
}
