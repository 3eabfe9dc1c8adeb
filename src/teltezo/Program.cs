/*
 * Sets UTF-8 console encodings before handing off to Run. It also builds runtime hosts, prints
 * diagnostics with a caret under the failing column, and runs the REPL. The REPL buffers lines
 * until Parser reports complete input, then submits them to one ReplSession that keeps its state
 * across entries. Any failed entry or unknown command makes the REPL exit with 1.
 */
using System.Text;
using System.Text.Json;
using TelteZo.Core;

partial class Program
{
    static int Main(string[] args)
    {
        // UTF8Encoding(false) writes output without a byte-order mark.
        Console.OutputEncoding = new UTF8Encoding(false); Console.InputEncoding = Encoding.UTF8;
        return Run(args);
    }

    /// <summary>
    /// Dispatches on the first argument. A language error prints its diagnostic, with the source
    /// line read from the file it names; an I/O, argument or package error prints its message. Both
    /// exit with 1, and an unknown or missing command prints the usage line and exits with 2.
    /// </summary>
    internal static int Run(string[] args)
    {
        var rest = args.Length == 0 ? args : args[1..];
        try
        {
            switch (args.FirstOrDefault())
            {
                case "run": return RunScript(rest);
                case "invoke": return InvocationCommands.Run(rest);
                case "repl":
                    var (engine, maxSteps, _, _) = InvocationCommands.Options(rest, 0, exportArguments: false);
                    return Repl(maxSteps, engine);
                case "fmt":
                    var file = rest is [var source] ? source : throw new ArgumentException("Expected 'fmt <file.teltezo>'.");
                    Console.Write(Formatter.Format(File.ReadAllText(file), file));
                    return 0;
                case "disasm":
                    var path = rest is [var script] ? Path.GetFullPath(script) : throw new ArgumentException("Expected 'disasm <file.teltezo>'.");
                    Console.Write(BytecodeTools.Disassemble(new ModuleLoader(CliTools.SourceFor(path)).Load(path)));
                    return 0;
                case "analyze": return EditorCommands.Analyze(rest);
                case "package-source": return EditorCommands.PackageSource(rest);
                case "package": return PackageCommands.Run(rest);
                case "debug": return DebugAdapter.Run().GetAwaiter().GetResult();
                default:
                    Console.Error.WriteLine("usage: teltezo run|invoke|repl|fmt|disasm|analyze|package-source|package|debug [arguments]");
                    return 2;
            }
        }
        catch (TeltezoException e)
        {
            var sources = new Dictionary<string, string>();
            if (File.Exists(e.Span.File)) sources[e.Span.File] = File.ReadAllText(e.Span.File);
            Diagnostic(e, sources);
            return 1;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or JsonException)
        { Console.Error.WriteLine("teltezo: " + e.Message); return 1; }
    }

    /// <summary>
    /// Creating the instance runs the top level of every module; script arguments follow "--".
    /// </summary>
    static int RunScript(string[] args)
    {
        if (args.Length < 1) throw new ArgumentException("Expected 'run <file.teltezo> [--engine tree|vm|jit] [--max-steps N] [-- script-arguments]'.");
        var path = Path.GetFullPath(args[0]);
        var (engine, maxSteps, _, scriptArgs) = InvocationCommands.Options(args, 1, exportArguments: false);
        var program = ScriptProgram.Load(path, Runtime(scriptArgs, allowInput: true), CliTools.SourceFor(path));
        program.CreateInstance(new() { Engine = engine, MaxSteps = maxSteps }).Dispose();
        return 0;
    }

    /// <summary>
    /// Console.In is passed only when input is allowed; otherwise the services get null.
    /// </summary>
    internal static RuntimeHost Runtime(string[] arguments, bool allowInput) =>
        new(services: new(Environment.CurrentDirectory, arguments, allowInput ? Console.In : null, new LocalTextFileSystem()));

    internal static void Diagnostic(TeltezoException ex, IReadOnlyDictionary<string, string> sources)
    {
        Console.Error.WriteLine($"{ex.Span.File}:{ex.Span.Line}:{ex.Span.Column}: {ex.Code}: {ex.Message}");
        if (sources.TryGetValue(ex.Span.File, out var source))
        {
            // CRLF and lone CR are turned into LF before splitting, so line numbers match files
            // with any line-ending style.
            var lines = source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (ex.Span.Line > 0 && ex.Span.Line <= lines.Length)
            {
                // Span columns start at 1. The clamp keeps the caret inside 0..text.Length, so a
                // column past the line end puts it just after the last character.
                var text = lines[ex.Span.Line - 1]; var column = Math.Clamp(ex.Span.Column - 1, 0, text.Length);
                // The window starts up to 100 characters before the column and is at most 220
                // long. For example, column 351 on a 400-character line gives column 350, start
                // 250, length 150, and the caret lands at offset 100.
                var start = Math.Max(0, column - 100); var length = Math.Min(220, text.Length - start);
                // Tabs become single spaces so the space-padded caret line stays aligned with the
                // snippet.
                var snippet = text.Substring(start, length).Replace('\t', ' ');
                Console.Error.WriteLine("  " + snippet);
                Console.Error.WriteLine("  " + new string(' ', column - start) + "^");
            }
        }
        foreach (var frame in ex.CallStack) Console.Error.WriteLine("  " + frame);
        foreach (var frame in ex.ImportStack) Console.Error.WriteLine("  " + frame);
    }

    internal static int Repl(int maxSteps, ExecutionEngine engine)
    {
        // When input is redirected, the banner and prompts are not printed, so only results and
        // errors reach the output.
        var interactive = !Console.IsInputRedirected;
        // Imports resolve relative to repl.teltezo in the current directory, and the runtime gets no
        // script arguments and no console input.
        var session = new ReplSession(CliTools.SourceFor(Path.Combine(Environment.CurrentDirectory, "repl.teltezo")), engine, Console.Out, Console.Error, maxSteps, host: Runtime([], false));
        var pending = new StringBuilder(); var entry = 0; var hadErrors = false;
        if (interactive) Console.WriteLine("TelteZo 1.0.0\nEnter an expression, or :help for commands. :3");
        while (true)
        {
            if (interactive) Console.Write(pending.Length == 0 ? "teltezo> " : "   ... ");
            var line = Console.ReadLine();
            // At end of input, any unfinished entry is still evaluated before the loop ends.
            if (line is null)
            {
                if (pending.Length > 0) Evaluate();
                break;
            }
            // Commands are matched on the trimmed line even during unfinished input, so :reset
            // drops the pending text and :exit works mid-entry.
            var command = line.Trim();
            switch (command)
            {
                case ":exit": return hadErrors ? 1 : 0;
                case ":reset": pending.Clear(); session.Reset(); if (interactive) Console.WriteLine("Session reset."); continue;
                case ":help": Console.WriteLine("""
Expressions print their result; none is quiet.
Unfinished input continues on the next line.
A blank line submits unfinished input and reports any error.
For multiline pipelines, put |> at the end of a line or wrap in (...).
:help   Show this help.
:reset  Clear bindings, imported modules, and unfinished input.
:exit   Leave the REPL (also works during unfinished input).
Imports use the starting directory and stay cached until :reset.
File operations use the starting directory. args() is empty here.
read_line() is unavailable in the REPL; use it with teltezo run.
Each entry has a fresh execution budget. Runtime effects before an error remain.
"""); continue;
            }
            // Inside unfinished input, an unknown colon line is kept as source text rather than
            // rejected.
            if (command.StartsWith(':') && pending.Length == 0)
            {
                Console.Error.WriteLine("teltezo: Unknown REPL command. Use :help, :reset, or :exit."); hadErrors = true; continue;
            }
            // Blank lines before an entry starts are ignored.
            if (pending.Length == 0 && string.IsNullOrWhiteSpace(line)) continue;
            // The +1 counts the newline about to be appended, and an entry over the limit is
            // discarded whole.
            if (pending.Length + line.Length + 1 > ModuleLoader.MaxSourceLength)
            {
                Console.Error.WriteLine($"teltezo: TL3004: REPL entry exceeds {ModuleLoader.MaxSourceLength} characters."); pending.Clear(); hadErrors = true; continue;
            }
            pending.Append(line).Append('\n');
            // A blank line submits even incomplete input, so the parser reports the error instead
            // of waiting forever.
            if (!string.IsNullOrWhiteSpace(line) && !Parser.IsComplete(pending.ToString())) continue;
            Evaluate();
        }
        return hadErrors ? 1 : 0;

        // Pending input is cleared before submitting, so a failing entry is never retried. The
        // entry number rises on every submission, giving labels like <repl:1>, <repl:2>.
        void Evaluate()
        {
            var input = pending.ToString(); pending.Clear();
            var label = $"<repl:{++entry}>";
            try
            {
                var result = session.Submit(input, label);
                if (result is not null) Console.WriteLine(Interpreter.FormatValue(result));
            }
            catch (TeltezoException e) { Diagnostic(e, session.SourceTexts); hadErrors = true; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            { Console.Error.WriteLine("teltezo: " + e.Message); hadErrors = true; }
        }
    }
}
