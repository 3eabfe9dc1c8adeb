/*
 * Validates a compiled image in layered passes and throws on the first violation it finds. Verify
 * checks image-wide table sizes, the entry function at index 0 and running instruction and
 * metadata budgets, then hands each function to VerifyFunction. That method checks descriptors and
 * the operand table, then each decoded instruction's operands. It then walks reachable
 * instructions with a worklist, giving each one a single stack, expression and scope layout that
 * every incoming path must match. A final topological pass over the recorded successor edges
 * proves that every cycle passes through a checkpoint opcode, while VerifyPattern checks pattern
 * plans and every failure goes through Require and Failure.
 */
using System.Diagnostics.CodeAnalysis;

namespace TelteZo.Core;

internal static class BytecodeVerifier
{
    /// <summary>
    /// Returns normally only when every function passes; otherwise the first failing check throws a
    /// TeltezoException carrying the offending span.
    /// </summary>
    public static void Verify(BytecodeImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Image-level failures, raised before any function span is available, are all reported
        // against this fixed span.
        var span = new SourceSpan("<bytecode>", 1, 1, 1);
        Require(image.Functions.Count > 0 && image.Functions.Count <= BytecodeCompiler.MaxFunctions,
                "Invalid function table size.",
                span);
        // Indexing is in range because the count check above guarantees at least one function.
        var entry = image.Functions[0];
        Require(entry is not null && entry.IsEntry, "The first function must be an entry function.", span);
        Require(image.HostLiteralCount is >= 0 and <= BytecodeCompiler.MaxOperands,
                "Invalid host literal input count.",
                span);

        // Every descriptor is checked for null up front, before any function is counted or
        // verified.
        foreach (var candidate in image.Functions)
        {
            Require(candidate is not null, "Null function descriptor.", span);
        }

        // Both budgets are running totals across all functions, checked after each one is added,
        // so the error points at the function that crosses the limit. For example, functions of
        // 600,000 and 500,000 instructions fail at the second function's span.
        long instructions = 0;
        // The metadata budget starts from the host literal count, so host inputs and table entries
        // share one 1,000,000 limit.
        long metadata = image.HostLiteralCount;
        for (var index = 0; index < image.Functions.Count; index++)
        {
            var function = image.Functions[index] ?? throw Failure("Null function descriptor.", span);
            instructions += function.InstructionCount;
            Require(instructions <= BytecodeCompiler.MaxInstructions,
                    "Instruction limit exceeded.",
                    function.Span);
            metadata += function.Locals.Count + function.Captures.Count + function.Operands.Count + function.Parameters.Count;
            foreach (var operand in function.Operands)
            {
                // Field lists and pattern plans add their nested entry counts on top of the single
                // entry the operand already counted above.
                metadata += operand switch
                {
                    BytecodeFields fields    => fields.Fields.Count,
                    BytecodePatternPlan plan => plan.Nodes.Count,
                    _                        => 0
                };
            }

            Require(metadata <= BytecodeCompiler.MaxMetadata,
                    "Metadata limit exceeded.",
                    function.Span);
            // Each function is verified right after its budgets pass, so later functions have not
            // yet been counted when it is checked.
            VerifyFunction(image, function, index);
        }
    }

    /// <summary>
    /// Runs three passes on one function: descriptor and operand-table checks, per-instruction
    /// operand checks, then flow analysis followed by the cycle checkpoint check. Later passes rely
    /// on earlier ones, for example Spans having one entry per instruction and branch operands
    /// already being in range.
    /// </summary>
    private static void VerifyFunction(BytecodeImage image, BytecodeFunction function, int index)
    {
        var at = function.Span;
        // True exactly when the index is 0, so the entry flag marks one and only one function.
        Require(function.IsEntry == (index == 0), "Only the first function may be an entry function.", at);
        // The stream must hold at least one instruction, and its byte length must be a whole
        // multiple of 13.
        Require(function.InstructionCount > 0 && function.ByteLength % BytecodeFunction.InstructionWidth == 0,
                "Invalid instruction stream length.",
                at);
        // One span per instruction keeps the Spans[ip] lookups in the later passes in range.
        Require(function.Spans.Count == function.InstructionCount, "Instruction source map length mismatch.", at);
        Require(function.Locals.Count <= BytecodeCompiler.MaxSlots
                && function.Captures.Count <= BytecodeCompiler.MaxSlots,
                "Slot limit exceeded.",
                at);
        Require(function.Operands.Count <= BytecodeCompiler.MaxOperands,
                "Operand table limit exceeded.",
                at);
        Require(function.Parameters.Count == function.ParameterSlots.Count, "Parameter slot table mismatch.", at);
        foreach (var slot in function.ParameterSlots)
        {
            RequireLocal(slot, function, at);
        }

        foreach (var binding in function.InitialBindings)
        {
            Require(binding is not null && binding.Name is not null, "Invalid initial binding.", at);
            RequireLocal(binding.Slot, function, at);
        }

        foreach (var capture in function.Captures)
        {
            // Only the lower bound is checked here; the upper bound depends on the function that
            // creates the closure and is checked at each Closure or ValidateParameters site that
            // names this function.
            Require(capture.Index >= 0, "Invalid capture source.", at);
        }

        foreach (var local in function.Locals)
        {
            // Locals flagged TopLevel may appear only in the entry function.
            Require(local is not null && local.Name is not null
                    && (function.IsEntry || !local.TopLevel),
                    "Invalid local descriptor.",
                    at);
        }

        foreach (var operand in function.Operands)
        {
            // Operands must be one of the listed types; null, bool, double and string act as
            // scalars, and any other object type rejects the whole image.
            switch (operand)
            {
            case null:
            case bool:
            case double:
            case string:
            case BytecodeBinary:
            case BytecodeError:
            case BytecodeUnwind:
                break;
            case BytecodeScope scope:
                // A scope may not list more slots than the function has locals and may not repeat
                // a slot.
                Require(scope.Slots.Count <= function.Locals.Count
                        && scope.Slots.Distinct().Count() == scope.Slots.Count,
                        "Invalid scope slot table.",
                        at);
                foreach (var slot in scope.Slots)
                {
                    RequireLocal(slot, function, at);
                }

                break;
            case BytecodeFields fields:
                Require(fields.Fields.Count <= 1_000_000, "Field table limit exceeded.", at);
                foreach (var field in fields.Fields)
                {
                    Require(field is not null && field.Name is not null, "Invalid field descriptor.", at);
                }

                break;
            case BytecodePatternPlan plan:
                // Pattern plans are fully checked here once per operand, so instructions that
                // reference them only need a type check.
                VerifyPattern(plan, function);
                break;
            default:
                throw Failure("Unsupported object in bytecode operand table.", at);
            }
        }

        // Second pass: each instruction's operand fields are checked against the tables they
        // index, and opcodes not listed below get no operand checks. at moves to the instruction's
        // own span so errors point at its source.
        for (var ip = 0; ip < function.InstructionCount; ip++)
        {
            at = function.Spans[ip];
            var instruction = function.Decode(ip);
            // Decode yields raw opcode values, so an undefined value is rejected before the
            // switch.
            Require(Enum.IsDefined(typeof(BytecodeOp), instruction.Op), "Unknown opcode.", at);
            switch (instruction.Op)
            {
            case BytecodeOp.Constant:
            case BytecodeOp.EvaluateConstant:
            {
                var constant = ConstantOperand(instruction.A, function, at);
                // Only scalar entries may be loaded as constants; scope, field, pattern and other
                // descriptor objects are refused.
                Require(constant is null or bool or double or string, "Constant must be a scalar.", at);
                break;
            }
            case BytecodeOp.HostLiteral:
            case BytecodeOp.EvaluateHostLiteral:
                Require(instruction.A >= 0 && instruction.A < image.HostLiteralCount,
                        "Invalid host literal input index.",
                        at);
                break;
            case BytecodeOp.LoadLocal:
            case BytecodeOp.CheckNew:
            case BytecodeOp.Define:
            case BytecodeOp.CheckAssignLocal:
            case BytecodeOp.StoreLocal:
            case BytecodeOp.IteratorStart:
            case BytecodeOp.IteratorMoveNext:
            case BytecodeOp.IteratorCurrent:
            case BytecodeOp.IteratorClose:
            case BytecodeOp.EvaluateLocal:
                RequireLocal(instruction.A, function, at);
                break;
            case BytecodeOp.LoadCapture:
            case BytecodeOp.StoreCapture:
            case BytecodeOp.EvaluateCapture:
                RequireCapture(instruction.A, function, at);
                break;
            case BytecodeOp.CheckAssignCapture:
                RequireCapture(instruction.A, function, at);
                OperandAs<string>(instruction.B, function, at);
                break;
            case BytecodeOp.EnterScope:
                OperandAs<BytecodeScope>(instruction.A, function, at);
                break;
            case BytecodeOp.ValidateParameters:
            case BytecodeOp.Closure:
                // The index must be above zero, so the entry function can never be the target of a
                // closure or parameter check.
                Require(instruction.A > 0 && instruction.A < image.Functions.Count, "Invalid function index.", at);
                // Each capture reference of the target function is resolved in the current
                // function: IsCapture selects this function's capture table, otherwise its locals.
                foreach (var reference in image.Functions[instruction.A].Captures)
                {
                    if (reference.IsCapture)
                    {
                        RequireCapture(reference.Index, function, at);
                    }
                    else
                    {
                        RequireLocal(reference.Index, function, at);
                    }
                }

                break;
            case BytecodeOp.Unary:
            case BytecodeOp.ReadField:
                OperandAs<string>(instruction.A, function, at);
                break;
            case BytecodeOp.Binary:
                OperandAs<BytecodeBinary>(instruction.A, function, at);
                break;
            case BytecodeOp.Call:
            case BytecodeOp.MakeList:
                // Bounding the count keeps the later stack arithmetic on A well inside int range.
                Require(instruction.A is >= 0 and <= 1_000_000, "Invalid item count.", at);
                break;
            case BytecodeOp.Jump:
            case BytecodeOp.JumpFalse:
                RequireTarget(instruction.A, function, at);
                break;
            case BytecodeOp.UnwindJump:
                var unwind = OperandAs<BytecodeUnwind>(instruction.A, function, at);
                RequireTarget(unwind.Target, function, at);
                // Only the signs are checked here; whether the depths fit the actual state at this
                // point is checked during flow analysis.
                Require(unwind.StackDepth >= 0 && unwind.ExpressionDepth >= 0 && unwind.ScopeDepth >= 0,
                        "Invalid unwind depths.",
                        at);
                break;
            case BytecodeOp.ValidateFields:
            case BytecodeOp.MakeRecord:
            case BytecodeOp.CheckUpdate:
            case BytecodeOp.UpdateRecord:
                OperandAs<BytecodeFields>(instruction.A, function, at);
                break;
            case BytecodeOp.Import:
                OperandAs<string>(instruction.A, function, at);
                RequireLocal(instruction.B, function, at);
                break;
            case BytecodeOp.CheckExport:
                // Only the flags 0 and 1 are accepted.
                Require(instruction.A is 0 or 1, "Invalid export validation flag.", at);
                break;
            case BytecodeOp.PatternPreflight:
            case BytecodeOp.PatternDeclare:
                OperandAs<BytecodePatternPlan>(instruction.A, function, at);
                break;
            case BytecodeOp.PatternMatch:
                OperandAs<BytecodePatternPlan>(instruction.A, function, at);
                RequireTarget(instruction.B, function, at);
                break;
            case BytecodeOp.Await:
                Require(function.IsAsync, "await requires an async function.", at);
                break;
            case BytecodeOp.Error:
                OperandAs<BytecodeError>(instruction.A, function, at);
                break;
            }
        }

        // Third pass: a worklist abstract interpretation from instruction 0 with an empty state.
        // states holds the single layout each reachable instruction must have, and successors
        // records outgoing edges for the cycle check. Unreachable instructions keep a null state
        // and are skipped.
        var states = new Flow?[function.InstructionCount];
        var queue = new Queue<int>();
        var successors = new List<int>[function.InstructionCount];
        VerifyFlow(0, new Flow(0, 0, Array.Empty<int>()), states, function, queue, at);
        // An instruction is queued only on its first arrival, so the loop ends after at most
        // InstructionCount iterations; a loop whose body grows a depth fails the layout match
        // instead of being walked again.
        while (queue.TryDequeue(out var ip))
        {
            at = function.Spans[ip];
            var state = states[ip]!;
            var instruction = function.Decode(ip);
            var stack = state.Stack;
            var expressions = state.Expressions;
            var scopes = state.Scopes;
            var transfers = false;
            // Set exactly once per reachable instruction, since each one is dequeued once; entries
            // for unreachable instructions stay null.
            var edges = successors[ip] = [];
            // Each case applies the opcode's stack effect after RequireStack confirms enough
            // values are present; opcodes not listed leave the layout unchanged.
            switch (instruction.Op)
            {
            case BytecodeOp.Constant:
            case BytecodeOp.HostLiteral:
            case BytecodeOp.None:
            case BytecodeOp.LoadLocal:
            case BytecodeOp.LoadCapture:
            case BytecodeOp.Closure:
            case BytecodeOp.TextStart:
            case BytecodeOp.IteratorMoveNext:
            case BytecodeOp.IteratorCurrent:
            case BytecodeOp.EvaluateConstant:
            case BytecodeOp.EvaluateHostLiteral:
            case BytecodeOp.EvaluateLocal:
            case BytecodeOp.EvaluateCapture:
                // These opcodes push one value without consuming any.
                stack++;
                break;
            case BytecodeOp.Pop:
            case BytecodeOp.Define:
            case BytecodeOp.StoreLocal:
            case BytecodeOp.StoreCapture:
            case BytecodeOp.IteratorStart:
            case BytecodeOp.PatternDeclare:
                RequireStack(1, at, ref stack);
                stack--;
                break;
            case BytecodeOp.Dup:
                RequireStack(1, at, ref stack);
                stack++;
                break;
            case BytecodeOp.Swap:
                RequireStack(2, at, ref stack);
                break;
            case BytecodeOp.DropUnder:
            case BytecodeOp.Binary:
            case BytecodeOp.Index:
            case BytecodeOp.TextAppend:
                RequireStack(2, at, ref stack);
                stack--;
                break;
            // These opcodes need one value and leave the depth unchanged.
            case BytecodeOp.Unary:
            case BytecodeOp.RequireBoolean:
            case BytecodeOp.RequireCallable:
            case BytecodeOp.ReadField:
            case BytecodeOp.CheckUpdate:
            case BytecodeOp.TextFinish:
            case BytecodeOp.Await:
                RequireStack(1, at, ref stack);
                break;
            case BytecodeOp.EnterExpression:
                expressions++;
                break;
            case BytecodeOp.LeaveExpression:
                Require(expressions > 0, "Expression depth underflow.", at);
                expressions--;
                break;
            case BytecodeOp.EnterScope:
                // The scope stack records EnterScope operand indices, so merging paths must have
                // entered the same scopes in the same order, not just the same number. A new array
                // is built each time, so arrays already stored in states are never modified.
                scopes = [.. scopes, instruction.A];
                break;
            case BytecodeOp.LeaveScope:
                Require(scopes.Length > 0, "Lexical scope underflow.", at);
                scopes = scopes[..^1];
                break;
            case BytecodeOp.Call:
                // Consumes A plus one values and leaves one; for example, depth 5 with A = 2
                // requires at least 3 and ends at 3.
                RequireStack(instruction.A + 1, at, ref stack);
                stack -= instruction.A;
                break;
            case BytecodeOp.MakeList:
                RequireStack(instruction.A, at, ref stack);
                // Consumes A values and leaves one; depth 4 with A = 3 ends at 2, and A = 0 raises
                // the depth by one.
                stack += 1 - instruction.A;
                break;
            case BytecodeOp.MakeRecord:
            {
                // The item count comes from the field table, one value per field.
                var count = OperandAs<BytecodeFields>(instruction.A, function, at).Fields.Count;
                RequireStack(count, at, ref stack);
                stack += 1 - count;
                break;
            }
            case BytecodeOp.UpdateRecord:
            {
                var count = OperandAs<BytecodeFields>(instruction.A, function, at).Fields.Count;
                // Needs one value beyond the fields; depth 6 with 2 fields ends at 4.
                RequireStack(count + 1, at, ref stack);
                stack -= count;
                break;
            }
            case BytecodeOp.Jump:
                edges.Add(instruction.A);
                // An unconditional jump has no fall-through edge.
                transfers = true;
                break;
            case BytecodeOp.JumpFalse:
                RequireStack(1, at, ref stack);
                stack--;
                // Pops the condition, then branches both to A and, below, to the next instruction.
                edges.Add(instruction.A);
                break;
            case BytecodeOp.PatternMatch:
                RequireStack(1, at, ref stack);
                stack--;
                // Works like JumpFalse, with the branch target in B.
                edges.Add(instruction.B);
                break;
            case BytecodeOp.UnwindJump:
            {
                var unwind = OperandAs<BytecodeUnwind>(instruction.A, function, at);
                // Unwinding may only shrink each depth. With depth 5 and StackDepth 2 the target
                // sees depth 2, and scopes keep only their first ScopeDepth entries.
                Require(unwind.StackDepth <= stack && unwind.ExpressionDepth <= expressions
                        && unwind.ScopeDepth <= scopes.Length,
                        "Unwind grows execution state.",
                        at);
                stack = unwind.StackDepth;
                expressions = unwind.ExpressionDepth;
                scopes = scopes[..unwind.ScopeDepth];
                edges.Add(unwind.Target);
                transfers = true;
                break;
            }
            case BytecodeOp.Return:
                Require(!function.IsEntry, "Entry function cannot return through a call frame.", at);
                // A return needs one value, but the depth below it is not constrained, and no
                // successor is added.
                RequireStack(1, at, ref stack);
                transfers = true;
                break;
            case BytecodeOp.Finish:
                // The entry function must finish with exactly one value and no open expression or
                // scope.
                Require(function.IsEntry && stack == 1 && expressions == 0 && scopes.Length == 0,
                        "Entry completion has unbalanced execution state.",
                        at);
                transfers = true;
                break;
            case BytecodeOp.Error:
                // Error ends the path with no stack requirement.
                transfers = true;
                break;
            }

            // Checked after the opcode's effect, so a push that crosses a limit fails at the
            // instruction that caused it.
            Require(stack <= 1_000_000 && expressions <= 256 && scopes.Length <= 256,
                    "Execution layout exceeds compiler limits.",
                    at);
            if (!transfers)
            {
                // Falling through past the last instruction is rejected, so every path ends in a
                // transfer opcode.
                Require(ip + 1 < function.InstructionCount, "Execution falls beyond the instruction stream.", at);
                edges.Add(ip + 1);
            }

            foreach (var edge in edges)
            {
                // Every successor receives the same post-instruction layout; an already-visited
                // target must match it exactly.
                VerifyFlow(edge, new Flow(stack, expressions, scopes), states, function, queue, at);
            }
        }

        // Cycle check: Kahn's topological ordering over reachable non-checkpoint instructions.
        // dependencies counts each such instruction's incoming edges from other such instructions;
        // edges into or out of checkpoints are not counted, which cuts every cycle that passes
        // through one.
        var dependencies = new int[function.InstructionCount];
        var reachableCount = 0;
        for (var ip = 0; ip < states.Length; ip++)
        {
            if (states[ip] is null || IsSafePoint(ip, function))
            {
                continue;
            }

            reachableCount++;
            foreach (var successor in successors[ip])
            {
                if (!IsSafePoint(successor, function))
                {
                    dependencies[successor]++;
                }
            }
        }

        // Instructions with no counted incoming edge start the ordering; the queue is empty after
        // the flow pass and is reused here.
        for (var ip = 0; ip < states.Length; ip++)
        {
            if (states[ip] is not null && !IsSafePoint(ip, function) && dependencies[ip] == 0)
            {
                queue.Enqueue(ip);
            }
        }

        var orderedCount = 0;
        // Removing an instruction lowers the count of each successor it counted into, and a
        // successor reaching zero is queued. Instructions on a cycle with no checkpoint never
        // reach zero.
        while (queue.TryDequeue(out var ip))
        {
            orderedCount++;
            foreach (var successor in successors[ip])
            {
                if (!IsSafePoint(successor, function) && --dependencies[successor] == 0)
                {
                    queue.Enqueue(successor);
                }
            }
        }

        // The counts differ exactly when some cycle among non-checkpoint instructions was never
        // drained. For example, a non-checkpoint instruction that jumps to itself keeps a count of
        // 1 and fails here.
        Require(orderedCount == reachableCount,
                "A control-flow cycle has no execution checkpoint.",
                function.Span);
    }

    /// <summary>
    /// Checks that the plan's nodes form one tree rooted at node 0, with every child index above
    /// its parent's, and that each node carries only the payload its kind allows.
    /// </summary>
    private static void VerifyPattern(BytecodePatternPlan plan, BytecodeFunction function)
    {
        var count = plan.Nodes.Count;
        Require(count > 0 && count <= BytecodeCompiler.MaxSlots, "Invalid pattern operation table.", function.Span);
        var parentCount = new int[plan.Nodes.Count];
        for (var index = 0; index < plan.Nodes.Count; index++)
        {
            var node = plan.Nodes[index];
            // A null node is reported at the function span because it has no span of its own.
            Require(node is not null && Enum.IsDefined(typeof(BytecodePatternOp), node.Op),
                    "Invalid pattern operation.",
                    function.Span);
            Require((node.Op is BytecodePatternOp.Record or BytecodePatternOp.Dictionary)
                    || node.Fields.Count == 0,
                    "Only record and dictionary patterns have field operations.",
                    node.Span);
            Require((node.Op is BytecodePatternOp.Alternative or BytecodePatternOp.List) || node.Children.Count == 0,
                    "Unexpected pattern child operations.",
                    node.Span);
            foreach (var field in node.Fields)
            {
                Require(field is not null && field.Name is not null, "Invalid pattern field operation.", node.Span);
            }

            if (node.Op == BytecodePatternOp.Capture)
            {
                // Capture nodes must name an existing local slot and carry a name.
                Require(node.Slot >= 0 && node.Slot < function.Locals.Count && node.Name is not null,
                        "Invalid pattern capture slot.",
                        node.Span);
            }

            if (node.Op == BytecodePatternOp.Literal)
            {
                Require(node.Literal is null or bool or double or string, "Invalid pattern literal object.", node.Span);
            }
            else
            {
                Require(node.Literal is null,
                        "Unexpected value payload in a nonliteral pattern operation.",
                        node.Span);
            }

            // A RestChild of -1 means no rest capture; any other value is allowed only on List
            // nodes and must point at a later Capture or DepthLimit node.
            Require(node.RestChild == -1 || node.Op == BytecodePatternOp.List,
                    "Only list patterns have rest captures.",
                    node.Span);
            if (node.RestChild != -1)
            {
                var restValid = node.RestChild > index && node.RestChild < plan.Nodes.Count
                                && plan.Nodes[node.RestChild]?.Op is BytecodePatternOp.Capture or BytecodePatternOp.DepthLimit;
                Require(restValid, "Invalid list rest capture operation.", node.Span);
            }

            // Children, field children and the rest child all count as edges. Each must point
            // forward, which rules out cycles, and each node may gain only one parent.
            foreach (var child in node.Children.Concat(node.Fields.Select(static field => field.Child))
                                            .Concat(node.RestChild == -1 ? [] : [node.RestChild]))
            {
                Require(child > index && child < plan.Nodes.Count, "Pattern children must form a forward, acyclic tree.", node.Span);
                Require(++parentCount[child] == 1, "Pattern operation has multiple parents.", node.Span);
            }
        }

        // Every node except the root must have exactly one parent. For example, nodes 0 -> 1 and 0
        // -> 2 pass, while leaving node 2 unreferenced fails here.
        Require(parentCount.Skip(1).All(static parent => parent == 1), "Unreachable pattern operations.", function.Span);
    }

    /// <summary>
    /// DoesNotReturnIf(false) tells nullable flow analysis that the condition holds after the call,
    /// so checks such as node is not null let later code dereference without warnings.
    /// </summary>
    private static void Require([DoesNotReturnIf(false)] bool condition, string message, SourceSpan at)
    {
        if (!condition)
        {
            throw Failure(message, at);
        }
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so callers can use it in throw expressions;
    /// every message gets the same prefix and code.
    /// </summary>
    private static TeltezoException Failure(string message, SourceSpan at) =>
        new("TL2121", "Invalid bytecode: " + message, at);

    /// <summary>
    /// amount is how many values the opcode needs on the stack.
    /// </summary>
    private static void RequireStack(int amount, SourceSpan at, ref int stack) =>
        Require(stack >= amount, "Operand stack underflow.", at);

    /// <summary>
    /// An instruction counts as a checkpoint when its opcode falls in one of the listed ranges;
    /// the cycle check requires every loop to contain one.
    /// </summary>
    private static bool IsSafePoint(int ip, BytecodeFunction function) =>
        function.Decode(ip).Op is <= BytecodeOp.EnterExpression or (>= BytecodeOp.PatternPreflight and <= BytecodeOp.PatternMatch) or (>= BytecodeOp.EvaluateConstant and <= BytecodeOp.EvaluateCapture);

    private static void RequireLocal(int slot, BytecodeFunction function, SourceSpan at) =>
        Require(slot >= 0 && slot < function.Locals.Count, "Invalid local slot.", at);

    private static void RequireCapture(int slot, BytecodeFunction function, SourceSpan at) =>
        Require(slot >= 0 && slot < function.Captures.Count, "Invalid capture slot.", at);

    private static void RequireTarget(int target, BytecodeFunction function, SourceSpan at) =>
        Require(target >= 0 && target < function.InstructionCount, "Invalid branch target.", at);

    /// <summary>
    /// Bounds-checks the index and returns the raw entry, which may be null.
    /// </summary>
    private static object? ConstantOperand(int operand, BytecodeFunction function, SourceSpan at)
    {
        Require(operand >= 0 && operand < function.Operands.Count, "Invalid operand index.", at);
        return function.Operands[operand];
    }

    /// <summary>
    /// A null entry fails the is T test, so OperandAs never returns null and the cast after the
    /// check cannot fail.
    /// </summary>
    private static T OperandAs<T>(int operand, BytecodeFunction function, SourceSpan at)
    {
        Require(ConstantOperand(operand, function, at) is T,
                "Expected " + typeof(T).Name + " operand.",
                at);
        return (T)function.Operands[operand];
    }

    /// <summary>
    /// Merges an incoming layout into the target's state: the first arrival records it and queues
    /// the target, and later arrivals must match it exactly.
    /// </summary>
    private static void VerifyFlow(int target,
                                   Flow incoming,
                                   Flow?[] states,
                                   BytecodeFunction function,
                                   Queue<int> queue,
                                   SourceSpan at)
    {
        RequireTarget(target, function, at);
        if (states[target] is { } existing)
        {
            // SequenceEqual compares the scope lists by content, since array equality inside the
            // Flow record would compare references. A mismatch is reported at the target's span.
            Require(existing.Stack == incoming.Stack
                    && existing.Expressions == incoming.Expressions
                    && existing.Scopes.SequenceEqual(incoming.Scopes),
                    "Branch paths disagree on execution layout.",
                    function.Spans[target]);
            return;
        }

        states[target] = incoming;
        queue.Enqueue(target);
    }

    /// <summary>
    /// The layout tracked per instruction: stack depth, open expression count and the EnterScope
    /// operand indices currently open.
    /// </summary>
    private sealed record Flow(int Stack, int Expressions, int[] Scopes);
}
