/*
 * Checks a parsed script statically before it runs and raises a coded TeltezoException at the first
 * rule it breaks. A private Checker walks statements and expressions while keeping a stack of
 * scopes, a count of enclosing functions, a count of enclosing loops and a flag for whether the
 * innermost function is async. Names resolve from the innermost scope outward, and declarations go
 * only into the innermost scope. The three public entry points differ only in what seeds the
 * checker: nothing, a module with earlier REPL bindings, or each module of a loaded program. After
 * the name walk succeeds, each one runs AnnotationChecker on the same script.
 */
namespace TelteZo.Core;
public static class Resolver
{
    /// <summary>
    /// A plain script has no module, so any 'use' statement in it fails with E_MODULE_CONTEXT.
    /// </summary>
    public static void Check(Script script)
    {
        new Checker().Check(script);
        AnnotationChecker.Check(script);
    }
    /// <summary>
    /// Earlier REPL bindings go into the same global dictionary that new top-level declarations
    /// use. Declaring one of those names again therefore fails with E_DUPLICATE, while assigning to
    /// a non-constant one is allowed.
    /// </summary>
    public static void Check(ModuleUnit entry, IReadOnlyDictionary<string, ReplBinding> previous)
    {
        try
        {
            new Checker(entry, previous).Check(entry.Script);
            AnnotationChecker.Check(entry.Script);
        }
        catch (TeltezoException ex)
        {
            // The module's import trace is attached only when no trace is set yet, so a trace
            // added deeper in the call chain is kept; the bare 'throw' rethrows the same exception
            // with its stack intact.
            if (ex.ImportStack.Count == 0)
            {
                ex.ImportStack.AddRange(entry.ImportTrace);
            }
            throw;
        }
    }
    /// <summary>
    /// Modules are checked one by one in the order the program lists them, each with a fresh
    /// Checker, so the first failing module stops the whole check. Names from one module are
    /// visible in another only through a 'use' alias.
    /// </summary>
    public static void Check(ModuleProgram program)
    {
        foreach (var module in program.Modules)
        {
            try
            {
                new Checker(module).Check(module.Script);
                AnnotationChecker.Check(module.Script);
            }
            catch (TeltezoException ex)
            {
                if (ex.ImportStack.Count == 0)
                {
                    ex.ImportStack.AddRange(module.ImportTrace);
                }
                throw;
            }
        }
    }
    /// <summary>
    /// Checks one script. An instance is used for a single Check call, because its scope stack and
    /// counters are only rebalanced by the try/finally blocks around nested constructs.
    /// </summary>
    private sealed class Checker
    {
        /// <summary>
        /// Index 0 is the global scope and the last entry is the innermost one. Every push is
        /// paired with a RemoveAt in a finally block.
        /// </summary>
        private readonly List<Dictionary<string, ReplBinding>> scopes;
        private readonly ModuleUnit? module;
        /// <summary>
        /// Counts the enclosing function bodies; 'return' is accepted only while this is above
        /// zero.
        /// </summary>
        private int functions;
        /// <summary>
        /// Counts loops inside the current function only: Function saves it and resets it to zero,
        /// so a 'break' inside a closure that sits in a loop is still rejected.
        /// </summary>
        private int loops;
        /// <summary>
        /// Describes only the innermost function, so an ordinary function nested inside an async
        /// one does not allow 'await'.
        /// </summary>
        private bool asyncFunction;
        public Checker(ModuleUnit? module = null, IReadOnlyDictionary<string, ReplBinding>? previous = null)
        {
            this.module = module;
            scopes = [GlobalBindings(previous)];
        }
        /// <summary>
        /// Built-in names are constant, so assigning to them fails with E_KEEP. A previous binding
        /// with the same name as a built-in replaces it. Comparison is ordinal and therefore
        /// case-sensitive.
        /// </summary>
        private static Dictionary<string, ReplBinding> GlobalBindings(IReadOnlyDictionary<string, ReplBinding>? previous)
        {
            var bindings = new Dictionary<string, ReplBinding>(StringComparer.Ordinal)
            {
                ["purr"] = new(true),
                ["ears"] = new(true),
                ["len"] = new(true),
                ["assert"] = new(true),
            };
            if (previous is not null)
            {
                foreach (var binding in previous)
                {
                    bindings[binding.Key] = binding.Value;
                }
            }
            return bindings;
        }
        public void Check(Script script)
        {
            // 'use' is allowed only in an unbroken run at the start. For example, "use a; let x =
            // 1; use b" fails at 'use b', because the 'let' switched this flag off.
            var allowImport = true;
            foreach (var statement in script.Statements)
            {
                if (statement is UseStmt && !allowImport)
                {
                    throw new TeltezoException("E_MODULE_PLACEMENT", "'use' is only allowed at the beginning of a file, before other statements.", statement.Span);
                }
                if (statement is not UseStmt)
                {
                    allowImport = false;
                }
                Statement(statement, topLevel: true);
            }
        }
        /// <summary>
        /// TryAdd looks only at the innermost scope, so a name may shadow one from an outer scope,
        /// but a second declaration in the same scope throws E_DUPLICATE. The imported module, when
        /// given, marks the binding as a module alias.
        /// </summary>
        private void Declare(string name, bool constant, SourceSpan span, ModuleUnit? importedModule = null)
        {
            if (!scopes[^1].TryAdd(name, new ReplBinding(constant, importedModule)))
            {
                throw new TeltezoException("E_DUPLICATE", $"'{name}' is already declared in this scope.", span);
            }
        }
        /// <summary>
        /// Searches from the innermost scope outward and returns the first match, so the nearest
        /// shadowing declaration wins.
        /// </summary>
        private ReplBinding Lookup(string name, SourceSpan span)
        {
            for (var index = scopes.Count - 1; index >= 0; index--)
            {
                if (scopes[index].TryGetValue(name, out var binding))
                {
                    return binding;
                }
            }
            throw new TeltezoException("E_NAME", $"Unknown name '{name}'. Declare it before using it.", span);
        }
        /// <summary>
        /// topLevel is true only for statements that come directly from Check(Script). Nested
        /// statements, including the declaration inside an export, use the default of false.
        /// </summary>
        private void Statement(Stmt statement, bool topLevel = false)
        {
            switch (statement)
            {
                case UseStmt use:
                    if (!topLevel)
                    {
                        throw new TeltezoException("E_MODULE_PLACEMENT", "'use' is only allowed at the top level of a file.", use.Span);
                    }
                    // The alias must already be present in the module's import table, which a
                    // loader fills in; the alias is bound as a constant, so it cannot be
                    // reassigned.
                    if (module is null || !module.Imports.TryGetValue(use.Alias, out var importedModule))
                    {
                        throw new TeltezoException("E_MODULE_CONTEXT", "Imports require a loaded module graph. Load the script with ModuleLoader before checking it.", use.Span);
                    }
                    Declare(use.Alias, constant: true, use.Span, importedModule);
                    break;
                case ExportStmt export:
                    if (!topLevel)
                    {
                        throw new TeltezoException("E_MODULE_PLACEMENT", "'export' is only allowed at the top level of a file.", export.Span);
                    }
                    // Only a function statement or a constant binding passes; a non-constant
                    // binding or any other statement fails with E_MODULE_EXPORT.
                    if (export.Declaration is not FunctionStmt and not BindingStmt { IsConstant: true })
                    {
                        throw new TeltezoException("E_MODULE_EXPORT", "Only 'paw' functions and 'keep' bindings can be exported.", export.Span);
                    }
                    Statement(export.Declaration);
                    break;
                case BindingStmt binding:
                    // The value is checked before the name is declared, so in "let x = x" the
                    // right side must refer to an x that already exists, such as one in an outer
                    // scope.
                    Expression(binding.Value);
                    Declare(binding.Name, binding.IsConstant, binding.Span);
                    break;
                case DestructureStmt destructuring when destructuring.Pattern is RecordPattern or ListPattern or DictionaryPattern:
                    var destructuringBindings = new List<BindingPattern>();
                    // shapeOnly rejects literal and alternative patterns anywhere in the tree.
                    // Captures are collected first, then compared against the current scope, so a
                    // clash is reported at the capture before any error in the value.
                    CheckPattern(destructuring.Pattern, [], destructuringBindings, shapeOnly: true);
                    foreach (var capture in destructuringBindings)
                    {
                        if (scopes[^1].ContainsKey(capture.Name))
                        {
                            throw new TeltezoException("E_DUPLICATE", $"'{capture.Name}' is already declared in this scope.", capture.Span);
                        }
                    }
                    Expression(destructuring.Value);
                    // The captures are declared only after the value has been checked, so the
                    // value cannot refer to the names it is about to bind.
                    foreach (var capture in destructuringBindings)
                    {
                        Declare(capture.Name, destructuring.IsConstant, capture.Span);
                    }
                    break;
                // Reached by destructuring patterns that are not record, list or dictionary
                // patterns, such as a bare binding, wildcard or literal.
                case DestructureStmt destructuring:
                    throw new TeltezoException("E_PATTERN_DECLARATION", "A destructuring declaration requires a record, dictionary, or list pattern.", destructuring.Pattern.Span);
                case AssignStmt assignment:
                    // The target must already be declared in some enclosing scope, and only a
                    // non-constant binding may be reassigned; the constant check happens before
                    // the value is checked.
                    var assigned = Lookup(assignment.Name, assignment.Span);
                    if (assigned.Constant)
                    {
                        throw new TeltezoException("E_KEEP", $"Cannot reassign '{assignment.Name}': it is a fixed binding. Use 'let' for changeable bindings.", assignment.Span);
                    }
                    Expression(assignment.Value);
                    break;
                case FunctionStmt function:
                    // The name is declared as a constant before the body is checked, so the
                    // function can call itself recursively.
                    Declare(function.Name, true, function.Span);
                    Function(function.Parameters, function.Body, function.Span, function.IsAsync);
                    break;
                case ReturnStmt @return:
                    if (functions == 0)
                    {
                        throw new TeltezoException("E_RETURN", "'return' can only appear inside a paw function.", @return.Span);
                    }
                    if (@return.Value is not null)
                    {
                        Expression(@return.Value);
                    }
                    break;
                case ExprStmt expression:
                    Expression(expression.Expression);
                    break;
                case WhileStmt @while:
                    // The condition is checked before the loop counter goes up, so a 'break' in
                    // the condition is rejected.
                    Expression(@while.Condition);
                    loops++;
                    try
                    {
                        Expression(@while.Body);
                    }
                    finally
                    {
                        loops--;
                    }
                    break;
                case ForStmt @for:
                    // The iterable is checked before the loop variable's scope exists, so it
                    // cannot refer to that variable. The variable is non-constant and lives in its
                    // own scope, which is removed after the body.
                    Expression(@for.Iterable);
                    scopes.Add(new Dictionary<string, ReplBinding>(StringComparer.Ordinal));
                    Declare(@for.Name, false, @for.Span);
                    loops++;
                    try
                    {
                        Expression(@for.Body);
                    }
                    finally
                    {
                        loops--;
                        scopes.RemoveAt(scopes.Count - 1);
                    }
                    break;
                case BreakStmt or ContinueStmt:
                    // Because the counter is reset at every function boundary, the error also
                    // covers a 'break' inside a function defined within a loop.
                    if (loops == 0)
                    {
                        throw new TeltezoException("E_LOOP", "'break' and 'continue' can only appear inside a loop in the same function.", statement.Span);
                    }
                    break;
                default:
                    // Statement kinds without a case here are treated as an internal error, not as
                    // a script error.
                    throw new InvalidOperationException($"Unhandled statement {statement.GetType().Name}.");
            }
        }
        private void Expression(Expr expression)
        {
            switch (expression)
            {
                case LiteralExpr:
                    break;
                case NameExpr name:
                    Lookup(name.Name, name.Span);
                    break;
                case UnaryExpr unary:
                    Expression(unary.Right);
                    break;
                case BinaryExpr binary:
                    Expression(binary.Left);
                    Expression(binary.Right);
                    break;
                case CallExpr call:
                    Expression(call.Callee);
                    foreach (var argument in call.Arguments)
                    {
                        Expression(argument);
                    }
                    break;
                case FunctionExpr function:
                    Function(function.Parameters, function.Body, function.Span, function.IsAsync);
                    break;
                // asyncFunction is false at top level and inside any function that is not async,
                // so 'await' there fails.
                case AwaitExpr awaited:
                    if (!asyncFunction)
                    {
                        throw new TeltezoException("E_AWAIT", "'await' is only valid inside an async paw function.", awaited.Span);
                    }
                    Expression(awaited.Value);
                    break;
                case PipelineExpr pipeline:
                    Expression(pipeline.Value);
                    Expression(pipeline.Call);
                    break;
                case BlockExpr block:
                    scopes.Add(new Dictionary<string, ReplBinding>(StringComparer.Ordinal));
                    try
                    {
                        foreach (var statement in block.Statements)
                        {
                            Statement(statement);
                        }
                    }
                    finally
                    {
                        scopes.RemoveAt(scopes.Count - 1);
                    }
                    break;
                case IfExpr @if:
                    Expression(@if.Condition);
                    Expression(@if.Then);
                    if (@if.Else is not null)
                    {
                        Expression(@if.Else);
                    }
                    break;
                case ListExpr list:
                    foreach (var item in list.Items)
                    {
                        Expression(item);
                    }
                    break;
                case IndexExpr index:
                    Expression(index.Target);
                    Expression(index.Index);
                    break;
                case InterpolationExpr interpolation:
                    foreach (var part in interpolation.Parts)
                    {
                        Expression(part);
                    }
                    break;
                case RecordExpr record:
                    RecordFields(record.Fields);
                    break;
                case FieldExpr field:
                    Expression(field.Target);
                    // This applies only when the target is a bare name bound to a module alias.
                    // For example, with "use m", "m.x" fails with E_MODULE_EXPORT unless m's
                    // export set contains x. Other targets are not checked against exports.
                    if (field.Target is NameExpr targetName && Lookup(targetName.Name, targetName.Span).Module is { } importedModule && !importedModule.Exports.Contains(field.Name))
                    {
                        throw new TeltezoException("E_MODULE_EXPORT", $"Module alias '{targetName.Name}' does not export '{field.Name}'.", field.Span);
                    }
                    break;
                case WithExpr with:
                    Expression(with.Target);
                    RecordFields(with.Fields);
                    break;
                case MatchExpr match:
                    Match(match);
                    break;
                default:
                    throw new InvalidOperationException($"Unhandled expression {expression.GetType().Name}.");
            }
        }
        /// <summary>
        /// Parameters are non-constant and share the function's span, and a repeated parameter name
        /// fails with E_DUPLICATE. The body is a BlockExpr, which pushes another scope, so locals
        /// inside the body may shadow parameters. The loop count and async flag are saved and
        /// restored, so the function's own settings never leak into the code around it.
        /// </summary>
        private void Function(IReadOnlyList<string> parameters, BlockExpr body, SourceSpan span, bool isAsync = false)
        {
            scopes.Add(new Dictionary<string, ReplBinding>(StringComparer.Ordinal));
            var loopsOutside = loops;
            var parentAsync = asyncFunction;
            asyncFunction = isAsync;
            loops = 0;
            functions++;
            try
            {
                foreach (var parameter in parameters)
                {
                    Declare(parameter, false, span);
                }
                Expression(body);
            }
            finally
            {
                functions--;
                loops = loopsOutside;
                asyncFunction = parentAsync;
                scopes.RemoveAt(scopes.Count - 1);
            }
        }
        /// <summary>
        /// All names are checked for duplicates before any value is checked, so a repeated field is
        /// reported ahead of errors inside the values.
        /// </summary>
        private void RecordFields(IReadOnlyList<RecordField> fields)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in fields)
            {
                if (!names.Add(field.Name))
                {
                    throw new TeltezoException("E_FIELD_DUPLICATE", $"Duplicate record field '{field.Name}'.", field.Span);
                }
            }
            foreach (var field in fields)
            {
                Expression(field.Value);
            }
        }
        /// <summary>
        /// The subject is checked in the enclosing scope. Each arm gets its own scope, with its
        /// captures bound as constants that are visible to its guard and its value.
        /// </summary>
        private void Match(MatchExpr expression)
        {
            Expression(expression.Subject);
            // For example, the arms "1 => a, _ => b" pass. A list that ends with a guarded '_' or
            // with a literal fails, and so does an empty list.
            if (expression.Arms.Count == 0 || expression.Arms[^1] is not { Pattern: WildcardPattern, Guard: null })
            {
                throw new TeltezoException("E_MATCH_FALLBACK", "A match expression requires a final unguarded '_' fallback arm.", expression.Span);
            }
            for (var index = 0; index < expression.Arms.Count; index++)
            {
                var arm = expression.Arms[index];
                // An unguarded '_' before the end would make the following arms unreachable, so
                // the error points at the next arm. With "_ => a, 1 => b, _ => c", the error is
                // reported at the "1 => b" arm.
                if (index < expression.Arms.Count - 1 && arm is { Pattern: WildcardPattern, Guard: null })
                {
                    throw new TeltezoException("E_MATCH_FALLBACK", "An unguarded '_' fallback must be the last match arm.", expression.Arms[index + 1].Span);
                }
                scopes.Add(new Dictionary<string, ReplBinding>(StringComparer.Ordinal));
                try
                {
                    var captures = new List<BindingPattern>();
                    CheckPattern(arm.Pattern, [], captures);
                    foreach (var capture in captures)
                    {
                        Declare(capture.Name, true, capture.Span);
                    }
                    if (arm.Guard is not null)
                    {
                        Expression(arm.Guard);
                    }
                    Expression(arm.Value);
                }
                finally
                {
                    scopes.RemoveAt(scopes.Count - 1);
                }
            }
        }
        /// <summary>
        /// The bindings set is shared by the whole pattern tree, so a name used twice anywhere in
        /// one pattern fails with E_PATTERN_DUPLICATE, however deeply the two uses are nested.
        /// Captures are collected in the order the tree is walked.
        /// </summary>
        private void CheckPattern(Pattern pattern, HashSet<string> bindings, List<BindingPattern> captures, bool shapeOnly = false, int depth = 0)
        {
            // Nesting is limited so that very deep patterns cannot recurse without bound; a
            // pattern 129 levels below the root is rejected.
            if (depth > 128)
            {
                throw new TeltezoException("E_MATCH_PATTERN", "Pattern nesting limit exceeded (128).", pattern.Span);
            }
            switch (pattern)
            {
                case WildcardPattern:
                    break;
                case LiteralPattern literal:
                    if (shapeOnly)
                    {
                        throw new TeltezoException("E_PATTERN_DECLARATION", "Declaration patterns describe shapes and bindings, not literal values; use match to test values.", literal.Span);
                    }
                    // Accepts none, a boolean, a string or a finite double. NaN and the infinities
                    // fail, and so does a value of any other type.
                    if (literal.Value is not (null or bool or string) && !(literal.Value is double number && double.IsFinite(number)))
                    {
                        throw new TeltezoException("E_MATCH_PATTERN", "A literal pattern must be a finite number, string, boolean, or none.", literal.Span);
                    }
                    break;
                case BindingPattern binding:
                    // Besides the parser's own name rule, 'await' is refused as a capture name
                    // inside an async function.
                    if (!Parser.IsPatternBindingName(binding.Name) || (asyncFunction && binding.Name == "await"))
                    {
                        throw new TeltezoException("E_MATCH_PATTERN", "A pattern capture requires a non-reserved binding name other than '_'.", binding.Span);
                    }
                    if (!bindings.Add(binding.Name))
                    {
                        throw new TeltezoException("E_PATTERN_DUPLICATE", $"Duplicate pattern binding '{binding.Name}'.", binding.Span);
                    }
                    captures.Add(binding);
                    break;
                case RecordPattern record:
                    var fieldNames = new HashSet<string>(StringComparer.Ordinal);
                    // Labels are validated and checked for duplicates before any sub-pattern is
                    // checked.
                    foreach (var field in record.Fields)
                    {
                        if (!Parser.IsIdentifierName(field.Name))
                        {
                            throw new TeltezoException("E_MATCH_PATTERN", "Record pattern fields require identifier labels.", field.Span);
                        }
                        if (!fieldNames.Add(field.Name))
                        {
                            throw new TeltezoException("E_PATTERN_DUPLICATE", $"Duplicate record pattern field '{field.Name}'.", field.Span);
                        }
                    }
                    foreach (var field in record.Fields)
                    {
                        CheckPattern(field.Pattern, bindings, captures, shapeOnly, depth + 1);
                    }
                    break;
                case DictionaryPattern dictionary:
                    var keyNames = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var field in dictionary.Fields)
                    {
                        // A null key is reported together with duplicates, under the same error
                        // code.
                        if (field.Name is null || !keyNames.Add(field.Name))
                        {
                            throw new TeltezoException("E_PATTERN_DUPLICATE", $"Duplicate or invalid dictionary pattern key '{field.Name}'.", field.Span);
                        }
                    }
                    foreach (var field in dictionary.Fields)
                    {
                        CheckPattern(field.Pattern, bindings, captures, shapeOnly, depth + 1);
                    }
                    break;
                case ListPattern list:
                    // A rest capture is valid only when the list also allows a rest marker. The
                    // rest capture is checked after the items, so a name it repeats is reported at
                    // the rest capture.
                    if (list.RestCapture is not null && !list.AllowRest)
                    {
                        throw new TeltezoException("E_MATCH_PATTERN", "A list rest capture requires a rest marker.", list.Span);
                    }
                    foreach (var item in list.Items)
                    {
                        CheckPattern(item, bindings, captures, shapeOnly, depth + 1);
                    }
                    if (list.RestCapture is not null)
                    {
                        CheckPattern(list.RestCapture, bindings, captures, shapeOnly, depth + 1);
                    }
                    break;
                case AlternativePattern alternatives:
                    if (shapeOnly)
                    {
                        throw new TeltezoException("E_PATTERN_DECLARATION", "Alternatives are not allowed in declaration patterns; use match to test values.", alternatives.Span);
                    }
                    if (alternatives.Alternatives.Count < 2)
                    {
                        throw new TeltezoException("E_MATCH_PATTERN", "An alternative pattern requires at least two literals.", alternatives.Span);
                    }
                    foreach (var alternative in alternatives.Alternatives)
                    {
                        // Alternatives are always checked with shapeOnly off, because declaration
                        // patterns were already rejected above.
                        CheckPattern(alternative, bindings, captures, false, depth + 1);
                    }
                    break;
                default:
                    // Unlike unknown statements and expressions, an unknown pattern kind is
                    // reported as a script error with E_MATCH_PATTERN.
                    throw new TeltezoException("E_MATCH_PATTERN", "Unsupported match pattern.", pattern.Span);
            }
        }
    }
}
