/*
 * Checks a pattern-matching plan once, when it is built, and records the verdicts as flags. A plan
 * is a flat array of nodes that point to later nodes by index. The plan constructor fills a parent
 * table while walking the array, which ensures that the indices form one tree rooted at node 0.
 * The same walk checks each node against the rules for its operation. It also yields three facts
 * that callers read later: whether the plan can be matched, whether it can also serve as a
 * declaration, and whether it binds any names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelteZo.Core;

/// <summary>
/// Name is the key of a record or dictionary entry, and Child is the index of the node that matches
/// that entry's value.
/// </summary>
internal sealed record BytecodePatternField(string Name, SourceSpan Span, int Child);

/// <summary>
/// A stable operand-table plan. Source AST/value objects stay data; all matching
/// dispatch is through these typed operations and their serialized child indices.
/// </summary>
internal sealed class BytecodePatternNode(
    BytecodePatternOp op,
    SourceSpan span,
    int slot = -1,
    string? name = null,
    object? literal = null,
    bool allowRest = false,
    IEnumerable<int>? children = null,
    IEnumerable<BytecodePatternField>? fields = null,
    int restChild = -1)
{
    /// <summary>
    /// Private copies that back the span views. Children and Fields below are separate copies of
    /// the same input.
    /// </summary>
    private readonly int[] children = (children ?? []).ToArray();
    private readonly BytecodePatternField[] fields = (fields ?? []).ToArray();

    public BytecodePatternOp Op { get; } = op;
    public SourceSpan Span { get; } = span;
    public int Slot { get; } = slot;
    public string? Name { get; } = name;
    public object? Literal { get; } = literal;
    public bool AllowRest { get; } = allowRest;
    /// <summary>
    /// The value -1 means there is no rest node. The plan accepts any other value only on a list
    /// that allows a rest and points at a capture node.
    /// </summary>
    public int RestChild { get; } = restChild;
    public IReadOnlyList<int> Children { get; } = Array.AsReadOnly((children ?? []).ToArray());
    public IReadOnlyList<BytecodePatternField> Fields { get; } = Array.AsReadOnly((fields ?? []).ToArray());

    public ReadOnlySpan<int> ChildSpan => children;
    public ReadOnlySpan<BytecodePatternField> FieldSpan => fields;
}

internal sealed class BytecodePatternPlan
{
    private readonly BytecodePatternNode[] nodes;
    /// <summary>
    /// Holds the parent index of each node, with -1 meaning no parent. It is filled only by
    /// RegisterChild during certification.
    /// </summary>
    private readonly int[] parents;

    public BytecodePatternPlan(IEnumerable<BytecodePatternNode> nodes, bool isConstant)
    {
        this.nodes = nodes.ToArray();
        Nodes = Array.AsReadOnly(this.nodes);
        IsConstant = isConstant;
        parents = new int[this.nodes.Length];
        // This must run before Certify. RegisterChild treats -1 as "not yet claimed", so a child
        // claimed by two parents can be detected.
        Array.Fill(parents, -1);
        (KnownValidMatch, KnownValidDeclaration, HasCaptures) = Certify();
    }

    /// <summary>
    /// Verifier-certified public operation list. Certification rejects malformed children
    /// before execution.
    /// </summary>
    public IReadOnlyList<BytecodePatternNode> Nodes { get; }
    /// <summary>
    /// This is stored as given; nothing in this class checks it.
    /// </summary>
    public bool IsConstant { get; }
    public bool KnownValidMatch { get; }
    /// <summary>
    /// This is true only when KnownValidMatch is true, the root is a record, list or dictionary,
    /// and no literal or alternative node appears anywhere.
    /// </summary>
    public bool KnownValidDeclaration { get; }
    public bool HasCaptures { get; }

    public BytecodePatternNode ReadNode(int index) => nodes[index];
    public int ReadParent(int index) => parents[index];
    /// <summary>
    /// Makes one pass in index order and keeps going after the first failure, so every node still
    /// registers its children. An empty plan or a null node makes the plan invalid. Capture names
    /// must be unique across the whole plan, not only within one branch.
    /// </summary>
    private (bool Valid, bool Declaration, bool Captures) Certify()
    {
        var valid = nodes.Length > 0;
        var declarationValid = valid;
        var captures = false;
        var bindings = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < nodes.Length; index++)
        {
            var node = nodes[index];
            if (node is null)
            {
                valid = false;
                continue;
            }

            // A declaration needs a structural root. For example, a plan that is only a single
            // capture can still match, but it cannot declare.
            if (index == 0 && node.Op is not (BytecodePatternOp.Record or BytecodePatternOp.List or BytecodePatternOp.Dictionary))
                declarationValid = false;

            // Only record and dictionary nodes carry name/value field tables.
            if (node.Op is not (BytecodePatternOp.Record or BytecodePatternOp.Dictionary) && node.Fields.Count > 0) valid = false;

            // List owns RestChild separately. Only list and alternative nodes carry child indices.
            if (node.Op is not (BytecodePatternOp.List or BytecodePatternOp.Alternative) && node.Children.Count > 0)
                valid = false;

            foreach (var child in node.ChildSpan) RegisterChild(index, child, ref valid);
            if (node.RestChild != -1)
            {
                RegisterChild(index, node.RestChild, ref valid);
                // A rest child is accepted only on a list with AllowRest set whose target is a
                // capture node. Any other combination, including a rest on a non-list node, makes
                // the plan invalid.
                if (node.Op == BytecodePatternOp.List && node.AllowRest && node.RestChild >= 0 && node.RestChild < nodes.Length &&
                    nodes[node.RestChild] is not null && nodes[node.RestChild].Op == BytecodePatternOp.Capture)
                {
                    // The spread target is definite only when it is the exact capture
                    // created for that spread.
                }
                else valid = false;
            }
            foreach (var field in node.FieldSpan)
            {
                if (field is null) valid = false;
                else RegisterChild(index, field.Child, ref valid);
            }

            switch (node.Op)
            {
                case BytecodePatternOp.Wildcard: break;
                case BytecodePatternOp.List: break;
                case BytecodePatternOp.Capture:
                    captures = true;
                    // The capture is rejected if its name is missing, is not accepted by the
                    // parser as a binding name, or was already bound elsewhere in the plan.
                    if (node.Name is null || !Parser.IsPatternBindingName(node.Name) || !bindings.Add(node.Name)) valid = false;
                    break;
                case BytecodePatternOp.Record:
                    var fieldNames = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var field in node.FieldSpan)
                        if (field is null || !Parser.IsIdentifierName(field.Name) || !fieldNames.Add(field.Name)) valid = false;
                    break;
                case BytecodePatternOp.Dictionary:
                    var keys = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var field in node.FieldSpan)
                        if (field is null || field.Name is null || !keys.Add(field.Name)) valid = false;
                    break;
                case BytecodePatternOp.Literal:
                    declarationValid = false;
                    // Only none, strings, booleans and finite doubles may be literals, so NaN and
                    // the infinities are rejected.
                    if (node.Literal is not (null or string or bool or double) || (node.Literal is double literal && !double.IsFinite(literal))) valid = false;
                    break;
                case BytecodePatternOp.Alternative:
                    declarationValid = false;
                    // An alternative must have at least two branches, and every branch must be a
                    // literal node. For example, children [3, 4] pass only if nodes 3 and 4 are
                    // both literals.
                    if (node.Children.Count < 2) valid = false;
                    foreach (var child in node.ChildSpan)
                        if (child < 0 || child >= nodes.Length || nodes[child] is not { Op: BytecodePatternOp.Literal }) valid = false;
                    break;
                default: valid = false; break;
            }
        }
        // Node 0 is the root. Every other node must have been claimed as a child by exactly one
        // parent.
        for (var index = 1; index < parents.Length; index++) if (parents[index] == -1) valid = false; // strict tree: no unreachable branch data
        return (valid, valid && declarationValid, captures);
    }

    /// <summary>
    /// A child must come after its parent and lie inside the array. Because of this rule, no cycle
    /// can form. For example, node 2 may claim node 5, but it may not claim node 1 or node 2. A
    /// second claim on the same node fails because its slot is no longer -1.
    /// </summary>
    private void RegisterChild(int parent, int child, ref bool valid)
    {
        if (child <= parent || child >= parents.Length || parents[child] != -1) { valid = false; return; }
        parents[child] = parent;
    }
}

internal enum BytecodePatternOp : byte
{
    Wildcard,
    Capture,
    Literal,
    InvalidLiteral,
    List,
    Record,
    Dictionary,
    Alternative,
    DepthLimit
}
