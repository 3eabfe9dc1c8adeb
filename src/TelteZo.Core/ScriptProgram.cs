/*
 * Holds a loaded and semantically checked module graph, from which many isolated invocations can
 * be created. `Load` resolves the graph through `ModuleLoader` and checks it with `Resolver`. The
 * constructor then copies the source texts and derives the entry module's export names, spans and
 * function metadata. Bytecode for user modules is compiled only on first access to `Bytecode` or
 * `DebugLocations`, at most once across threads. A compile failure is stored as plain data and
 * rethrown as a new exception on every access. `CreateInstance` hands this shared program to each
 * `ScriptInstance`.
 */
using System.Collections.ObjectModel;

namespace TelteZo.Core;

/// <summary>
/// Immutable, already checked package/module graph. Create many instances from
/// it; graph loading and semantic checking are separate, pure stages.
/// </summary>
public sealed class ScriptProgram
{
    /// <summary>
    /// Holds either the compiled images or the captured failure, never both.
    /// </summary>
    private readonly Lazy<BytecodePreparation> bytecode;

    internal ModuleProgram Graph { get; }
    internal RuntimeHost Host { get; }
    internal IReadOnlyDictionary<Script, BytecodeImage> Bytecode
    {
        get
        {
            BytecodePreparation preparation = bytecode.Value;
            // A new exception is built for each access, so callers never share or change one
            // exception's call and import stacks.
            if (preparation.Failure is not null) throw preparation.Failure.CreateException();
            // `Images` is non-null whenever `Failure` is null, as the lazy factory builds only
            // those two shapes.
            return preparation.Images!;
        }
    }

    internal IReadOnlyDictionary<string, SourceSpan> ExportSpans { get; }

    /// <summary>The identifier of the entry module.</summary>
    public string EntryPath => Graph.Entry.Id;

    /// <summary>The loaded source text of each module, keyed by module identifier.</summary>
    public IReadOnlyDictionary<string, string> SourceTexts { get; }

    /// <summary>The names exported by the entry module.</summary>
    public IReadOnlyList<string> Exports { get; }

    /// <summary>Callable metadata for the functions exported by the entry module.</summary>
    public IReadOnlyDictionary<string, ScriptFunctionInfo> DeclaredFunctions { get; }

    /// <summary>Distinct source locations where a debugger may stop.</summary>
    public IReadOnlyList<SourceSpan> DebugLocations =>
        Array.AsReadOnly(Bytecode.Values
            .SelectMany(image => image.Functions)
            .Where(function => !function.IsEntry)
            .SelectMany(function => Enumerable.Range(0, function.InstructionCount)
                .Where(index => function.ReadInstruction(index).Op == BytecodeOp.DebugPoint)
                .Select(function.ReadSpan))
            .Distinct()
            .ToArray());

    /// <summary>
    /// Private, so every instance comes through `Load` after the graph has been checked.
    /// </summary>
    private ScriptProgram(
        ModuleProgram graph,
        RuntimeHost host,
        IReadOnlyDictionary<string, string> sources)
    {
        Graph = graph;
        Host = host;
        // After module loading and semantic checking, compile every user script
        // and report ordinary Teltezo syntax diagnostics from that phase. The lock is
        // thread-safe for concurrent instantiations without retaining bytecode
        // in an immutable program that may never execute a function.
        bytecode = new Lazy<BytecodePreparation>(() =>
        {
            try
            {
                // Keys compare by reference, so lookups need the exact `Script` object taken from
                // the graph, and two equal-looking scripts stay separate.
                Dictionary<Script, BytecodeImage> compiled = new(ReferenceEqualityComparer.Instance);
                foreach (var module in graph.Modules)
                {
                    // Standard/native modules are installed by the VM and are not
                    // user bytecode functions.
                    if (StandardLibrary.IsStandardPath(module.Id)
                        || RuntimeHost.IsNativePath(module.Id)) continue;
                    // Compiling stops at the first module that throws, so no partial image set is
                    // ever published.
                    compiled.Add(module.Script, BytecodeCompiler.Compile(module.Script));
                }
                return new BytecodePreparation(new ReadOnlyDictionary<Script, BytecodeImage>(compiled), null);
            }
            catch (TeltezoException ex)
            {
                // Only `TeltezoException` becomes a stored failure. Any other exception escapes the
                // factory, and `Lazy` in this mode caches it and rethrows it on each access.
                return new BytecodePreparation(null, new BytecodeFailure(ex));
            }
        }, LazyThreadSafetyMode.ExecutionAndPublication);
        // Uses the graph's comparer, so source lookups by module identifier match how the graph
        // compares identifiers.
        SourceTexts = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(sources, graph.Comparer));
        // Materialized once, because `ExportDeclarations` is a lazy iterator and both `Exports`
        // and `ExportSpans` are built from it.
        var declarations = ExportDeclarations(graph).ToArray();
        Exports = Array.AsReadOnly(declarations.Select(item => item.Id).ToArray());
        ExportSpans = new ReadOnlyDictionary<string, SourceSpan>(
            declarations.ToDictionary(
                item => item.Id,
                item => item.Span,
                StringComparer.Ordinal));
        // Recover callable metadata for exported functions from their declarations.
        var functions = new Dictionary<string, ScriptFunctionInfo>(StringComparer.Ordinal);
        // Only function exports get metadata, so an exported binding appears in `Exports` but not
        // in `DeclaredFunctions`. The parameter count is passed twice, once as the minimum and
        // once as the maximum, since no optional parameters are derived here.
        foreach (var export in graph.Entry.Script.Statements.OfType<ExportStmt>())
            if (export.Declaration is FunctionStmt function)
                functions.Add(function.Name, new ScriptFunctionInfo(
                    function.Name,
                    function.Parameters.Count,
                    function.Parameters.Count,
                    function.Parameters,
                    function.Span) { IsAsync = function.IsAsync });
        DeclaredFunctions = new ReadOnlyDictionary<string, ScriptFunctionInfo>(functions);
    }

    /// <summary>Load a physical entry path through the explicit common resolver.</summary>
    public static ScriptProgram Load(
        string entryPath,
        RuntimeHost? host = null,
        IModuleSource? source = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(entryPath);
        // With no host given, a fresh `RuntimeHost` is used, and the same host is kept on the
        // program.
        host ??= new RuntimeHost();
        ModuleLoader loader = new(source, host);
        ModuleProgram graph = loader.Load(entryPath);
        // Semantic checking runs here. Bytecode compilation waits until first use.
        Resolver.Check(graph);
        // Read after `Load`, so the texts of every module loaded for the graph are included.
        return new ScriptProgram(graph, host, loader.SourceTexts);
    }

    /// <summary>Create one mutable isolated invocation of this checked program.</summary>
    public ScriptInstance CreateInstance(
        ScriptInstanceOptions? options = null,
        CancellationToken cancellationToken = default)
        => new(this, options ?? new ScriptInstanceOptions(), cancellationToken);

    /// <summary>
    /// Yields declarations in statement order. A statement exporting anything but a function or a
    /// binding throws during enumeration.
    /// </summary>
    internal static IEnumerable<(string Id, SourceSpan Span)> ExportDeclarations(ModuleProgram graph)
    {
        // Entry exports are emitted from their export statements. Without any,
        // the entry's export names are used as a fallback.
        var declarations = graph.Entry.Script.Statements.OfType<ExportStmt>().ToArray();
        foreach (var export in declarations)
            yield return export.Declaration switch
            {
                FunctionStmt function => (function.Name, function.Span),
                BindingStmt binding => (binding.Name, binding.Span),
                _ => throw new InvalidOperationException("A checked export must name a function or binding."),
            };
        // The fallback applies only when the entry has no export statements. With entry exports
        // "b" and "a", it yields "a" and then "b", both carrying the whole script's span.
        if (declarations.Length == 0)
            foreach (string name in graph.Entry.Exports.OrderBy(item => item, StringComparer.Ordinal))
                yield return (name, graph.Entry.Script.Span);
    }

    private sealed record BytecodePreparation(
        IReadOnlyDictionary<Script, BytecodeImage>? Images,
        BytecodeFailure? Failure);

    /// <summary>
    /// Keeps copies of the exception's values, including array snapshots of both stacks, so later
    /// changes to the original exception cannot alter what is rethrown.
    /// </summary>
    private sealed class BytecodeFailure
    {
        private readonly string code;
        private readonly string message;
        private readonly SourceSpan span;
        private readonly bool incomplete;
        private readonly string[] calls;
        private readonly string[] imports;

        public BytecodeFailure(TeltezoException exception)
        {
            code = exception.Code;
            message = exception.Message;
            span = exception.Span;
            incomplete = exception.IsIncompleteInput;
            calls = exception.CallStack.ToArray();
            imports = exception.ImportStack.ToArray();
        }

        public TeltezoException CreateException()
        {
            TeltezoException exception = new(code, message, span)
            {
                IsIncompleteInput = incomplete
            };
            exception.CallStack.AddRange(calls);
            exception.ImportStack.AddRange(imports);
            return exception;
        }
    }
}

/// <summary>Per-instance execution limits and I/O redirection.</summary>
public sealed class ScriptInstanceOptions
{
    /// <summary>Maximum number of interpreter steps for one invocation.</summary>
    public int MaxSteps { get; init; } = 1_000_000;
    public TextWriter? Output { get; init; }
    public TextWriter? Error { get; init; }
    /// <summary>Explicit ordinary or debug execution engine.</summary>
    public ExecutionEngine? Engine { get; init; }
    /// <summary>Enables the cooperative debugger for this otherwise ordinary invocation.</summary>
    public ScriptDebugger? Debugger { get; init; }
}

public enum ExecutionEngine
{
    Tree,
    Vm,
    Jit
}
