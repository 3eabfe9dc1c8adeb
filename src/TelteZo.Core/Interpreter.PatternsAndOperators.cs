/*
 * Converts host return values into script values, matches and destructures patterns, runs
 * interactive submissions with module loading, applies unary and binary operators, reads and
 * updates record fields, builds debugger frame views and checks cancellation, all as parts of the
 * Interpreter class. Several fields are shared state: the per-run counters steps, callDepth and
 * evaluationDepth; the session's replScope and moduleValues; and currentModule, topLevelScope and
 * executionCancellation. ExecuteSubmissionCore and InstanceOperation set those last three for a
 * run and clear them in finally. Pattern code works in two phases: TryMatchPattern collects
 * captures without touching any scope, and CommitCaptures defines them only after the whole
 * pattern has matched. Errors are raised through Fail with a TL code and a source span.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace TelteZo.Core;

/// <summary>Evaluates a resolved TelteZo Core AST with explicit step/depth limits.</summary>
public sealed partial class Interpreter
{
    /// <summary>
    /// Converts a host value into a script value by recursion. Null, booleans, finite doubles and
    /// strings pass through. NativeDictionary becomes DictionaryValue in OrderedEntries order,
    /// other string-keyed dictionaries become RecordValue, and read-only lists become
    /// List&lt;object?&gt;. active holds only the containers on the current recursion path and each
    /// is removed again in finally. So one container may appear twice as siblings, but a container
    /// reached from inside itself is rejected. nodes is shared by ref across the whole walk. Other
    /// CLR types, including int, fall to default, so a host must return 3.0 rather than 3.
    /// </summary>
    private object ImportNativeValue(object? value, SourceSpan at, int depth, ref int nodes, HashSet<object> active)
    {
        CountNativeNode(at, depth, ref nodes);
        // Cases are tried in order, so a NativeDictionary is caught before the general dictionary
        // and list cases.
        switch (value)
        {
            case null:
            case bool:
                return value!;
            case double number when double.IsFinite(number):
                return number;
            // Reached only by NaN or an infinity, since finite doubles were taken by the case
            // above.
            case double:
                throw Fail("TL2082", "Native functions must return finite numbers.", at);
            case string text:
                CheckTextLength(text.Length, at);
                return text;
            case NativeDictionary dictionary:
                // Size limits are checked before any child is converted, so an oversized container
                // fails without walking its entries.
                CheckListLength(dictionary.Entries.Count, at);
                if (!active.Add(dictionary)) throw Fail("TL2082", "Native values cannot contain cycles.", at);
                try
                {
                    var entries = new List<KeyValuePair<string, object>>(dictionary.Entries.Count);
                    foreach (var entry in dictionary.OrderedEntries)
                    {
                        CheckTextLength(entry.Key.Length, at);
                        entries.Add(new(entry.Key, ImportNativeValue(entry.Value, at, depth + 1, ref nodes, active)));
                    }
                    return new DictionaryValue(entries);
                }
                finally { active.Remove(dictionary); }
            case IReadOnlyDictionary<string, object?> fields:
                CheckListLength(fields.Count, at);
                if (!active.Add(fields)) throw Fail("TL2082", "Native values cannot contain cycles.", at);
                try
                {
                    // With the ordinal comparer, field names that differ only by case stay
                    // distinct fields.
                    var result = new Dictionary<string, object?>(StringComparer.Ordinal);
                    foreach (var field in fields)
                    {
                        CheckTextLength(field.Key.Length, at);
                        if (!NativeValues.IsIdentifier(field.Key)) throw Fail("TL2082", "Native record fields must be TelteZo identifiers.", at);
                        // TryAdd fails on a key already added, giving the duplicate-field error
                        // instead of overwriting the earlier value.
                        if (!result.TryAdd(field.Key, ImportNativeValue(field.Value, at, depth + 1, ref nodes, active))) throw Fail("TL2082", "Native records cannot contain duplicate fields.", at);
                    }
                    return new RecordValue(result);
                }
                finally { active.Remove(fields); }
            case IReadOnlyList<object?> items:
                CheckListLength(items.Count, at);
                if (!active.Add(items)) throw Fail("TL2082", "Native values cannot contain cycles.", at);
                try
                {
                    var result = new List<object?>(items.Count);
                    foreach (var item in items) result.Add(ImportNativeValue(item, at, depth + 1, ref nodes, active));
                    return result;
                }
                finally { active.Remove(items); }
            default:
                throw Fail("TL2082", $"Unsupported native return type '{value!.GetType().Name}'. Use none, boolean, double, string, list, record, or NativeDictionary data.", at);
        }
    }

    /// <summary>
    /// Evaluates the subject once, then tries the arms in order. Each arm gets its own capture list
    /// and name set, so bindings from a failed arm never leak into the next. Captures are committed
    /// as constants into a child scope before the guard runs, which lets the guard read them. A
    /// false guard simply moves on to the next arm.
    /// </summary>
    private object? Match(MatchExpr expression, Scope scope)
    {
        object? subject = Evaluate(expression.Subject, scope);
        foreach (var arm in expression.Arms)
        {
            Tick(arm.Span);
            var captures = new List<PatternCapture>();
            // Passes a null path, so Mismatch returns null and no failure text is built; a failed
            // arm is not an error here.
            if (!TryMatchPattern(arm.Pattern, subject, captures, new HashSet<string>(StringComparer.Ordinal), null, out _)) continue;
            var armScope = new Scope(scope);
            CommitCaptures(captures, armScope, true);
            if (arm.Guard is not null && !Boolean(Evaluate(arm.Guard, armScope), arm.Guard.Span)) continue;
            return Evaluate(arm.Value, armScope);
        }
        // Reached when no arm matched, or when every matching arm's guard was false.
        throw Fail("TL2061", "No match arm accepted the value. End a match with an unguarded '_' arm.", expression.Span);
    }

    /// <summary>
    /// The top-level pattern must be a container; a bare name is an ordinary declaration. The
    /// pattern is validated against the scope before the value expression is evaluated, so a
    /// duplicate or already-defined name fails without running that expression.
    /// </summary>
    private void Destructure(DestructureStmt declaration, Scope scope)
    {
        if (declaration.Pattern is not RecordPattern and not ListPattern and not DictionaryPattern)
            throw Fail("TL2060", "A destructuring declaration requires a record, dictionary, or list pattern.", declaration.Pattern.Span);
        ValidateDeclarationPattern(declaration.Pattern, scope, new HashSet<string>(StringComparer.Ordinal));
        object? value = Evaluate(declaration.Value, scope);
        var captures = new List<PatternCapture>();
        // The root path '$' turns on mismatch reporting, so a failure names its location, for
        // example '$[1]' or '$.name'.
        if (!TryMatchPattern(declaration.Pattern, value, captures, new HashSet<string>(StringComparer.Ordinal), "$", out var mismatch))
            throw Fail("TL2062", "Destructuring failed at " + mismatch!.Path + ": " + mismatch.Detail, mismatch.Span);
        CommitCaptures(captures, scope, declaration.IsConstant);
    }
    /// <summary>
    /// All names go through EnsureNew before the first Define, so no capture is defined until every
    /// name has passed that check.
    /// </summary>
    private static void CommitCaptures(IReadOnlyList<PatternCapture> captures, Scope scope, bool isConstant)
    {
        foreach (var capture in captures) scope.EnsureNew(capture.Name, capture.Span);
        foreach (var capture in captures) scope.Define(capture.Name, capture.Value, isConstant, capture.Span);
    }

    /// <summary>
    /// Matches pattern against value without changing any scope. Bindings are appended to captures
    /// and their names to names. names is shared by the whole pattern, so a name bound twice
    /// anywhere is a duplicate. path is null for match arms and a root such as '$' for
    /// destructuring; only in the second case is mismatch filled with the failing path and reason.
    /// depth grows by one per nested pattern and is capped at 128.
    /// </summary>
    private bool TryMatchPattern(Pattern pattern, object? value, List<PatternCapture> captures, HashSet<string> names, string? path, out PatternMismatch? mismatch, int depth = 0)
    {
        CheckPatternDepth(depth, pattern.Span);
        // Every pattern node costs a step, so large patterns count against the step limit.
        Tick(pattern.Span);
        mismatch = null;
        switch (pattern)
        {
            case WildcardPattern:
                return true;
            case BindingPattern binding:
                ValidateCapture(binding, names);
                captures.Add(new(binding.Name, value, binding.Span));
                return true;
            case LiteralPattern literal:
                if (literal.Value is string matchText) CheckTextLength(matchText.Length, literal.Span);
                // Literal values are checked at match time; only none, strings, booleans and
                // finite doubles may be compared.
                if (literal.Value is not null and not string and not bool and not double ||
                    literal.Value is double matchNumber && !double.IsFinite(matchNumber))
                    throw Fail("TL2060", "A literal pattern must be a finite number, string, boolean, or none.", literal.Span);
                return Equal(value, literal.Value);
            case RecordPattern record:
            {
                if (value is not RecordValue actual) { mismatch = Mismatch(path, "expected a record, received " + TypeName(value) + ".", pattern.Span); return false; }
                // This set is kept per record pattern, so the same label may appear again in a
                // nested record.
                var fields = new HashSet<string>(StringComparer.Ordinal);
                foreach (var field in record.Fields)
                {
                    Tick(field.Span);
                    ValidatePatternField(field, fields);
                    string? fieldPath = path is null ? null : path + "." + field.Name;
                    // A missing field is a mismatch, not an error. Extra fields in the record are
                    // ignored, so {name} matches a record that has more fields.
                    if (!actual.TryGet(field.Name, out var found)) { mismatch = Mismatch(fieldPath, "expected field '" + field.Name + "', received a record without that field.", field.Span); return false; }
                    if (!TryMatchPattern(field.Pattern, found, captures, names, fieldPath, out mismatch, depth + 1)) return false;
                }
                return true;
            }
            case DictionaryPattern dictionary:
            {
                    if (value is not DictionaryValue actual) { mismatch = Mismatch(path, "expected a dictionary, received " + TypeName(value) + ".", pattern.Span); return false; }
                    var fields = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var field in dictionary.Fields)
                    {
                        Tick(field.Span);
                        ValidateDictionaryPatternField(field, fields);
                        // Dictionary paths put a formatted key in brackets, unlike the '.name'
                        // form used for records.
                        string? fieldPath = path is null ? null : path + "[" + FormatDictionaryKey(field.Name!, field.Span) + "]";
                        if (!actual.TryGet(field.Name!, out var found)) { mismatch = Mismatch(fieldPath, "expected key " + FormatDictionaryKey(field.Name!, field.Span) + ", received a dictionary without that key.", field.Span); return false; }
                        if (!TryMatchPattern(field.Pattern, found, captures, names, fieldPath, out mismatch, depth + 1)) return false;
                    }
                    return true;
                }
        case ListPattern list:
                {
                    // A rest capture without AllowRest is a malformed pattern, so it raises an
                    // error rather than a mismatch.
                    if (list.RestCapture is not null && !list.AllowRest) throw Fail("TL2060", "A list rest capture requires a rest marker.", pattern.Span);
                    if (value is not List<object?> actual) { mismatch = Mismatch(path, "expected a list, received " + TypeName(value) + ".", pattern.Span); return false; }
                    // With a rest marker the list needs at least as many items as there are fixed
                    // patterns; without one it needs exactly that many. For example, [a, b, ...]
                    // against a one-item list fails with 'at least 2 item(s)'.
                    if (list.AllowRest ? actual.Count < list.Items.Count : actual.Count != list.Items.Count) { mismatch = Mismatch(path, $"expected a list with {(list.AllowRest ? "at least " : "exactly ")}{list.Items.Count} item(s), received a list with {actual.Count} item(s).", pattern.Span); return false; }
                    // Fixed items match positions 0 to Items.Count-1 in order and stop at the
                    // first failure.
                    for (int index = 0; index < list.Items.Count; index++) if (!TryMatchPattern(list.Items[index], actual[index], captures, names, path is null ? null : path + "[" + index + "]", out mismatch, depth + 1)) return false;
                    if (list.RestCapture is not null)
                    {
                        CheckPatternDepth(depth + 1, list.RestCapture.Span);
                        Tick(list.RestCapture.Span);
                        ValidateCapture(list.RestCapture, names);
                        // Example: [a, ...rest] against a five-item list gives rest a new list
                        // holding the last four items, at one step per copied item.
                        CheckListLength(actual.Count - list.Items.Count, list.RestCapture.Span);
                        var remaining = new List<object?>();
                        for (int index = list.Items.Count; index < actual.Count; index++) { Tick(list.RestCapture.Span); remaining.Add(actual[index]); }
                        captures.Add(new(list.RestCapture.Name, remaining, list.RestCapture.Span));
                    }
                    return true;
                }
            case AlternativePattern alternative:
                // Alternatives are tried left to right with the same path, and the first success
                // wins.
                if (alternative.Alternatives.Count < 2) throw Fail("TL2060", "An alternative pattern requires at least two literals.", pattern.Span);
                foreach (var option in alternative.Alternatives)
                    if (TryMatchPattern(option, value, captures, names, path, out mismatch, depth + 1)) return true;
                return false;
            default:
                throw Fail("TL2060", "Unsupported match pattern.", pattern.Span);
        }
    }

    /// <summary>
    /// Walks a declaration pattern before any value exists. It applies the same name, label, depth
    /// and step rules as TryMatchPattern, and also requires each bound name to be new in the target
    /// scope. Literal and alternative patterns fall to the default error, since a declaration
    /// cannot test values.
    /// </summary>
    private void ValidateDeclarationPattern(Pattern pattern, Scope scope, HashSet<string> names, int depth = 0)
    {
        CheckPatternDepth(depth, pattern.Span);
        Tick(pattern.Span);
        switch (pattern)
        {
            case WildcardPattern:
                return;
            case BindingPattern binding:
                ValidateCapture(binding, names);
                scope.EnsureNew(binding.Name, binding.Span);
                return;
            case RecordPattern record:
            {
                var fields = new HashSet<string>(StringComparer.Ordinal);
                foreach (var field in record.Fields)
                {
                    Tick(field.Span);
                    ValidatePatternField(field, fields);
                    ValidateDeclarationPattern(field.Pattern, scope, names, depth + 1);
                }
                return;
            }
            case ListPattern list:
            {
                if (list.RestCapture is not null && !list.AllowRest) throw Fail("TL2060", "A list rest capture requires a rest marker.", pattern.Span);
                foreach (var item in list.Items) ValidateDeclarationPattern(item, scope, names, depth + 1);
                if (list.RestCapture is not null) ValidateDeclarationPattern(list.RestCapture, scope, names, depth + 1);
                return;
            }
            case DictionaryPattern dictionary:
            {
                var fields = new HashSet<string>(StringComparer.Ordinal);
                foreach (var field in dictionary.Fields)
                {
                    Tick(field.Span);
                    ValidateDictionaryPatternField(field, fields);
                    ValidateDeclarationPattern(field.Pattern, scope, names, depth + 1);
                }
                return;
            }
            default:
                throw Fail("TL2060", "Declaration patterns allow only names, '_', records, and lists; use 'match' for literal tests.", pattern.Span);
        }
    }
    /// <summary>
    /// Rejects a binding name that Parser.IsPatternBindingName refuses, and any name already bound
    /// elsewhere in the same pattern.
    /// </summary>
    private static void ValidateCapture(BindingPattern binding, HashSet<string> names)
    {
        if (!Parser.IsPatternBindingName(binding.Name)) throw Fail("TL2060", "Invalid pattern binding '" + binding.Name + "'.", binding.Span);
        if (!names.Add(binding.Name)) throw Fail("TL2060", "Duplicate pattern binding '" + binding.Name + "'.", binding.Span);
    }
    private static void ValidatePatternField(PatternField field, HashSet<string> names)
    {
        if (!IsPatternIdentifier(field.Name)) throw Fail("TL2060", "Record pattern fields require identifier labels.", field.Span);
        if (!names.Add(field.Name)) throw Fail("TL2060", "Duplicate record pattern field '" + field.Name + "'.", field.Span);
    }
    private static void ValidateDictionaryPatternField(PatternField field, HashSet<string> names)
    {
        // Dictionary keys need not be identifiers, unlike record labels; a null Name is rejected
        // as a non-string key.
        if (field.Name is null) throw Fail("TL2060", "Dictionary pattern keys require strings.", field.Span);
        CheckTextLength(field.Name.Length, field.Span);
        if (!names.Add(field.Name)) throw Fail("TL2060", "Duplicate dictionary pattern key '" + field.Name + "'.", field.Span);
    }
    /// <summary>
    /// The first character must be a Unicode letter or '_', and the rest letters, digits or '_'. So
    /// '_x1' passes, while '1x' and the empty string fail.
    /// </summary>
    private static bool IsPatternIdentifier(string name) => !string.IsNullOrEmpty(name) && (char.IsLetter(name[0]) || name[0] == '_') && name.All(c => char.IsLetterOrDigit(c) || c == '_');
    /// <summary>
    /// A null path means the caller wants no detail, so no mismatch object is built.
    /// </summary>
    private static PatternMismatch? Mismatch(string? path, string detail, SourceSpan span) => path is null ? null : new(path, detail, span);
    private static void CheckPatternDepth(int depth, SourceSpan span) { if (depth > MaxPatternDepth) throw Fail("TL2092", "Pattern nesting limit exceeded (128).", span); }

    /// <summary>
    /// Before the first submission there is no replScope, so an empty dictionary is returned.
    /// </summary>
    internal IReadOnlyDictionary<string, ReplBinding> ReplBindings => replScope?.DescribeBindings() ?? new Dictionary<string, ReplBinding>();

    /// <summary>
    /// Refuses to reset while a run is in progress.
    /// </summary>
    internal void ResetSession()
    {
        if (executing) throw new InvalidOperationException("Cannot reset a session during execution.");
        Reset();
    }

    internal object? ExecuteSubmission(ModuleProgram program) => GuardExecution(() => ExecuteSubmissionCore(program));

    /// <summary>
    /// Each submission restarts the step and depth counters. The REPL scope and module cache are
    /// created only on the first submission, so later submissions see earlier bindings and reuse
    /// modules already loaded. Imported modules are loaded in program.Modules order, and then the
    /// entry script runs in replScope.
    /// </summary>
    private object? ExecuteSubmissionCore(ModuleProgram program)
    {
        steps = 0;
        callDepth = 0;
        evaluationDepth = 0;
        if (replScope is null)
        {
            moduleValues = new Dictionary<string, ModuleValue>(program.Comparer);
            replScope = new Scope(null);
            AddBuiltins(replScope, program.Entry.Script.Span);
        }
        try
        {
            foreach (var module in program.Modules)
            {
                // The entry runs last, below. Modules already in moduleValues from an earlier
                // submission are not run again.
                if (ReferenceEquals(module, program.Entry) || moduleValues.ContainsKey(module.Id)) continue;
                currentModule = module;
                Tick(module.Script.Span);
                // Standard library ids are checked first, then host modules and native paths;
                // anything else is run as a script.
                if (StandardLibrary.TryGetExports(module.Id, out _))
                {
                    moduleValues.Add(module.Id, CreateStandardModule(module));
                }
                else if (host.TryGetModule(module.Id, out _) || RuntimeHost.IsNativePath(module.Id))
                {
                    moduleValues.Add(module.Id, CreateNativeModule(module));
                }
                else
                {
                    // A script module gets a fresh top-level scope with its own builtins, so it
                    // cannot see REPL bindings.
                    topLevelScope = new Scope(null);
                    AddBuiltins(topLevelScope, module.Script.Span);
                    RunScript(module.Script, topLevelScope);
                    var exports = new Dictionary<string, object?>(StringComparer.Ordinal);
                    foreach (var name in module.Exports)
                    {
                        Tick(module.Script.Span);
                        var cell = topLevelScope.Find(name, module.Script.Span);
                        // Only constant bindings may be exported; a mutable top-level variable
                        // named in Exports fails with TL2070.
                        if (!cell.IsConstant) throw Fail("TL2070", "Export '" + name + "' must be fixed.", module.Script.Span);
                        exports.Add(name, cell.Value);
                    }
                    moduleValues.Add(module.Id, new ModuleValue(module, exports));
                }
            }
            currentModule = program.Entry;
            // topLevelScope points at the REPL scope while the entry runs, and the finally block
            // clears it again.
            topLevelScope = replScope;
            return RunScript(program.Entry.Script, replScope);
        }
        catch (TeltezoException exception)
        {
            // An exception that already carries an import stack is left alone. Otherwise the trace
            // comes from the module whose Id equals the failing span's file, searched first in
            // this program and then among units cached by earlier submissions.
            if (exception.ImportStack.Count == 0)
            {
                var failing = program.Modules.FirstOrDefault(module => module.Id == exception.Span.File)
                    ?? moduleValues.Values.Select(value => value.Unit).FirstOrDefault(module => module.Id == exception.Span.File);
                if (failing is not null) exception.ImportStack.AddRange(failing.ImportTrace);
            }
            // throw; rethrows the same exception and keeps its original stack trace.
            throw;
        }
        finally
        {
            currentModule = null;
            topLevelScope = null;
        }
    }

    /// <summary>
    /// '+' returns Number's result unchanged, so its only effect is the numeric conversion.
    /// </summary>
    private static object UnaryValue(string operation, object? value, SourceSpan at) => operation switch
    {
        "not" => !Boolean(value, at),
        "-" => -Number(value, at),
        "+" => Number(value, at),
        _ => throw Fail("TL2010", "Unknown unary operator '" + operation + "'.", at)
    };

    private static object BinaryValue(string operation, object? left, object? right, SourceSpan at, SourceSpan leftAt, SourceSpan rightAt)
    {
        // Equality is checked before any conversion, so == and != work on values of any type.
        if (operation == "==") return Equal(left, right);
        if (operation == "!=") return !Equal(left, right);
        if (operation == "+" && left is string leftText && right is string rightText)
        {
            // The lengths are added as long, so two very long strings cannot overflow int before
            // the limit is checked.
            CheckTextLength((long)leftText.Length + rightText.Length, at);
            return leftText + rightText;
        }
        // Each operand is converted with its own span, so a type error points at the bad side.
        double leftNumber = Number(left, leftAt);
        double rightNumber = Number(right, rightAt);
        switch (operation)
        {
            case "<": return leftNumber < rightNumber;
            case "<=": return leftNumber <= rightNumber;
            case ">": return leftNumber > rightNumber;
            case ">=": return leftNumber >= rightNumber;
            // The range is exclusive of its end. Both ends must pass SafeInteger, within
            // ±9007199254740991, and no order between them is enforced here.
            case "..<":
                if (!SafeInteger(leftNumber) || !SafeInteger(rightNumber))
                    throw Fail("TL2012", "Range endpoints must be safe integers between -9007199254740991 and 9007199254740991.", at);
                return new NumberRange(leftNumber, rightNumber);
            // Zero divisors are caught before the arithmetic below, which would otherwise give an
            // infinity or NaN.
            case "/" or "%" when rightNumber == 0:
                throw Fail("TL2013", "Cannot divide or take a remainder by zero.", at);
        }
        double result = operation switch
        {
            "+" => leftNumber + rightNumber,
            "-" => leftNumber - rightNumber,
            "*" => leftNumber * rightNumber,
            "/" => leftNumber / rightNumber,
            "%" => leftNumber % rightNumber,
            _ => throw Fail("TL2010", "Unknown binary operator '" + operation + "'.", at)
        };
        // Overflow is an error rather than an infinity: 1e308 * 10 fails with TL2014.
        if (!double.IsFinite(result)) throw Fail("TL2014", "Numeric result is outside the finite number range.", at);
        return result;
    }

    /// <summary>
    /// Field reads accept modules, reading their exports, and records; any other value, or a
    /// missing name, is an error.
    /// </summary>
    private static object? ReadFieldValue(object? value, string name, SourceSpan at)
    {
        if (value is ModuleValue module)
        {
            if (!module.TryGet(name, out var exported)) throw Fail("TL2071", $"Module '{module.Name}' has no exported name '{name}'.", at);
            return exported;
        }
        if (value is not RecordValue record) throw Fail("TL2010", $"Cannot read field '{name}' from {TypeName(value)}; expected a record or module.", at);
        if (!record.TryGet(name, out var field)) throw Fail("TL2051", "Record has no field '" + name + "'.", at);
        return field;
    }

    /// <summary>
    /// Builds a new record in the original field order, where each field takes its replacement if
    /// one is given and otherwise keeps its old value. Names in values that the record lacks are
    /// dropped here; CheckVmUpdate is where such names are rejected.
    /// </summary>
    private static RecordValue UpdateRecordValue(RecordValue record, IEnumerable<KeyValuePair<string, object?>> values)
    {
        var replacements = new Dictionary<string, object?>(values, StringComparer.Ordinal);
        return new RecordValue(record.Fields.Select(field =>
            new KeyValuePair<string, object?>(field.Key, replacements.TryGetValue(field.Key, out var replacement) ? replacement : field.Value)));
    }

    private static void ValidateVmFields(BytecodeFields fields)
    {
        if (fields.FirstDuplicate is { } duplicate) throw Fail("TL2050", "Duplicate record field '" + duplicate.Name + "'.", duplicate.Span);
    }

    /// <summary>
    /// Pops the last Fields.Count values off the stack, where they were pushed in field order.
    /// Example: fields (a, b) with stack [x, 1, 2] give start 1 and the record {a: 1, b: 2}, and
    /// leave the stack as [x].
    /// </summary>
    private static RecordValue MakeVmRecord(BytecodeFields fields, List<object?> stack)
    {
        var entries = new KeyValuePair<string, object?>[fields.Fields.Count];
        int start = stack.Count - entries.Length;
        for (int index = entries.Length - 1; index >= 0; index--)
            entries[index] = new(fields.FieldSpan[index].Name, stack[start + index]);
        stack.RemoveRange(start, entries.Length);
        return new RecordValue(entries);
    }

    /// <summary>
    /// Checks a 'with' update before it is applied. The target must be a record, the update may not
    /// repeat a field, and every field it names must already exist.
    /// </summary>
    private static void CheckVmUpdate(object? value, BytecodeFields fields, SourceSpan at)
    {
        if (value is not RecordValue record) throw Fail("TL2010", "'with' expects a record, received " + TypeName(value) + ".", at);
        ValidateVmFields(fields);
        foreach (var field in fields.FieldSpan)
            if (!record.TryGet(field.Name, out _))
                throw Fail("TL2051", "Cannot update unknown field '" + field.Name + "'. 'with' only replaces existing fields.", field.Span);
    }

    /// <summary>
    /// No annotation means no check. Otherwise the annotation is validated first, then the value is
    /// checked against it with '$' as the root path.
    /// </summary>
    private void CheckAnnotatedValue(object? value, TypeAnnotation? annotation, SourceSpan at)
    {
        if (annotation is null) return;
        TypeAnnotations.Validate(annotation, "TL2141");
        CheckAnnotatedValue(value, annotation, "$", 0, at);
    }

    /// <summary>
    /// Builds debugger frames innermost first, skipping frames that are not VmCodeFrame. Locals are
    /// read from the highest slot down and the first name seen wins, so a later local hides an
    /// earlier one of the same name. Temporaries and unset cells are skipped. Captures come after
    /// the locals and are skipped when a local already has that name. Each frame lists at most 200
    /// variables.
    /// </summary>
    private IReadOnlyList<ScriptDebugFrame> DescribeVmFrames(IReadOnlyList<VmFrame> frames, SourceSpan current)
    {
        var result = new List<ScriptDebugFrame>();
        for (int index = frames.Count - 1; index >= 0; index--)
        {
            if (frames[index] is not VmCodeFrame frame) continue;
            var variables = new List<ScriptDebugVariable>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int slot = frame.Locals.Length - 1; slot >= 0 && variables.Count < 200; slot--)
            {
                var local = frame.Function.Locals[slot];
                var cell = frame.Locals[slot];
                if (cell is not null && !local.Temporary && seen.Add(local.Name))
                    variables.Add(new ScriptDebugVariable(local.Name, TypeName(cell.Value), DebugDisplay(cell.Value), cell.IsConstant));
            }
            for (int slot = 0; slot < frame.Captures.Length && variables.Count < 200; slot++)
            {
                // Capture names are used only when their count matches the capture slots;
                // otherwise a placeholder such as '<capture 0>' is shown.
                string name = frame.Function.CaptureNames.Count == frame.Captures.Length ? frame.Function.CaptureNames[slot] : $"<capture {slot}>";
                if (!seen.Add(name)) continue;
                var cell = frame.Captures[slot];
                variables.Add(new ScriptDebugVariable(name, TypeName(cell.Value), DebugDisplay(cell.Value), cell.IsConstant));
            }
            // The innermost frame uses the current span. Outer frames use the span of the
            // instruction before Position, clamped to 0.
            var span = index == frames.Count - 1 ? current : frame.Function.ReadSpan(Math.Max(0, frame.Position - 1));
            result.Add(new ScriptDebugFrame(frame.Function.Name, span, variables.AsReadOnly()));
        }
        return result.AsReadOnly();
    }

    /// <summary>
    /// Gives a short text for the debugger. Numbers use invariant 'G' formatting, strings over 256
    /// characters are cut to 256 plus an ellipsis, and containers show only their size.
    /// </summary>
    private static string DebugDisplay(object? value) => value switch
    {
        null => "none",
        bool flag => flag ? "true" : "false",
        double number => number.ToString("G", CultureInfo.InvariantCulture),
        string text => text.Length <= 256 ? text : text.Substring(0, 256) + "…",
        List<object?> list => $"list ({list.Count} items)",
        RecordValue record => $"record ({record.Fields.Count} fields)",
        DictionaryValue dictionary => $"dictionary ({dictionary.Entries.Count} entries)",
        VmTask task => task.Completed ? "task (completed)" : task.Running ? "task (running)" : "task (pending)",
        _ => "<" + TypeName(value) + ">"
    };

    /// <summary>
    /// Cancellation is cooperative: it takes effect only where this check is called, and it raises
    /// TL2094.
    /// </summary>
    private void CheckCancellation(SourceSpan at)
    {
        if (executionCancellation.IsCancellationRequested) throw Fail("TL2094", "Script execution was cancelled.", at);
    }

    /// <summary>
    /// Runs an operation on an existing instance under GuardExecution, with fresh counters and the
    /// caller's token. Cancellation is checked both before and after the operation, so a token
    /// cancelled mid-run is reported even if the operation itself returned. The import trace is
    /// taken only from this program's modules. The finally block restores the default token and
    /// clears the module and top-level scope.
    /// </summary>
    private object? InstanceOperation(ModuleProgram program, CancellationToken cancellationToken, Func<object?> operation) => GuardExecution(() =>
    {
        steps = 0;
        callDepth = 0;
        evaluationDepth = 0;
        executionCancellation = cancellationToken;
        try
        {
            CheckCancellation(program.Entry.Script.Span);
            object? result = operation();
            CheckCancellation(program.Entry.Script.Span);
            return result;
        }
        catch (TeltezoException exception)
        {
            if (exception.ImportStack.Count == 0)
            {
                var failing = program.Modules.FirstOrDefault(module => module.Id == exception.Span.File);
                if (failing is not null) exception.ImportStack.AddRange(failing.ImportTrace);
            }
            throw;
        }
        finally
        {
            executionCancellation = default;
            currentModule = null;
            topLevelScope = null;
        }
    });
}
