/*
 * Produces text listings of compiled bytecode. A script or each module of a program is resolved,
 * compiled with a null second argument, and then verified. After that, every function is written
 * out with its header, its locals and one line per instruction. All text passes through Append,
 * which enforces a character limit and uses the span of the code being printed as the error
 * location. Modules that are standard-library exports or native paths get a placeholder line
 * instead of a listing.
 */
using System;
using System.Globalization;
using System.Linq;

namespace TelteZo.Core;

/// <summary>Host tooling for immutable bytecode images; it never evaluates user source.</summary>
public static class BytecodeTools
{
    /// <summary>
    /// The cap is 4,194,304 characters, counted as UTF-16 chars, not bytes.
    /// </summary>
    private const int MaxOutputLength = 4 * 1024 * 1024;

    public static string Disassemble(Script script)
    {
        ArgumentNullException.ThrowIfNull(script);
        // Resolution must succeed before compilation is attempted.
        Resolver.Check(script);
        return Disassemble(BytecodeCompiler.Compile(script, null));
    }
    public static string Disassemble(ModuleProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);
        Resolver.Check(program);
        var output = new System.Text.StringBuilder();
        foreach (var module in program.Modules)
        {
            Append(output, "module " + module.Id + "\n", module.Script.Span);
            if (StandardLibrary.TryGetExports(module.Id, out _) || RuntimeHost.IsNativePath(module.Id))
            {
                Append(output, "  native module (no script instructions)\n\n", module.Script.Span);
                continue;
            }
            // The inner listing is capped on its own. When it is appended here it is counted again
            // against the running total, so the whole program output stays under the same cap.
            Append(output, Disassemble(BytecodeCompiler.Compile(module.Script, null)), module.Script.Span);
        }
        return output.ToString();
    }

    internal static string Disassemble(BytecodeImage image)
    {
        // Verification runs before any table is read. Detail indexes Operands and Locals using A
        // without checking bounds itself.
        BytecodeVerifier.Verify(image);
        var output = new System.Text.StringBuilder();
        Append(output, $"TelteZo bytecode format {BytecodeImage.FormatVersion}\n", image.Entry.Span);
        for (var functionIndex = 0; functionIndex < image.Functions.Count; functionIndex++)
        {
            var function = image.Functions[functionIndex];
            Append(output, $"\nfunction {functionIndex}: {function.Name}({string.Join(", ", function.Parameters)})\n", function.Span);
            Append(output, $"  {function.InstructionCount} instructions; {function.ByteLength} bytes; {function.Locals.Count} locals; {function.Captures.Count} captures\n", function.Span);
            for (var slot = 0; slot < function.Locals.Count; slot++)
                Append(output, $"  local {slot}: {function.Locals[slot].Name}{(function.Locals[slot].IsConstant ? " (fixed)" : "")}\n", function.Span);
            for (var index = 0; index < function.InstructionCount; index++)
            {
                var instruction = function.Decode(index);
                var span = function.Spans[index];
                var detail = Detail(function, instruction);
                // Each line shows the index padded to five digits, the opcode name in a 22-wide
                // column, A, B and C right-aligned to width 6, and then the source line:column and
                // the detail. For example, index 7 prints as 00007.
                Append(output, $"  {index:D5}  {OpcodeName(instruction.Op),-22} {instruction.A,6} {instruction.B,6} {instruction.C,6}  ; {span.Line}:{span.Column}{detail}\n", span);
            }
        }
        return output.ToString();
    }

    /// <summary>
    /// Operand A is read according to the opcode. For some opcodes it indexes the operand table,
    /// shown as a scalar or as a typed operand summary. For others it indexes the locals, shown by
    /// name. All other opcodes add no detail.
    /// </summary>
    private static string Detail(BytecodeFunction function, BytecodeInstruction instruction)
    {
        return instruction.Op switch
        {
            BytecodeOp.Constant or BytecodeOp.Unary or BytecodeOp.ReadField or BytecodeOp.Import or BytecodeOp.EvaluateConstant => " " + Scalar(function.Operands[instruction.A]),
            BytecodeOp.LoadLocal or BytecodeOp.CheckNew or BytecodeOp.Define or BytecodeOp.CheckAssignLocal or BytecodeOp.StoreLocal or BytecodeOp.EvaluateLocal => " " + function.Locals[instruction.A].Name,
            BytecodeOp.Binary => " " + ((BytecodeBinary)function.Operands[instruction.A]!).Operator,
            BytecodeOp.PatternPreflight or BytecodeOp.PatternDeclare or BytecodeOp.PatternMatch => $" {((BytecodePatternPlan)function.Operands[instruction.A]!).Nodes.Count} pattern operations",
            BytecodeOp.UnwindJump => $" target={((BytecodeUnwind)function.Operands[instruction.A]!).Target} stack={((BytecodeUnwind)function.Operands[instruction.A]!).StackDepth} expressions={((BytecodeUnwind)function.Operands[instruction.A]!).ExpressionDepth} scopes={((BytecodeUnwind)function.Operands[instruction.A]!).ScopeDepth}",
            BytecodeOp.Error => " " + ((BytecodeError)function.Operands[instruction.A]!).Code,
            _ => ""
        };
    }
    private static string Scalar(object? value) => value switch
    {
        null => "none", bool flag => flag ? "true" : "false", double number => number.ToString("R", CultureInfo.InvariantCulture),
        string text => "\"" + (text.Length > 100 ? text[..100] + "..." : text).Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\r", "\\r", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal).Replace("\t", "\\t", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"", _ => "<metadata>"
    };
    /// <summary>
    /// Converts PascalCase to upper snake case. For example, LoadLocal becomes LOAD_LOCAL, with an
    /// underscore added before each uppercase letter after the first.
    /// </summary>
    private static string OpcodeName(BytecodeOp op)
    {
        var text = op.ToString();
        var output = new System.Text.StringBuilder(text.Length + 8);
        for (var index = 0; index < text.Length; index++)
        {
            if (index > 0 && char.IsUpper(text[index])) output.Append('_');
            output.Append(char.ToUpperInvariant(text[index]));
        }
        return output.ToString();
    }
    private static void Append(System.Text.StringBuilder output, string text, SourceSpan at)
    {
        // The sum is computed as a long so that it cannot overflow. The check runs before
        // appending, so the builder never exceeds the cap; the error carries the span of the text
        // that failed to fit.
        if (output.Length + (long)text.Length > MaxOutputLength) throw new TeltezoException("TL2120", $"Disassembly output limit exceeded ({MaxOutputLength} characters).", at);
        output.Append(text);
    }
}
