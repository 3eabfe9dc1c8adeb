/*
 * Turns a parsed script into a verified bytecode image. A module builder is seeded with predefined
 * names and walks the statements, and each function declaration or literal creates a child builder
 * with its own locals, captures, operand pool, instructions and spans. Names resolve through a
 * builder's lexical scopes and then up its parent chain, and a reference to an outer builder's
 * binding becomes a capture threaded through every function in between. Each builder models stack
 * height, open expression frames and runtime scopes so that breaks, continues and match arms can
 * restore them, and forward jumps are patched once their targets are known. A shared compilation
 * object enforces the global limits and assembles all functions in index order for the verifier.
 */
namespace TelteZo.Core;

internal static class BytecodeCompiler
{
    /// <summary>
    /// Instructions are counted across every function of one compilation, not per function.
    /// </summary>
    internal const int MaxInstructions = 1_000_000;
    /// <summary>
    /// Function, slot and capture counts stop at 65536, so every index lies in 0 through 65535.
    /// </summary>
    internal const int MaxFunctions = ushort.MaxValue + 1;
    internal const int MaxSlots = ushort.MaxValue + 1;
    /// <summary>
    /// Caps each function's operand pool and also the compilation-wide host literal list.
    /// </summary>
    internal const int MaxOperands = 1_000_000;
    /// <summary>
    /// Total of parameters, locals, captures, pool entries, fields, pattern nodes and host literals
    /// across the whole compilation.
    /// </summary>
    internal const int MaxMetadata = 1_000_000;
    /// <summary>
    /// Counts nested Statement and Expression calls together; patterns use their own depth cap of
    /// 128.
    /// </summary>
    internal const int MaxCompileDepth = 256;

    /// <summary>
    /// Overload that discards the host literal list.
    /// </summary>
    public static BytecodeImage Compile(
        Script script,
        IEnumerable<string>? previousNames = null) =>
        Compile(script, previousNames, out _);

    /// <summary>
    /// Builds the module as function 0 and seeds it with the predefined names. It then compiles the
    /// statements, appends Finish and verifies the image before handing back the host literals that
    /// the image's host literal instructions index.
    /// </summary>
    public static BytecodeImage Compile(
        Script script,
        IEnumerable<string>? previousNames,
        out IReadOnlyList<object?> hostLiterals)
    {
        ArgumentNullException.ThrowIfNull(script);
        Compilation compilation = new();
        // The module builder has no parameters and no parent, and because it is created first it
        // always receives index 0.
        Builder root = new(
            compilation,
            parent: null,
            "<module>",
            script.Span,
            entry: true,
            Array.Empty<string>());
        // The four predefined names come first, and repeats in previousNames are dropped by
        // ordinal comparison, because AddInitial uses Dictionary.Add and would throw on a repeated
        // name.
        foreach (string name in new[] { "purr", "ears", "len", "assert" }
            .Concat(previousNames ?? Array.Empty<string>())
            .Distinct(StringComparer.Ordinal))
        {
            root.AddInitial(name);
        }

        root.Statements(script.Statements);
        // Statements always leaves exactly one value in the stack model, so the delta of -1 brings
        // the module back to zero.
        root.Emit(BytecodeOp.Finish, script.Span, 0, 0, 0, -1);

        BytecodeImage image = compilation.Finish();
        // Verification runs before the literals are copied out, so a rejected image throws before
        // anything is returned.
        BytecodeVerifier.Verify(image);
        // Snapshot of the host literal values in the order their indexes were assigned.
        hostLiterals = Array.AsReadOnly(compilation.HostLiterals.ToArray());
        return image;
    }

    /// <summary>
    /// Every limit failure and unsupported node shares the code TL2120. Mistakes in the script are
    /// instead emitted as Error instructions, so compilation continues past them.
    /// </summary>
    private static TeltezoException Failure(string message, SourceSpan span) =>
        new("TL2120", message, span);

    /// <summary>
    /// State shared by every builder of one compilation: the function list in index order, the host
    /// literal values, and running totals checked against the limits.
    /// </summary>
    private sealed class Compilation
    {
        public readonly List<Builder> Functions = new();
        public readonly List<object?> HostLiterals = new();
        public int Instructions;
        public int Depth;
        /// <summary>
        /// Kept as long so that adding counts cannot wrap before the comparison with MaxMetadata.
        /// </summary>
        private long metadata;

        /// <summary>
        /// Adds first and then checks, so the running total includes the request. For example, with
        /// 999,999 already reserved, a request for 2 makes 1,000,001 and throws. A negative count
        /// also throws.
        /// </summary>
        public void ReserveMetadata(int count, SourceSpan span)
        {
            metadata += count;
            if (count < 0 || metadata > MaxMetadata)
                throw BytecodeCompiler.Failure(
                    "Compiled metadata limit exceeded.",
                    span);
        }

        /// <summary>
        /// Must be paired with Exit; callers wrap the work in try/finally so the depth stays
        /// balanced.
        /// </summary>
        public void Enter(SourceSpan span)
        {
            Depth++;
            if (Depth > MaxCompileDepth)
                throw BytecodeCompiler.Failure(
                    "Compiler nesting limit exceeded.",
                    span);
        }

        public void Exit()
        {
            Depth--;
        }

        /// <summary>
        /// Each builder's Finish runs here, after all code is emitted, so patched jumps and scope
        /// operands are final.
        /// </summary>
        public BytecodeImage Finish()
        {
            return new BytecodeImage(Functions.Select(builder => builder.Finish()), HostLiterals.Count);
        }
    }

    /// <summary>
    /// Identifies a variable by the builder that owns it and its slot there. With no Equals
    /// override, equality is by reference, so captureIndexes deduplicates per Allocate result.
    /// </summary>
    private sealed class Binding
    {
        public Binding(Builder owner, int slot)
        {
            Owner = owner;
            Slot = slot;
        }

        public Builder Owner { get; }
        public int Slot { get; }
    }

    /// <summary>
    /// One compile-time block: the names visible in it, and every slot allocated while it is
    /// innermost, which LeaveScope hands to the runtime scope operand.
    /// </summary>
    private sealed class LexicalScope
    {
        public readonly Dictionary<string, Binding> Bindings = new(StringComparer.Ordinal);
        public readonly List<int> Slots = new();
    }

    /// <summary>
    /// Snapshot taken when a loop body begins; break and continue unwind to this stack height,
    /// expression depth and scope count.
    /// </summary>
    private sealed class Loop
    {
        public Loop(int stack, int expressions, int scopes, int continueTarget)
        {
            Stack = stack;
            Expressions = expressions;
            Scopes = scopes;
            ContinueTarget = continueTarget;
        }

        /// <summary>
        /// Pool indexes of break unwind records whose target stays unknown until the loop's end is
        /// emitted.
        /// </summary>
        public readonly List<int> BreakOperands = new();
        public int ContinueTarget { get; }
        public int Expressions { get; }
        public int Scopes { get; }
        public int Stack { get; }
    }

    /// <summary>
    /// Compiles one function, or the module, into its own instruction list and tables; nested
    /// functions get a child builder whose parent is this one.
    /// </summary>
    private sealed class Builder
    {
        private readonly Compilation compilation;
        private readonly Builder? parent;
        private readonly string name;
        private readonly SourceSpan span;
        private readonly bool entry;
        private readonly IReadOnlyList<string> parameters;
        private IReadOnlyList<TypeAnnotation> parameterTypes = Array.Empty<TypeAnnotation>();
        private TypeAnnotation? returnType;
        private bool isAsync;
        private readonly List<int> parameterSlots = new();
        private readonly List<BytecodeLocal> locals = new();
        private readonly List<BytecodeInitialBinding> initial = new();
        private readonly List<BytecodeReference> captures = new();
        private readonly Dictionary<Binding, int> captureIndexes = new();
        private readonly List<object?> operands = new();
        private readonly List<BytecodeInstruction> instructions = new();
        private readonly List<SourceSpan> spans = new();
        /// <summary>
        /// Starts with one scope, which holds the parameters or, for the module, the predefined
        /// names and top-level declarations.
        /// </summary>
        private readonly List<LexicalScope> scopes = new() { new LexicalScope() };
        private readonly Stack<Loop> loops = new();
        /// <summary>
        /// Compile-time model of the operand stack height, adjusted by each Emit's delta.
        /// </summary>
        private int stack;
        /// <summary>
        /// Number of EnterExpression frames currently open at the emitting point.
        /// </summary>
        private int expressions;
        /// <summary>
        /// Number of EnterScope instructions emitted and not yet matched by LeaveScope on this
        /// compile path.
        /// </summary>
        private int runtimeScopes;

        public int Index { get; }
        /// <summary>
        /// Index the next emitted instruction will get, used as a jump target.
        /// </summary>
        private int Position => instructions.Count;

        /// <summary>
        /// Registers the builder in the compilation before its parameters are allocated, so its
        /// Index equals its position in the Functions list.
        /// </summary>
        public Builder(
            Compilation compilation,
            Builder? parent,
            string name,
            SourceSpan span,
            bool entry,
            IReadOnlyList<string> parameters)
        {
            this.compilation = compilation;
            this.parent = parent;
            this.name = name;
            if (parameters.Count > MaxSlots)
                throw BytecodeCompiler.Failure(
                    "Compiled parameter slot limit exceeded.",
                    span);
            compilation.ReserveMetadata(parameters.Count, span);
            this.span = span;
            this.entry = entry;
            this.parameters = parameters.ToArray();
            if (compilation.Functions.Count >= MaxFunctions)
                throw BytecodeCompiler.Failure(
                    "Compiled function limit exceeded.",
                    span);
            Index = compilation.Functions.Count;
            compilation.Functions.Add(this);
            // Parameters take the first slots in order. A repeated parameter name gets back the
            // existing binding, so its slot appears twice in parameterSlots.
            foreach (string parameter in parameters)
            {
                Binding binding = Allocate(
                    parameter,
                    constant: false,
                    span,
                    temporary: false);
                scopes[^1].Bindings[parameter] = binding;
                parameterSlots.Add(binding.Slot);
            }
        }

        /// <summary>
        /// Packages the emitted tables. Capture names come from the owning builder's local for each
        /// captured binding, listed in capture index order.
        /// </summary>
        public BytecodeFunction Finish() => new(
            name,
            span,
            entry,
            parameters,
            parameterSlots,
            locals,
            initial,
            captures,
            operands,
            instructions,
            spans)
        {
            IsAsync = isAsync,
            ParameterTypes = parameterTypes,
            ReturnType = returnType,
            CaptureNames = Array.AsReadOnly(
                captureIndexes.OrderBy(pair => pair.Value)
                    .Select(pair => pair.Key.Owner.locals[pair.Key.Slot].Name)
                    .ToArray())
        };

        /// <summary>
        /// Used on the module builder before any statement, so each name lands in the outermost
        /// scope and is recorded for the runtime to prefill.
        /// </summary>
        public void AddInitial(string name)
        {
            Binding binding = Allocate(name, constant: false, span, temporary: false);
            scopes[0].Bindings.Add(name, binding);
            initial.Add(new BytecodeInitialBinding(binding.Slot, name));
        }

        /// <summary>
        /// Returns the existing binding when the innermost scope already declares the name, so a
        /// redeclaration in one scope reuses the slot; a temporary allocation always gets a fresh
        /// slot.
        /// </summary>
        private Binding Allocate(
            string name,
            bool constant,
            SourceSpan at,
            bool temporary = false)
        {
            if (!temporary && scopes[^1].Bindings.TryGetValue(name, out Binding? existing))
                return existing;
            if (locals.Count >= MaxSlots)
                throw BytecodeCompiler.Failure(
                    "Compiled local slot limit exceeded.",
                    at);
            compilation.ReserveMetadata(1, at);
            int slot = locals.Count;
            // The fourth flag is set only for non-temporary module locals at the outermost scope.
            locals.Add(
                new BytecodeLocal(
                    name,
                    constant,
                    entry && scopes.Count == 1 && !temporary,
                    temporary,
                    at));
            // Allocate does not add the name to Bindings; callers do that when the name should
            // become visible. The slot, however, is always listed in the innermost scope.
            scopes[^1].Slots.Add(slot);
            return new Binding(this, slot);
        }

        /// <summary>
        /// Searches from the innermost scope outward and then through the parent builder's current
        /// scopes. A child therefore sees the names in effect at the point where it is being
        /// compiled.
        /// </summary>
        private Binding? Find(string name)
        {
            for (int index = scopes.Count - 1; index >= 0; index--)
                if (scopes[index].Bindings.TryGetValue(name, out Binding? binding))
                    return binding;
            return parent?.Find(name);
        }

        /// <summary>
        /// Yields a local when this builder owns the binding. Otherwise it yields a capture,
        /// created once per binding, whose source is resolved in the parent and may itself be a
        /// capture. For example, a function two levels below the module that reads a module
        /// variable captures its parent's capture, which points to the module local.
        /// </summary>
        private BytecodeReference Reference(Binding binding)
        {
            if (ReferenceEquals(binding.Owner, this))
                return new BytecodeReference(false, binding.Slot);
            if (!captureIndexes.TryGetValue(binding, out int capture))
            {
                if (captures.Count >= MaxSlots)
                    throw BytecodeCompiler.Failure(
                        "Compiled capture limit exceeded.",
                        span);
                compilation.ReserveMetadata(1, span);
                capture = captures.Count;
                captureIndexes.Add(binding, capture);
                captures.Add(parent!.Reference(binding));
            }
            return new BytecodeReference(true, capture);
        }

        /// <summary>
        /// An unknown name emits a TL2020 Error instruction and yields null; callers still keep the
        /// stack model balanced.
        /// </summary>
        private BytecodeReference? Resolve(string name, SourceSpan at)
        {
            Binding? binding = Find(name);
            if (binding is null)
            {
                Error("TL2020", $"Unknown name '{name}'.", at);
                return null;
            }
            return Reference(binding);
        }

        /// <summary>
        /// Every pooled entry counts one unit of metadata, and the returned index is what
        /// instructions carry in their operand fields.
        /// </summary>
        private int Pool(object? value)
        {
            if (operands.Count >= MaxOperands)
                throw BytecodeCompiler.Failure(
                    "Compiled operand table limit exceeded.",
                    span);
            compilation.ReserveMetadata(1, span);
            operands.Add(value);
            return operands.Count - 1;
        }

        /// <summary>
        /// Returns the new instruction's index so forward jumps can be patched; delta is the net
        /// stack change modelled for the instruction.
        /// </summary>
        public int Emit(BytecodeOp op, SourceSpan at, int a = 0, int b = 0, int c = 0, int delta = 0)
        {
            if (++compilation.Instructions > MaxInstructions)
                throw BytecodeCompiler.Failure(
                    "Compiled instruction limit exceeded.",
                    at);
            int index = instructions.Count;
            instructions.Add(new BytecodeInstruction(op, a, b, c));
            spans.Add(at);
            stack += delta;
            return index;
        }

        /// <summary>
        /// Jump targets live in A; PatternMatch keeps its failure target in B, which second
        /// selects.
        /// </summary>
        private void Patch(int instruction, int target, bool second = false)
        {
            BytecodeInstruction current = instructions[instruction];
            instructions[instruction] = second
                ? current with { B = target }
                : current with { A = target };
        }

        /// <summary>
        /// Errors in the script become runtime Error instructions carrying a pooled code and
        /// message, with no stack delta.
        /// </summary>
        private void Error(string code, string message, SourceSpan at)
        {
            Emit(BytecodeOp.Error, at, Pool(new BytecodeError(code, message)));
        }

        /// <summary>
        /// Leaves exactly one value. An empty list pushes None, and each statement after the first
        /// pops the previous value, so a block yields its last statement's value.
        /// </summary>
        public void Statements(IReadOnlyList<Stmt> statements)
        {
            if (statements.Count == 0)
            {
                Emit(BytecodeOp.None, span, delta: 1);
                return;
            }
            for (int index = 0; index < statements.Count; index++)
            {
                if (index > 0)
                    Emit(BytecodeOp.Pop, statements[index].Span, delta: -1);
                Statement(statements[index]);
            }
        }

        /// <summary>
        /// Depth is counted per statement, so deep nesting of statements and expressions together
        /// reaches MaxCompileDepth.
        /// </summary>
        private void Statement(Stmt statement)
        {
            compilation.Enter(statement.Span);
            try
            {
                StatementCore(statement);
            }
            finally
            {
                compilation.Exit();
            }
        }

        private void StatementCore(Stmt statement)
        {
            // An export emits no debug point of its own, because the wrapped declaration, compiled
            // through Statement, emits one.
            if (statement is not ExportStmt)
                Emit(BytecodeOp.DebugPoint, statement.Span);
            Emit(BytecodeOp.Tick, statement.Span);
            switch (statement)
            {
                case ExprStmt expression:
                    // Returns early because the expression's value is the statement's value; the
                    // other cases fall through to push None.
                    Expression(expression.Expression);
                    return;
                case BindingStmt binding:
                {
                    // The slot is allocated before the value is compiled, but the name is bound
                    // only afterwards. The value therefore sees any outer meaning of the name,
                    // unless the same scope already declares it.
                    Binding declared = Allocate(
                        binding.Name,
                        binding.IsConstant,
                        binding.Span);
                    locals[declared.Slot] = locals[declared.Slot] with
                    {
                        Annotation = binding.Annotation
                    };
                    // CheckNew precedes evaluation of the value, and Define then consumes the
                    // value into the slot.
                    Emit(
                        BytecodeOp.CheckNew,
                        binding.Span,
                        declared.Slot);
                    Expression(binding.Value);
                    Emit(
                        BytecodeOp.Define,
                        binding.Span,
                        declared.Slot,
                        delta: -1);
                    scopes[^1].Bindings[binding.Name] = declared;
                    break;
                }
                case DestructureStmt destructure:
                {
                    // Names the pattern introduces collect here and become visible only after the
                    // value is compiled.
                    Dictionary<string, Binding> declarations = new(StringComparer.Ordinal);
                    BytecodePatternPlan plan = CompilePattern(
                        destructure.Pattern,
                        destructure.IsConstant,
                        declarations);
                    // The same pooled plan serves the preflight before the value and the
                    // declaration after it.
                    int operand = Pool(plan);
                    Emit(
                        BytecodeOp.PatternPreflight,
                        destructure.Pattern.Span,
                        operand);
                    Expression(destructure.Value);
                    Emit(
                        BytecodeOp.PatternDeclare,
                        destructure.Pattern.Span,
                        operand,
                        delta: -1);
                    foreach (KeyValuePair<string, Binding> declaration in declarations)
                        scopes[^1].Bindings[declaration.Key] = declaration.Value;
                    break;
                }
                case AssignStmt assign:
                {
                    // The check is emitted before the value is evaluated; a capture check also
                    // carries the pooled name.
                    BytecodeReference? target = Resolve(assign.Name, assign.Span);
                    if (target is { } reference)
                        Emit(
                            reference.IsCapture
                                ? BytecodeOp.CheckAssignCapture
                                : BytecodeOp.CheckAssignLocal,
                            assign.Span,
                            reference.Index,
                            reference.IsCapture ? Pool(assign.Name) : 0);
                    Expression(assign.Value);
                    // When the name is unknown, the value is still compiled and then popped, so
                    // the stack model matches the resolved case.
                    if (target is { } assigned)
                        Emit(
                            assigned.IsCapture
                                ? BytecodeOp.StoreCapture
                                : BytecodeOp.StoreLocal,
                            assign.Span,
                            assigned.Index,
                            delta: -1);
                    else
                        Emit(BytecodeOp.Pop, assign.Span, delta: -1);
                    break;
                }
                case FunctionStmt function:
                {
                    // Bound before the body is compiled, so the function's own name resolves
                    // inside it as a capture of this slot.
                    Binding declared = Allocate(
                        function.Name,
                        constant: true,
                        function.Span);
                    scopes[^1].Bindings[function.Name] = declared;
                    Builder child = Function(
                        function.Name,
                        function.Parameters,
                        function.Body,
                        function.Span,
                        function.ParameterTypes,
                        function.ReturnType,
                        function.IsAsync);
                    // Parameters are validated before the slot is defined and the closure is
                    // built.
                    Emit(
                        BytecodeOp.ValidateParameters,
                        function.Span,
                        child.Index);
                    Emit(
                        BytecodeOp.CheckNew,
                        function.Span,
                        declared.Slot);
                    // The slot is first defined with None and then overwritten with the closure,
                    // so it already holds a defined value when a closure that may capture it is
                    // created.
                    Emit(BytecodeOp.None, function.Span, delta: 1);
                    Emit(
                        BytecodeOp.Define,
                        function.Span,
                        declared.Slot,
                        delta: -1);
                    Emit(
                        BytecodeOp.Closure,
                        function.Span,
                        child.Index,
                        delta: 1);
                    Emit(
                        BytecodeOp.StoreLocal,
                        function.Span,
                        declared.Slot,
                        delta: -1);
                    break;
                }
                case ReturnStmt @return:
                    if (@return.Value is null)
                        Emit(BytecodeOp.None, @return.Span, delta: 1);
                    else
                        Expression(@return.Value);
                    // In the module a return becomes an error instruction. stack-- takes the value
                    // out of the model in place of Return's delta, and the None pushed after the
                    // switch gives the usual net of one.
                    if (!entry)
                        Emit(BytecodeOp.Return, @return.Span, delta: -1);
                    else
                    {
                        Error("TL2001", "'return' is only valid inside a function.", @return.Span);
                        stack--;
                    }
                    break;
                case BreakStmt breaking:
                    LoopTransfer(breaking.Span, true);
                    break;
                case ContinueStmt continuing:
                    LoopTransfer(continuing.Span, false);
                    break;
                case WhileStmt @while:
                {
                    // Continue jumps back here so that the condition is evaluated again.
                    int checkpoint = Position;
                    int runningStack = stack;
                    Expression(@while.Condition);
                    Emit(
                        BytecodeOp.RequireBoolean,
                        @while.Condition.Span);
                    int exit = Emit(
                        BytecodeOp.JumpFalse,
                        @while.Condition.Span,
                        delta: -1);
                    // Captured after JumpFalse has consumed the condition, so unwinding restores
                    // the height at the start of the body.
                    Loop loop = new(stack, expressions, runtimeScopes, checkpoint);
                    loops.Push(loop);
                    Expression(@while.Body);
                    Emit(
                        BytecodeOp.Pop,
                        @while.Body.Span,
                        delta: -1);
                    // The body's value is popped on each pass before jumping back to the
                    // condition.
                    Emit(BytecodeOp.Jump, @while.Span, checkpoint);
                    loops.Pop();
                    // The false exit and every break both land after the backward jump.
                    Patch(exit, Position);
                    PatchBreaks(loop, Position);
                    // Resets the model to the height before the loop; the fall-through after the
                    // switch then pushes the statement's None.
                    stack = runningStack;
                    break;
                }
                case ForStmt loop:
                {
                    int runningStack = stack;
                    // A temporary slot, so each for loop keeps its own iterator even when loops
                    // share a scope.
                    Binding iterator = Allocate(
                        "<iterator>",
                        constant: false,
                        loop.Span,
                        temporary: true);
                    Expression(loop.Iterable);
                    Emit(
                        BytecodeOp.IteratorStart,
                        loop.Iterable.Span,
                        iterator.Slot,
                        delta: -1);
                    // Every pass and every continue return here to advance the iterator.
                    int checkpoint = Position;
                    Emit(
                        BytecodeOp.IteratorMoveNext,
                        loop.Iterable.Span,
                        iterator.Slot,
                        delta: 1);
                    int exit = Emit(
                        BytecodeOp.JumpFalse,
                        loop.Iterable.Span,
                        delta: -1);
                    // One Tick per iteration, after the exit test.
                    Emit(BytecodeOp.Tick, loop.Span);
                    // Taken before the per-iteration scope is entered, so break and continue also
                    // leave that scope.
                    Loop currentLoop = new(
                        stack,
                        expressions,
                        runtimeScopes,
                        checkpoint);
                    loops.Push(currentLoop);
                    // Each iteration runs in its own runtime scope holding the loop variable, and
                    // leaves it before jumping back.
                    int innerScope = EnterScope(loop.Span);
                    Binding item = Allocate(
                        loop.Name,
                        constant: false,
                        loop.Span);
                    scopes[^1].Bindings[loop.Name] = item;
                    Emit(
                        BytecodeOp.IteratorCurrent,
                        loop.Iterable.Span,
                        iterator.Slot,
                        delta: 1);
                    Emit(BytecodeOp.Define, loop.Span, item.Slot, delta: -1);
                    Expression(loop.Body);
                    Emit(
                        BytecodeOp.Pop,
                        loop.Body.Span,
                        delta: -1);
                    LeaveScope(innerScope, loop.Span);
                    Emit(BytecodeOp.Jump, loop.Span, checkpoint);
                    loops.Pop();
                    // Normal exhaustion and break both land on IteratorClose. The exit jump fires
                    // before that iteration's scope is entered, so no scope is open there.
                    Patch(exit, Position);
                    PatchBreaks(currentLoop, Position);
                    Emit(BytecodeOp.IteratorClose, loop.Iterable.Span, iterator.Slot);
                    stack = runningStack;
                    break;
                }
                case UseStmt use:
                {
                    // The alias slot is constant; Import receives the pooled alias and the slot,
                    // and the alias becomes visible only after the import.
                    Binding alias = Allocate(
                        use.Alias,
                        constant: true,
                        use.Span);
                    Emit(
                        BytecodeOp.Import,
                        use.Span,
                        Pool(use.Alias),
                        alias.Slot);
                    scopes[^1].Bindings[use.Alias] = alias;
                    break;
                }
                case ExportStmt export:
                    // Functions and constant bindings pass 1 to CheckExport; every other
                    // declaration passes 0.
                    bool exportable = export.Declaration is FunctionStmt || export.Declaration is BindingStmt { IsConstant: true };
                    Emit(BytecodeOp.CheckExport, export.Span, exportable ? 1 : 0);
                    Statement(export.Declaration);
                    // Returns because the wrapped statement has already pushed its own None.
                    return;
                default:
                    throw BytecodeCompiler.Failure(
                        $"Unsupported statement '{statement.GetType().Name}'.",
                        statement.Span);
            }
            Emit(BytecodeOp.None, statement.Span, delta: 1);
        }

        /// <summary>
        /// Emits an UnwindJump whose pooled record holds the loop's saved stack height, expression
        /// depth and scope count. With no loop in this builder it emits TL2002 or TL2003, worded by
        /// whether this is the module or a function, since loops of an enclosing function are never
        /// visible here.
        /// </summary>
        private void LoopTransfer(SourceSpan at, bool breaking)
        {
            if (loops.Count == 0)
            {
                string word = breaking ? "break" : "continue";
                Error(
                    breaking ? "TL2002" : "TL2003",
                    entry
                        ? $"'{word}' is only valid inside a loop."
                        : $"'{word}' cannot cross a function boundary.",
                    at);
                return;
            }
            Loop loop = loops.Peek();
            // A break starts with target -1, which PatchBreaks replaces; a continue already knows
            // its target.
            int operand = Pool(
                new BytecodeUnwind(
                    breaking ? -1 : loop.ContinueTarget,
                    loop.Stack,
                    loop.Expressions,
                    loop.Scopes));
            Emit(
                BytecodeOp.UnwindJump,
                at,
                operand);
            if (breaking)
                loop.BreakOperands.Add(operand);
        }

        /// <summary>
        /// Rewrites the pooled unwind records rather than the instruction, because the jump target
        /// lives in the operand.
        /// </summary>
        private void PatchBreaks(Loop loop, int target)
        {
            foreach (int operand in loop.BreakOperands)
                operands[operand] = ((BytecodeUnwind)operands[operand]!) with { Target = target };
        }

        /// <summary>
        /// Creates the child with this builder as its parent, attaches annotations to the
        /// parameters, and compiles the body as one expression whose value is returned. The caller
        /// then emits ValidateParameters and Closure with the child's Index.
        /// </summary>
        private Builder Function(
            string functionName,
            IReadOnlyList<string> args,
            BlockExpr body,
            SourceSpan at,
            IReadOnlyList<TypeAnnotation> types,
            TypeAnnotation? result,
            bool asynchronous)
        {
            Builder child = new(compilation, this, functionName, at, entry: false, args)
            {
                parameterTypes = Array.AsReadOnly(types.ToArray()),
                returnType = result,
                isAsync = asynchronous
            };
            // Only pairs up to the shorter list get annotations, so extra types or extra
            // parameters stay unannotated.
            for (int index = 0; index < Math.Min(types.Count, child.parameterSlots.Count); index++)
                child.locals[child.parameterSlots[index]] =
                    child.locals[child.parameterSlots[index]] with
                    {
                        Annotation = types[index]
                    };
            child.Expression(body);
            child.Emit(BytecodeOp.Return, body.Span, delta: -1);
            return child;
        }

        /// <summary>
        /// The scope's slot list is unknown until the scope closes, so a null placeholder is pooled
        /// and its index returned for LeaveScope to fill.
        /// </summary>
        private int EnterScope(SourceSpan at)
        {
            scopes.Add(new LexicalScope());
            runtimeScopes++;
            int operand = Pool(null);
            Emit(BytecodeOp.EnterScope, at, operand);
            return operand;
        }

        private void LeaveScope(int operand, SourceSpan at)
        {
            // Fills the placeholder with every slot allocated in the scope, including temporaries
            // and names never bound.
            operands[operand] = new BytecodeScope(scopes[^1].Slots);
            scopes.RemoveAt(scopes.Count - 1);
            runtimeScopes--;
            Emit(BytecodeOp.LeaveScope, at);
        }

        /// <summary>
        /// Literals and names that resolve go straight to Evaluate instructions with no expression
        /// frame. Everything else, including unknown names, is wrapped in EnterExpression and
        /// LeaveExpression and counted in expressions.
        /// </summary>
        private void Expression(Expr expression)
        {
            compilation.Enter(expression.Span);
            if (expression is LiteralExpr literal)
            {
                try { Literal(literal, true); }
                finally { compilation.Exit(); }
                return;
            }
            // An unknown name skips this path, so ExpressionCore reports it.
            if (expression is NameExpr { Name: var name } and { Span: var nameSpan } &&
                Find(name) is { } binding)
            {
                try
                {
                    BytecodeReference reference = Reference(binding);
                    Emit(
                        reference.IsCapture
                            ? BytecodeOp.EvaluateCapture
                            : BytecodeOp.EvaluateLocal,
                        nameSpan,
                        reference.Index,
                        delta: 1);
                }
                finally { compilation.Exit(); }
                return;
            }
            Emit(BytecodeOp.EnterExpression, expression.Span);
            expressions++;
            try
            {
                ExpressionCore(expression);
            }
            finally
            {
                compilation.Exit();
            }
            Emit(BytecodeOp.LeaveExpression, expression.Span);
            expressions--;
        }

        /// <summary>
        /// evaluate selects the Evaluate form used on the fast path. Plain values go to this
        /// function's pool, and other values go to the compilation-wide host literal list, whose
        /// indexes span all functions.
        /// </summary>
        private void Literal(LiteralExpr literal, bool evaluate)
        {
            if (literal.Value is null or bool or double or string)
                Emit(
                    evaluate ? BytecodeOp.EvaluateConstant : BytecodeOp.Constant,
                    literal.Span,
                    Pool(literal.Value),
                    delta: 1);
            else
            {
                if (compilation.HostLiterals.Count >= MaxOperands)
                    throw BytecodeCompiler.Failure(
                        "Host literal input limit exceeded.",
                        literal.Span);
                int index = compilation.HostLiterals.Count;
                compilation.ReserveMetadata(1, literal.Span);
                compilation.HostLiterals.Add(literal.Value);
                Emit(
                    evaluate
                        ? BytecodeOp.EvaluateHostLiteral
                        : BytecodeOp.HostLiteral,
                        literal.Span,
                        index,
                        delta: 1);
            }
        }

        private void ExpressionCore(Expr expression)
        {
            switch (expression)
            {
                case LiteralExpr literal:
                    Literal(literal, evaluate: false);
                    return;
                case NameExpr name:
                {
                    // Reached only for names that failed to resolve; after the error, None is
                    // pushed so the expression still yields one value.
                    BytecodeReference? target = Resolve(name.Name, name.Span);
                    if (target is { } reference)
                        Emit(
                            reference.IsCapture
                                ? BytecodeOp.LoadCapture
                                : BytecodeOp.LoadLocal,
                            name.Span,
                            reference.Index,
                            delta: 1);
                    else
                        Emit(BytecodeOp.None, name.Span, delta: 1);
                    return;
                }
                case BlockExpr block:
                {
                    // A block is a runtime scope around statements that leave one value.
                    int operand = EnterScope(block.Span);
                    Statements(block.Statements);
                    LeaveScope(operand, block.Span);
                    return;
                }
                case IfExpr @if:
                {
                    // Only one branch runs, so the height is reset before the else branch, and
                    // each branch leaves one value. For example, in if c then a, JumpFalse pops c
                    // and the then branch pushes one value; without an else, None is pushed on the
                    // false path.
                    int runningStack = stack;
                    Expression(@if.Condition);
                    Emit(
                        BytecodeOp.RequireBoolean,
                        @if.Condition.Span);
                    int falsePatch = Emit(
                        BytecodeOp.JumpFalse,
                        @if.Condition.Span,
                        delta: -1);
                    Expression(@if.Then);
                    int completePatch = Emit(BytecodeOp.Jump, @if.Span);
                    Patch(falsePatch, Position);
                    stack = runningStack;
                    if (@if.Else is null)
                        Emit(BytecodeOp.None, @if.Span, delta: 1);
                    else
                        Expression(@if.Else);
                    Patch(completePatch, Position);
                    return;
                }
                case AwaitExpr awaited:
                    Expression(awaited.Value);
                    // Outside an async function only an error is emitted, and the awaited value
                    // stays as the result.
                    if (!isAsync)
                        Error("TL2130", "await is only valid inside an async paw.", awaited.Span);
                    else
                        Emit(BytecodeOp.Await, awaited.Span);
                    return;
                case UnaryExpr unary:
                    Expression(unary.Right);
                    Emit(BytecodeOp.Unary, unary.Span, Pool(unary.Op));
                    return;
                case BinaryExpr binary:
                    Binary(binary);
                    return;
                case CallExpr call:
                    // Call consumes the callee and n arguments and pushes one result, hence a
                    // delta of -n. For example, f(a, b) takes three values, leaves one and has
                    // delta -2.
                    Expression(call.Callee);
                    Emit(BytecodeOp.RequireCallable, call.Span);
                    foreach (Expr argument in call.Arguments)
                        Expression(argument);
                    Emit(
                        BytecodeOp.Call,
                        call.Span,
                        call.Arguments.Count,
                        delta: -call.Arguments.Count);
                    return;
                case PipelineExpr pipeline:
                    // The piped value is evaluated before the callee. After the callable check,
                    // Swap exchanges the top two so the piped value goes in as the first argument,
                    // and Call counts one extra argument. For example, x |> f(y) calls f with x
                    // and y and an argument count of 2.
                    Expression(pipeline.Value);
                    Expression(pipeline.Call.Callee);
                    Emit(BytecodeOp.RequireCallable, pipeline.Call.Span);
                    Emit(BytecodeOp.Swap, pipeline.Call.Span);
                    foreach (Expr argument in pipeline.Call.Arguments)
                        Expression(argument);
                    Emit(
                        BytecodeOp.Call,
                        pipeline.Call.Span,
                        pipeline.Call.Arguments.Count + 1,
                        delta: -pipeline.Call.Arguments.Count - 1);
                    return;
                case FunctionExpr function:
                {
                    // An anonymous function has no slot, so the closure stays on the stack as the
                    // expression's value.
                    Builder child = Function(
                        "anonymous",
                        function.Parameters,
                        function.Body,
                        function.Span,
                        function.ParameterTypes,
                        function.ReturnType,
                        function.IsAsync);
                    Emit(
                        BytecodeOp.ValidateParameters,
                        function.Span,
                        child.Index);
                    Emit(
                        BytecodeOp.Closure,
                        function.Span,
                        child.Index,
                        delta: 1);
                    return;
                }
                case ListExpr list:
                    foreach (Expr item in list.Items)
                        Expression(item);
                    // n item values go in and one list comes out, hence 1 - n.
                    Emit(
                        BytecodeOp.MakeList,
                        list.Span,
                        list.Items.Count,
                        delta: 1 - list.Items.Count);
                    return;
                case IndexExpr indexing:
                    Expression(indexing.Target);
                    Expression(indexing.Index);
                    Emit(BytecodeOp.Index, indexing.Span, delta: -1);
                    return;
                case FieldExpr field:
                    Expression(field.Target);
                    Emit(
                        BytecodeOp.ReadField,
                        field.Span,
                        Pool(field.Name));
                    return;
                case RecordExpr record:
                {
                    // Field names are pooled once and validated before any field value runs;
                    // MakeRecord consumes the n values and pushes the record.
                    int operand = Fields(record.Fields);
                    Emit(
                        BytecodeOp.ValidateFields,
                        record.Span,
                        operand);
                    foreach (RecordField field in record.Fields)
                        Expression(field.Value);
                    Emit(
                        BytecodeOp.MakeRecord,
                        record.Span,
                        operand,
                        delta: 1 - record.Fields.Count);
                    return;
                }
                case WithExpr update:
                {
                    // The target stays below the new values; UpdateRecord consumes the n values
                    // and leaves the updated record in the target's place, delta -n.
                    Expression(update.Target);
                    int operand = Fields(update.Fields);
                    Emit(
                        BytecodeOp.CheckUpdate,
                        update.Span,
                        operand);
                    foreach (RecordField field in update.Fields)
                        Expression(field.Value);
                    Emit(
                        BytecodeOp.UpdateRecord,
                        update.Span,
                        operand,
                        delta: -update.Fields.Count);
                    return;
                }
                case InterpolationExpr interpolation:
                    // TextStart pushes the text being built, and each part is appended and popped,
                    // so TextFinish sees only that text.
                    Emit(
                        BytecodeOp.TextStart,
                        interpolation.Span,
                        delta: 1);
                    foreach (Expr part in interpolation.Parts)
                    {
                        Expression(part);
                        Emit(
                            BytecodeOp.TextAppend,
                            part.Span,
                            delta: -1);
                    }
                    Emit(BytecodeOp.TextFinish, interpolation.Span);
                    return;
                case MatchExpr match:
                    Match(match);
                    return;
                default:
                    throw BytecodeCompiler.Failure(
                        $"Unsupported expression '{expression.GetType().Name}'.",
                        expression.Span);
            }
        }

        /// <summary>
        /// Reserves one unit per field plus one for the pool entry; the reservation's span falls
        /// back to the function's span when there are no fields.
        /// </summary>
        private int Fields(IReadOnlyList<RecordField> fields)
        {
            compilation.ReserveMetadata(
                fields.Count,
                fields.Count == 0 ? span : fields[0].Span);
            return Pool(
                new BytecodeFields(
                    fields.Select(
                        field => new BytecodeField(
                            field.Name,
                            field.Span))));
        }

        /// <summary>
        /// and and or short-circuit through jumps; every other operator evaluates both sides and
        /// pools the operator with both spans.
        /// </summary>
        private void Binary(BinaryExpr binary)
        {
            int before = stack;
            Expression(binary.Left);
            // For and, a false left side jumps to push false; otherwise the right side decides.
            // For or, a true left side falls through to push true, and a false one jumps to
            // evaluate the right. For example, in a or b with a false, JumpFalse goes to the
            // branch that evaluates b.
            if (binary.Op is "and" or "or")
            {
                Emit(BytecodeOp.RequireBoolean, binary.Left.Span);
                int branch = Emit(
                    BytecodeOp.JumpFalse,
                    binary.Left.Span,
                    delta: -1);
                if (binary.Op == "and")
                {
                    Expression(binary.Right);
                    Emit(BytecodeOp.RequireBoolean, binary.Right.Span);
                }
                else
                    Emit(
                        BytecodeOp.Constant,
                        binary.Span,
                        Pool(true),
                        delta: 1);
                int complete = Emit(BytecodeOp.Jump, binary.Span);
                Patch(branch, Position);
                // The fall-through path has pushed one value, but the branch path starts from the
                // height before the left side, so the model is reset.
                stack = before;
                if (binary.Op == "and")
                    Emit(
                        BytecodeOp.Constant,
                        binary.Span,
                        Pool(false),
                        delta: 1);
                else
                {
                    Expression(binary.Right);
                    Emit(BytecodeOp.RequireBoolean, binary.Right.Span);
                }
                Patch(complete, Position);
                return;
            }
            Expression(binary.Right);
            Emit(
                BytecodeOp.Binary,
                binary.Span,
                Pool(new BytecodeBinary(
                    binary.Op,
                    binary.Left.Span,
                    binary.Right.Span)),
                delta: -1);
        }

        /// <summary>
        /// Keeps the subject under each arm's work. On success the arm's value replaces the subject
        /// and jumps to the end; on failure control moves to the next arm.
        /// </summary>
        private void Match(MatchExpr expression)
        {
            int before = stack;
            Expression(expression.Subject);
            List<int> completions = new();
            foreach (MatchArm arm in expression.Arms)
            {
                // The next arm starts at the subject.  The persistent
                // subject is retained by every pattern test until an arm
                // succeeds, then the value and its scope run as a unit.
                stack = before + 1;
                Emit(BytecodeOp.Tick, arm.Span);
                // Each arm opens its own runtime scope for the names its pattern binds, and arm
                // patterns always bind constants.
                int armScope = EnterScope(arm.Span);
                Dictionary<string, Binding> declarations = new(StringComparer.Ordinal);
                BytecodePatternPlan plan = CompilePattern(
                    arm.Pattern,
                    constant: true,
                    declarations);
                foreach (KeyValuePair<string, Binding> declaration in declarations)
                    scopes[^1].Bindings[declaration.Key] = declaration.Value;
                // Dup gives PatternMatch a copy to consume while the subject stays for later arms;
                // B is left at -1 until the failure target is known.
                Emit(BytecodeOp.Dup, arm.Span, delta: 1);
                int matchPatch = Emit(
                    BytecodeOp.PatternMatch,
                    arm.Pattern.Span,
                    Pool(plan),
                    -1,
                    delta: -1);
                // -1 marks an arm without a guard, so only the pattern failure gets patched.
                int guardPatch = -1;
                if (arm.Guard is not null)
                {
                    Expression(arm.Guard);
                    Emit(
                        BytecodeOp.RequireBoolean,
                        arm.Guard.Span);
                    guardPatch = Emit(
                        BytecodeOp.JumpFalse,
                        arm.Guard.Span,
                        delta: -1);
                }
                Expression(arm.Value);
                // DropUnder removes the subject below the value, leaving the height at before + 1.
                // For example, with before = 2, the subject is at 3 and the value at 4, and
                // DropUnder leaves the value at 3.
                Emit(
                    BytecodeOp.DropUnder,
                    arm.Value.Span,
                    delta: -1);
                // Fills the arm's slot list and emits the runtime LeaveScope on the success path
                // before the jump to the end.
                LeaveScope(armScope, arm.Span);
                completions.Add(Emit(BytecodeOp.Jump, arm.Span));
                // Pattern failure and a false guard both land here, after the success jump.
                Patch(matchPatch, Position, second: true);
                if (guardPatch >= 0)
                    Patch(guardPatch, Position);
                // The failure path still has the arm's runtime scope open, so it emits its own
                // LeaveScope; the compile-time scope was already removed.
                Emit(BytecodeOp.LeaveScope, arm.Span);
            }
            // Execution reaches this error only when every arm has failed.
            Error(
                "TL2061",
                "No match arm accepted the value. End a match with an unguarded '_' arm.",
                expression.Span);
            // Every successful arm jumps past the error.
            foreach (int patch in completions)
                Patch(patch, Position);
            stack = before + 1;
        }

        /// <summary>
        /// Flattens a pattern tree into a node list in which each node's index is reserved before
        /// its children's, so the root is node 0 and children follow their parent. For example, [a,
        /// _] yields node 0 List with items 1 and 2, node 1 Capture a and node 2 Wildcard. Captured
        /// names are allocated in the current scope and reported through bindings.
        /// </summary>
        private BytecodePatternPlan CompilePattern(
            Pattern root,
            bool constant,
            Dictionary<string, Binding> bindings)
        {
            List<BytecodePatternNode> nodes = new();

            int Compile(Pattern pattern, int depth)
            {
                if (nodes.Count >= MaxSlots)
                    throw BytecodeCompiler.Failure(
                        "Compiled pattern node limit exceeded.",
                        pattern.Span);
                compilation.ReserveMetadata(1, pattern.Span);
                int index = nodes.Count;
                // The placeholder keeps this index while children compiled inside the switch take
                // later ones.
                nodes.Add(null!);
                // Past 128 levels, a DepthLimit node is stored and nothing deeper is compiled,
                // without throwing.
                if (depth > 128)
                {
                    nodes[index] = new BytecodePatternNode(
                        BytecodePatternOp.DepthLimit,
                        pattern.Span);
                    return index;
                }
                // List nodes carry the rest flag, item indexes and the rest capture index, or -1
                // when there is none. Record and dictionary nodes carry named field entries, and
                // alternatives carry their option indexes.
                nodes[index] = pattern switch
                {
                    WildcardPattern => new BytecodePatternNode(
                        BytecodePatternOp.Wildcard,
                        pattern.Span),
                    BindingPattern binding => Capture(binding),
                    LiteralPattern
                    {
                        // Only null, bool, string and finite double literals compile to Literal;
                        // NaN, infinities and other value types become InvalidLiteral nodes.
                        Value: null or bool or string or double
                    } literal
                    when literal.Value is not double number || double.IsFinite(number)
                    => new BytecodePatternNode(
                        BytecodePatternOp.Literal,
                        pattern.Span,
                        -1,
                        null,
                        literal.Value),
                    LiteralPattern => new BytecodePatternNode(
                        BytecodePatternOp.InvalidLiteral,
                        pattern.Span),
                    ListPattern list => new BytecodePatternNode(
                        BytecodePatternOp.List,
                        pattern.Span,
                        -1,
                        null,
                        null,
                        list.AllowRest,
                        list.Items
                            .Select(item => Compile(item, depth + 1))
                            .ToArray(),
                        null,
                        list.RestCapture is null
                            ? -1
                            : Compile(list.RestCapture, depth + 1)),
                    RecordPattern record => new BytecodePatternNode(
                        BytecodePatternOp.Record,
                        pattern.Span,
                        -1,
                        null,
                        null,
                        false,
                        null,
                        record.Fields
                            .Select(
                                field => new BytecodePatternField(
                                    field.Name,
                                    field.Span,
                                    Compile(field.Pattern, depth + 1)))
                            .ToArray()),
                    DictionaryPattern dictionary => new BytecodePatternNode(
                        BytecodePatternOp.Dictionary,
                        pattern.Span,
                        -1,
                        null,
                        null,
                        false,
                        null,
                        dictionary.Fields
                            .Select(
                                field => new BytecodePatternField(
                                    field.Name,
                                    field.Span,
                                    Compile(field.Pattern, depth + 1)))
                            .ToArray()),
                    AlternativePattern alternatives => new BytecodePatternNode(
                        BytecodePatternOp.Alternative,
                        pattern.Span,
                        -1,
                        null,
                        null,
                        false,
                        alternatives.Alternatives
                            .Select(item => Compile(item, depth + 1))
                            .ToArray()),
                    _ => throw BytecodeCompiler.Failure(
                        "Unsupported compiled pattern.",
                        pattern.Span)
                };
                return index;
            }

            // A name repeated within one pattern, as across alternatives, reuses the same slot.
            BytecodePatternNode Capture(BindingPattern binding)
            {
                if (!bindings.TryGetValue(binding.Name, out Binding? declared))
                    bindings.Add(
                        binding.Name,
                        declared = Allocate(
                            binding.Name,
                            constant,
                            binding.Span));
                return new BytecodePatternNode(
                    BytecodePatternOp.Capture,
                    binding.Span,
                    declared.Slot,
                    binding.Name);
            }

            Compile(root, 0);
            // The plan carries the constant flag along with the nodes in index order.
            return new BytecodePatternPlan(nodes, constant);
        }
    }
}
