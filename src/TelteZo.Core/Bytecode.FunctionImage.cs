/*
 * Packs a compiled function's instructions into a byte image in which each instruction takes 13
 * bytes. It then decodes every slot straight back into a typed array, so the bytes and the decoded
 * view always agree. Operands, source spans, locals and parameter metadata are copied into arrays
 * once, when the object is built, and exposed read-only. Instruction operands A, B and C are plain
 * integers. How each one is read depends on the opcode, for example as an index into the operand
 * table or the locals table. An image groups functions, and the first function is the entry.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace TelteZo.Core;

/// <summary>A fixed-width, validated function instruction stream plus typed operand and metadata tables.</summary>
internal sealed class BytecodeFunction
{
    /// <summary>
    /// The width is one opcode byte followed by A, B and C as 32-bit little-endian integers. For
    /// example, instruction 2 occupies bytes 26 to 38.
    /// </summary>
    public const int InstructionWidth = 13;
    private readonly byte[] code;
    private readonly BytecodeInstruction[] decoded;
    private readonly object?[] operands;
    private readonly SourceSpan[] spans;

    internal BytecodeFunction(
        string name,
        SourceSpan span,
        bool isEntry,
        IEnumerable<string> parameters,
        IEnumerable<int> parameterSlots,
        IEnumerable<BytecodeLocal> locals,
        IEnumerable<BytecodeInitialBinding> initialBindings,
        IEnumerable<BytecodeReference> captures,
        IEnumerable<object?> operands,
        IEnumerable<BytecodeInstruction> instructions,
        IEnumerable<SourceSpan> spans)
    {
        Name = name; Span = span; IsEntry = isEntry;
        Parameters = Array.AsReadOnly(parameters.ToArray());
        ParameterSlots = Array.AsReadOnly(parameterSlots.ToArray());
        Locals = Array.AsReadOnly(locals.ToArray());
        InitialBindings = Array.AsReadOnly(initialBindings.ToArray());
        Captures = Array.AsReadOnly(captures.ToArray());
        this.operands = operands.ToArray();
        this.spans = spans.ToArray();
        Operands = Array.AsReadOnly(this.operands);
        Spans = Array.AsReadOnly(this.spans);
        // The comparison is ordinal. For example, parameters (a, b, a) give 2 distinct names
        // against a count of 3, so the flag is true.
        HasDuplicateParameters = Parameters.Distinct(StringComparer.Ordinal).Count() != Parameters.Count;
        var instructionArray = instructions.ToArray();
        // The multiplication is checked, so an instruction count whose byte size would overflow an
        // int throws OverflowException instead of producing a short buffer.
        this.code = new byte[checked(instructionArray.Length * InstructionWidth)];
        for (var index = 0; index < instructionArray.Length; index++)
        {
            var instruction = instructionArray[index];
            var destination = this.code.AsSpan(index * InstructionWidth, InstructionWidth);
            // The opcode is stored as one byte, so the cast keeps only the low 8 bits of the enum
            // value.
            destination[0] = (byte)instruction.Op;
            BinaryPrimitives.WriteInt32LittleEndian(destination[1..], instruction.A);
            BinaryPrimitives.WriteInt32LittleEndian(destination[5..], instruction.B);
            BinaryPrimitives.WriteInt32LittleEndian(destination[9..], instruction.C);
        }
        decoded = new BytecodeInstruction[instructionArray.Length];
        // This decodes from the bytes just written rather than copying the input instructions. The
        // typed view therefore reflects exactly what the image holds.
        for (var index = 0; index < decoded.Length; index++) decoded[index] = Decode(index);
    }

    public BytecodeInstruction Decode(int index)
    {
        // Each call decodes the bytes again and returns a fresh instruction. ReadInstruction
        // instead returns the value cached when the function was built.
        var source = code.AsSpan(checked(index * InstructionWidth), InstructionWidth);
        return new BytecodeInstruction((BytecodeOp)source[0], BinaryPrimitives.ReadInt32LittleEndian(source[1..]), BinaryPrimitives.ReadInt32LittleEndian(source[5..]), BinaryPrimitives.ReadInt32LittleEndian(source[9..]));
    }

    /// <summary>
    /// Verifier-certified operation list. The compact code bytes remain the canonical image
    /// for serialization and diagnostics; dispatch uses the immutable typed operation view.
    /// </summary>
    public BytecodeInstruction ReadInstruction(int index) => decoded[index];

    /// <summary>Installation-local operands remain immutable references into the verified image arena.</summary>
    public object? ReadOperand(int index) => operands[index];
    public SourceSpan ReadSpan(int index) => spans[index];
    public string Name { get; }
    public SourceSpan Span { get; }
    public bool IsEntry { get; }
    public bool IsAsync { get; init; }
    public IReadOnlyList<string> Parameters { get; }
    public IReadOnlyList<int> ParameterSlots { get; }
    public IReadOnlyList<BytecodeLocal> Locals { get; }
    public IReadOnlyList<BytecodeInitialBinding> InitialBindings { get; }
    public IReadOnlyList<BytecodeReference> Captures { get; }
    public IReadOnlyList<string> CaptureNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<TypeAnnotation?> ParameterTypes { get; init; } = Array.Empty<TypeAnnotation?>();
    public TypeAnnotation? ReturnType { get; init; }
    public IReadOnlyList<object?> Operands { get; }
    public IReadOnlyList<SourceSpan> Spans { get; }
    /// <summary>
    /// This is derived from the byte length. For example, 39 bytes give 3 instructions.
    /// </summary>
    public int InstructionCount => code.Length / InstructionWidth;
    public int ByteLength => code.Length;
    public bool HasDuplicateParameters { get; }
}

internal sealed class BytecodeImage(IEnumerable<BytecodeFunction> functions, int hostLiteralCount = 0)
{
    public const int FormatVersion = 1;
    public IReadOnlyList<BytecodeFunction> Functions { get; } = Array.AsReadOnly(functions.ToArray());
    /// <summary>
    /// This throws if the image has no functions. Callers rely on function 0 being the entry
    /// function.
    /// </summary>
    public BytecodeFunction Entry => Functions[0];
    public int HostLiteralCount { get; } = hostLiteralCount;
}
