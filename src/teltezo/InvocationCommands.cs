/*
 * Parses an invoke command line into a script path, an export name, an engine, a step budget,
 * JSON-derived export arguments and trailing script arguments, then loads the script, creates an
 * instance and waits for the export to finish. Ctrl+C cancels one shared token that goes to both
 * instance creation and invocation, and the handler is detached in finally. JSON arguments become
 * plain .NET values (null, bool, double, string, object arrays, NativeDictionary). Results are
 * rebuilt into dictionaries and arrays before WireJson prints them.
 */
using System.Text.Json;
using TelteZo.Core;

static class InvocationCommands
{
    internal static int Run(string[] args)
    {
        // args[0] is the script file and args[1] the export, so option parsing starts at index 2.
        if (args.Length < 2) throw new ArgumentException("Expected 'invoke <file.teltezo> <export> [--engine tree|vm|jit] [--args-json JSON] [--max-steps N] [-- script-arguments]'.");
        var path = Path.GetFullPath(args[0]); var export = args[1];
        var (engine, maxSteps, exportArgs, scriptArgs) = Options(args, 2, exportArguments: true);
        using var cancellation = new CancellationTokenSource();
        // Setting e.Cancel stops Ctrl+C from ending the process, so the token can stop the running
        // script instead.
        ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; cancellation.Cancel(); };
        Console.CancelKeyPress += onCancel;
        try
        {
            var host = new RuntimeHost(services: new(Environment.CurrentDirectory, scriptArgs, fileSystem: new LocalTextFileSystem()));
            var program = ScriptProgram.Load(path, host, CliTools.SourceFor(path));
            using var instance = program.CreateInstance(new() { Engine = engine, MaxSteps = maxSteps }, cancellation.Token);
            // GetAwaiter().GetResult() blocks and rethrows the task's own exception rather than an
            // AggregateException.
            var result = instance.InvokeAsync(export, exportArgs, cancellation.Token).GetAwaiter().GetResult();
            // A null result prints nothing and still exits with 0.
            if (result is not null) Console.WriteLine(WireJson.Text(Serializable(result)));
            return 0;
        }
        finally { Console.CancelKeyPress -= onCancel; }
    }
    /// <summary>
    /// Reads the options that follow args[start]; --args-json is an option only when
    /// exportArguments is set, as for invoke.
    /// </summary>
    internal static (ExecutionEngine Engine, int MaxSteps, object?[] ExportArgs, string[] ScriptArgs) Options(string[] args, int start, bool exportArguments)
    {
        var engine = ExecutionEngine.Tree; var maxSteps = 1_000_000; var exportArgs = Array.Empty<object?>();
        var scriptArgs = Array.Empty<string>(); var seen = new HashSet<string>();
        for (var i = start; i < args.Length; i++)
        {
            // Everything after "--" goes to the script untouched, including text that looks like
            // an option.
            if (args[i] == "--") { scriptArgs = [.. args[(i + 1)..]]; break; }
            var option = args[i];
            // Every option takes exactly one value. The seen set rejects a repeated option, and
            // the pre-increment moves i onto the value, throwing when the option is the last
            // argument; "--engine vm --engine tree" fails on the second "--engine".
            if (!seen.Add(option) || ++i == args.Length) throw new ArgumentException("Duplicate option or missing invocation option value.");
            switch (option)
            {
                case "--engine": engine = Engine(args[i]); break;
                case "--args-json" when exportArguments:
                    // The size check counts characters before parsing, and nesting deeper than 64
                    // levels makes Parse throw.
                    if (args[i].Length > 1_048_576) throw new ArgumentException("Invocation arguments exceed the size limit.");
                    using (var document = JsonDocument.Parse(args[i], new() { MaxDepth = 64 }))
                    {
                        if (document.RootElement.ValueKind != JsonValueKind.Array) throw new ArgumentException("--args-json must contain an array.");
                        // "[1, \"a\", null]" becomes { 1.0, "a", null }, since every number is
                        // read as a double.
                        exportArgs = document.RootElement.EnumerateArray().Select(Data).ToArray();
                    }
                    break;
                case "--max-steps":
                    // TryParse leaves 0 on failure, so non-numbers, "0" and negatives all produce
                    // the same error.
                    if (!int.TryParse(args[i], out maxSteps) || maxSteps <= 0) throw new ArgumentException("The execution budget must be positive.");
                    break;
                default: throw new ArgumentException("Unknown invocation option: " + option);
            }
        }
        return (engine, maxSteps, exportArgs, scriptArgs);
    }

    /// <summary>
    /// "jit" maps only when ExecutionEngine defines a member named Jit; otherwise it falls through
    /// to the error arm.
    /// </summary>
    internal static ExecutionEngine Engine(string name) => name switch
    {
        "tree" => ExecutionEngine.Tree,
        "vm" => ExecutionEngine.Vm,
        "jit" when Enum.TryParse<ExecutionEngine>("Jit", out var jit) => jit,
        _ => throw new ArgumentException("Choose tree, vm, or jit for the execution engine."),
    };

    /// <summary>
    /// Only an InvalidOperationException from reading is rewrapped here; an ArgumentException from
    /// a nested element passes up through the outer calls unchanged.
    /// </summary>
    internal static object? Data(JsonElement value)
    {
        try { return ReadData(value); }
        catch (InvalidOperationException e)
        {
            throw new ArgumentException("Invocation arguments must contain valid Unicode strings and JSON values.", e);
        }
    }

    /// <summary>
    /// A number that is not a finite double, such as 1e400, falls to the default arm and is
    /// rejected, as is any other unlisted kind.
    /// </summary>
    private static object? ReadData(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number when value.TryGetDouble(out var n) && double.IsFinite(n) => n,
        JsonValueKind.String => value.GetString()!,
        JsonValueKind.Array => value.EnumerateArray().Select(Data).ToArray(),
        JsonValueKind.Object => new NativeDictionary(value.EnumerateObject().Select(p => new KeyValuePair<string, object?>(p.Name, Data(p.Value)))),
        _ => throw new ArgumentException("Invocation arguments must contain finite JSON data."),
    };

    /// <summary>
    /// Rebuilds NativeDictionary values, read-only dictionaries and lists as plain dictionaries and
    /// arrays, recursing into their items, so WireJson meets only shapes it can write.
    /// NativeDictionary is tested first. Any other value passes through, and WireJson throws if it
    /// cannot write it.
    /// </summary>
    internal static object? Serializable(object? value) => value switch
    {
        NativeDictionary d => d.Entries.ToDictionary(p => p.Key, p => Serializable(p.Value)),
        IReadOnlyDictionary<string, object?> d => d.ToDictionary(p => p.Key, p => Serializable(p.Value)),
        IReadOnlyList<object?> items => items.Select(Serializable).ToArray(),
        _ => value,
    };
}
