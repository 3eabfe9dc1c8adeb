/*
 * Defines immutable records for bytecode instructions, operand references, locals, bindings,
 * operator spans, errors and unwind targets, plus two list wrappers. BytecodeScope and
 * BytecodeFields copy their input once into a private array and expose it as both a read-only list
 * and a span. BytecodeFields also records its first repeated field name when it is built.
 */
using System.Linq;

namespace TelteZo.Core;

internal readonly record struct BytecodeInstruction(
    BytecodeOp Op,
    int A = 0,
    int B = 0,
    int C = 0);

internal readonly record struct BytecodeReference(bool IsCapture, int Index);

internal sealed record BytecodeLocal(
    string Name,
    bool IsConstant,
    bool TopLevel,
    bool Temporary,
    SourceSpan Span)
{
    public TypeAnnotation? Annotation { get; init; }
}

internal sealed record BytecodeInitialBinding(int Slot, string Name);

internal sealed record BytecodeBinary(string Operator, SourceSpan Left, SourceSpan Right);

internal sealed record BytecodeError(string Code, string Message);

internal sealed record BytecodeUnwind(int Target, int StackDepth, int ExpressionDepth, int ScopeDepth);

internal sealed record BytecodeField(string Name, SourceSpan Span);

internal sealed class BytecodeScope
{
    /// <summary>
    /// Slots and SlotSpan both view this one array, so they always show the same slots.
    /// </summary>
    private readonly int[] items;

    public BytecodeScope(IEnumerable<int> slots)
    {
        items = slots.ToArray();
        Slots = Array.AsReadOnly(items);
    }
    public IReadOnlyList<int> Slots { get; }
    public ReadOnlySpan<int> SlotSpan => items;
}

internal sealed class BytecodeFields
{
    private readonly BytecodeField[] items;

    public BytecodeFields(IEnumerable<BytecodeField> fields)
    {
        this.items = fields.ToArray();
        Fields = Array.AsReadOnly(items);
        // Computed once here, and nothing below writes to the array, so the result stays valid.
        FirstDuplicate = FindDuplicate(items);
    }

    public IReadOnlyList<BytecodeField> Fields { get; }
    public ReadOnlySpan<BytecodeField> FieldSpan => items;
    public BytecodeField? FirstDuplicate { get; }
    private static BytecodeField? FindDuplicate(BytecodeField[] fields)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Comparison is ordinal, so "a" and "A" count as different names, and null entries are
        // skipped. For names x, y, x, the second x is returned; empty input gives null.
        foreach (var field in fields) if (field is not null && !names.Add(field.Name)) return field;

        return null;
    }
}

internal enum BytecodeOp : byte
{
    Tick,
    EnterExpression,
    LeaveExpression,
    Constant,
    None,
    HostLiteral,
    Pop,
    Dup,
    Swap,
    DropUnder,
    LoadLocal,
    LoadCapture,
    CheckNew,
    Define,
    CheckAssignLocal,
    CheckAssignCapture,
    StoreLocal,
    StoreCapture,
    EnterScope,
    LeaveScope,
    ValidateParameters,
    Closure,
    Unary,
    Binary,
    RequireBoolean,
    RequireCallable,
    Call,
    Await,
    Jump,
    JumpFalse,
    Return,
    Finish,
    UnwindJump,
    MakeList,
    ValidateFields,
    MakeRecord,
    ReadField,
    CheckUpdate,
    UpdateRecord,
    Index,
    TextStart,
    TextAppend,
    TextFinish,
    IteratorStart,
    IteratorMoveNext,
    IteratorCurrent,
    IteratorClose,
    Import,
    PatternPreflight,
    PatternDeclare,
    PatternMatch,
    CheckExport,
    EvaluateConstant,
    EvaluateHostLiteral,
    EvaluateLocal,
    EvaluateCapture,
    DebugPoint,
    Error
}
