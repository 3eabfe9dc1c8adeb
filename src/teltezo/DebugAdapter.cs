/*
 * Reads framed JSON requests from standard input one at a time, dispatches each by its command,
 * and writes framed responses and events to standard output under one write lock. A launch request
 * loads the program package and the entry settings. setBreakpoints registers only the lines that
 * match a debug location in that program, and configurationDone starts the entry function on a
 * background task. Stack, scope and variable requests read from the shared ScriptDebugger, mapping
 * protocol ids to frame indexes and to stored variable lists. Program output, failures, exit and
 * termination are sent back as output, exited and terminated events.
 */
using System.Text;
using System.Text.Json;
using TelteZo.Core;

internal sealed class DebugAdapter
{
    private readonly Stream input = Console.OpenStandardInput();
    private readonly Stream output = Console.OpenStandardOutput();
    /// <summary>
    /// Serializes Send, because events come from the execution task and the Stopped handler while
    /// the read loop answers requests; without it, headers and bodies from different messages could
    /// interleave on the output stream.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    private readonly ScriptDebugger debugger = new();
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Keyed by resolved source path; each list holds every requested breakpoint for that source,
    /// including unverified ones that were never registered.
    /// </summary>
    private readonly Dictionary<string, List<ScriptBreakpoint>> breakpoints = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the int id sent to the client; the value keeps the full long sequence, so a default
    /// lookup with Reference 0 marks an unknown id.
    /// </summary>
    private readonly Dictionary<int, (long Reference, IReadOnlyList<ScriptDebugVariable> Variables)> references = [];
    /// <summary>
    /// Maps a 1-based protocol frame id, top frame first, to a debugger frame index counted from
    /// the bottom; with 3 frames, id 1 maps to 2, id 2 to 1 and id 3 to 0.
    /// </summary>
    private readonly Dictionary<int, int> frameReferences = [];
    private readonly Dictionary<int, string> sourceReferences = [];
    /// <summary>
    /// Grows by one per scopes request and is never reset, so every stored variable list stays
    /// reachable.
    /// </summary>
    private long referenceSequence;
    private string export = "main";
    private object?[] arguments = [];
    private ScriptProgram? program;
    /// <summary>
    /// Passed as MaxSteps; launch replaces it only when a budget is supplied.
    /// </summary>
    private int budget = 1_000_000;
    private Task? execution;
    /// <summary>
    /// Outgoing message counter, incremented only inside the write lock.
    /// </summary>
    private int sequence;
    private bool configured;
    private bool terminating;

    /// <summary>
    /// Runs the read loop until input ends, returning 0; an IO, JSON or argument failure while
    /// reading or dispatching prints to standard error and returns 2.
    /// </summary>
    public static async Task<int> Run()
    {
        var adapter = new DebugAdapter();
        // The handler blocks on the write, so the thread that raises Stopped waits until the
        // stopped event has been sent.
        adapter.debugger.Stopped += snapshot => adapter.Event("stopped", WireJson.Obj(
            ("reason", snapshot.Reason),
            ("threadId", 1),
            ("allThreadsStopped", true))).GetAwaiter().GetResult();
        try
        {
            while (!adapter.terminating)
            {
                // Disposing each document after Handle means Handle must not keep any JsonElement
                // from the request.
                using var message = await adapter.Read();
                if (message is null)
                {
                    // Null means input closed cleanly before any header byte arrived.
                    break;
                }
                await adapter.Handle(message.RootElement);
            }
        }
        catch (Exception error) when
            (error is IOException or JsonException or ArgumentException)
        {
            Console.Error.WriteLine($"TelteZo debugger: {error.Message}");
            return 2;
        }
        finally
        {
            // Cancels the token given to the program instance, stopping a program that is still
            // running.
            adapter.cancellation.Cancel();
            if (adapter.execution is not null)
            {
                try
                {
                    // Waits at most three seconds; a timeout or a program failure is swallowed so
                    // the exit code stays as already decided.
                    await adapter.execution.WaitAsync(TimeSpan.FromSeconds(3));
                }
                catch (Exception)
                {
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// The seq and command are read before the try; after that, any exception becomes a failed
    /// response carrying the exception message, and the loop goes on.
    /// </summary>
    private async Task Handle(JsonElement request)
    {
        var seq = request.GetProperty("seq").GetInt32();
        var command = request.GetProperty("command").GetString() ?? "";
        // A missing arguments object becomes an empty one, so optional TryGetProperty reads return
        // false, while required GetProperty reads throw into a failed response.
        var arguments = request.TryGetProperty("arguments", out var argument) ? argument : EmptyArguments;
        try
        {
            if (command == "initialize")
            {
                await Respond(seq, command, WireJson.Obj(
                    ("supportsConfigurationDoneRequest", true),
                    ("supportsStepInTargetsRequest", false),
                    ("supportTerminateDebuggee", true),
                    ("supportsVariableValueCompletion", false),
                    ("supportsDataBreakpoints", false)));
                // Sent after the initialize response, so the client sees the capabilities before
                // it starts configuring.
                await Event("initialized", new());
                return;
            }
            if (command == "launch")
            {
                var path = arguments.GetProperty("source").GetString()
                    ?? throw new ArgumentException("launch.source is required.");
                // Launch only loads and records settings; the program starts at configurationDone.
                program = ProgramPackage.Load(Path.GetFullPath(path));
                // A missing or null entry falls back to "main".
                export = arguments.TryGetProperty("entry", out var entry) ? entry.GetString() ?? "main" : "main";
                budget = arguments.TryGetProperty("budget", out var maxSteps) ? maxSteps.GetInt32() : budget;
                var values = new List<object?>();
                if (arguments.TryGetProperty("arguments", out var entryArguments))
                {
                    foreach (var item in entryArguments.EnumerateArray())
                    {
                        // Each entry argument is decoded in order and later passed positionally to
                        // the entry function.
                        values.Add(InvocationCommands.Data(item));
                    }
                }
                this.arguments = [.. values];
                await Respond(seq, command, new());
                return;
            }
            if (command == "setBreakpoints")
            {
                var source = arguments.GetProperty("source");
                var path = SourcePath(source);
                // Each requested breakpoint carries the resolved path and its line; a missing list
                // leaves this source with no breakpoints.
                var points = arguments.TryGetProperty("breakpoints", out var requested)
                    ? requested.EnumerateArray().Select(point =>
                        new ScriptBreakpoint(path, point.GetProperty("line").GetInt32())).ToList()
                    : [];
                // SameSource lets a file path that differs only by case reuse the stored list;
                // otherwise a new empty list is used.
                var existing = breakpoints.FirstOrDefault(pair => SameSource(pair.Key, path)).Value ?? [];
                foreach (var old in existing)
                {
                    debugger.Unregister(old);
                }
                // The list is cleared and refilled in place, so it always mirrors the latest
                // request for this source.
                existing.Clear();
                var verified = new List<Dictionary<string, object?>>();
                foreach (var point in points)
                {
                    // Verified only when the loaded program has a debug location with the same
                    // line and file; before launch there is no program, so every point is
                    // unverified.
                    var executable = Executable(point);
                    if (executable)
                    {
                        debugger.Register(point, configured);
                    }
                    // Unverified points are kept in the list but never registered with the
                    // debugger.
                    existing.Add(point);
                    verified.Add(new()
                    {
                        ["verified"] = executable,
                        ["line"] = point.Line,
                        ["message"] = executable ? null : "No executable function statement at this line in the loaded program.",
                        ["source"] = Source(path)
                    });
                }
                breakpoints[path] = existing;
                await Respond(seq, command, WireJson.Obj(("breakpoints", verified)));
                return;
            }
            if (command == "configurationDone")
            {
                // Set before Configure so that breakpoints registered afterwards pass true to
                // Register.
                configured = true;
                debugger.Configure();
                await Respond(seq, command, new());
                // Started after the response is written, so the client gets the configurationDone
                // reply before any program event.
                Start();
                return;
            }
            if (command == "threads")
            {
                await Respond(seq, command, WireJson.Obj(
                    ("threads", new[] { new Dictionary<string, object?> { ["id"] = 1, ["name"] = "TelteZo" } })));
                return;
            }
            // Every command handled below takes an optional threadId that defaults to 1; any other
            // id fails.
            var threadId = arguments.TryGetProperty("threadId", out var requestedThread) ? requestedThread.GetInt32() : 1;
            if (threadId != 1)
            {
                throw new ArgumentException("Only TelteZo debuggee thread 1 is supported.");
            }
            if (command == "stackTrace")
            {
                var frames = debugger.CurrentFrames;
                frameReferences.Clear();
                for (var index = 0; index < frames.Count; index++)
                {
                    frameReferences[index + 1] = frames.Count - 1 - index;
                }
                await Respond(seq, command, WireJson.Obj(
                    ("stackFrames", frames.Select((frame, index) => Frame(frame, index)).ToArray()),
                    ("totalFrames", frames.Count)));
                return;
            }
            if (command == "scopes")
            {
                var frameId = arguments.GetProperty("frameId").GetInt32();
                // The client id is the sequence modulo int.MaxValue; the first scopes request
                // yields id 1.
                var reference = ++referenceSequence;
                // An unknown frame id yields index 0 and is treated as the bottom frame, read with
                // root set and shown as Globals.
                var variables = debugger.Variables(frameReferences.GetValueOrDefault(frameId), root: frameReferences.GetValueOrDefault(frameId) == 0);
                references[(int)(reference % int.MaxValue)] = (reference, variables);
                await Respond(seq, command, WireJson.Obj(
                    ("scopes", new[]
                    {
                        new Dictionary<string, object?>
                        {
                            ["name"] = frameReferences.GetValueOrDefault(frameId) == 0 ? "Globals" : "Locals",
                            ["variablesReference"] = (int)(reference % int.MaxValue),
                            ["expensive"] = false
                        }
                    })));
                return;
            }
            if (command == "variables")
            {
                var requested = arguments.GetProperty("variablesReference").GetInt32();
                // An id never handed out returns the default tuple, whose Reference of 0 signals
                // an unknown id.
                var store = references.GetValueOrDefault(requested);
                if (store.Reference == 0)
                {
                    throw new ArgumentException("Unknown variable reference.");
                }
                await Respond(seq, command, WireJson.Obj(
                    ("variables", store.Variables.Select(variable => new Dictionary<string, object?>
                    {
                        ["name"] = variable.Name,
                        ["value"] = variable.Display,
                        ["type"] = variable.Type,
                        ["variablesReference"] = 0
                    }).ToArray())));
                return;
            }
            // Each of these commands forwards to the debugger and answers at once; any later stop
            // is reported by the Stopped handler.
            if (command == "continue") { debugger.Continue(); await Respond(seq, command, WireJson.Obj(("allThreadsContinued", true))); return; }
            if (command == "pause") { debugger.Pause(); await Respond(seq, command, new()); return; }
            if (command == "stepIn") { debugger.StepIn(); await Respond(seq, command, new()); return; }
            if (command == "next") { debugger.StepOver(); await Respond(seq, command, new()); return; }
            if (command == "stepOut") { debugger.StepOut(); await Respond(seq, command, new()); return; }
            if (command == "terminate" || command == "disconnect")
            {
                // The debugger is told to terminate before replying; a failed reply is ignored,
                // and cancellation always follows.
                terminating = command == "disconnect";
                debugger.Terminate();
                try
                {
                    await Respond(seq, command, new());
                }
                catch (Exception)
                {
                }
                finally
                {
                    cancellation.Cancel();
                }
                return;
            }
            throw new ArgumentException($"Unsupported debugger command '{command}'.");
        }
        catch (Exception error)
        {
            // A failed response has no body, only the message; if this write also fails, the
            // exception leaves Handle.
            await Send(new()
            {
                ["type"] = "response",
                ["request_seq"] = seq,
                ["success"] = false,
                ["command"] = command,
                ["message"] = error.Message
            });
        }
    }

    /// <summary>
    /// Cloning lets the element outlive the disposed document, so one shared empty object can serve
    /// every request that has no arguments.
    /// </summary>
    private static JsonElement CreateEmptyArguments()
    {
        using var document = JsonDocument.Parse("{}");
        return document.RootElement.Clone();
    }

    private static readonly JsonElement EmptyArguments = CreateEmptyArguments();

    private static bool SameSource(string left, string right) => string.Equals(left, right,
        left.StartsWith("pkg://", StringComparison.Ordinal) || right.StartsWith("pkg://", StringComparison.Ordinal)
            ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// False when no program is loaded.
    /// </summary>
    private bool Executable(ScriptBreakpoint point) => program?.DebugLocations.Any(span =>
        span.Line == point.Line && SameSource(span.File, point.File)) == true;

    private string SourcePath(JsonElement source)
    {
        if (source.TryGetProperty("sourceReference", out var reference) && reference.GetInt32() > 0)
        {
            return sourceReferences.TryGetValue(reference.GetInt32(), out var path)
                ? path : throw new ArgumentException("Unknown source reference.");
        }
        var resolved = source.GetProperty("path").GetString()
            ?? throw new ArgumentException("A source path is required.");
        return resolved.StartsWith("pkg://", StringComparison.Ordinal) ? resolved : Path.GetFullPath(resolved);
    }

    private object Source(string path)
    {
        var reference = 0;
        if (path.StartsWith("pkg://", StringComparison.Ordinal) &&
            program?.SourceTexts.ContainsKey(path) == true)
        {
            reference = sourceReferences.FirstOrDefault(pair => pair.Value == path).Key;
            if (reference == 0)
            {
                reference = sourceReferences.Count + 1;
                sourceReferences.Add(reference, path);
            }
        }
        return WireJson.Obj(("name", path.Split('/', '\\').Last()), ("path", path), ("sourceReference", reference));
    }

    /// <summary>
    /// The frame at list index i gets id i + 1, which matches the keys built in frameReferences.
    /// </summary>
    private Dictionary<string, object?> Frame(ScriptDebugFrame frame, int index) => WireJson.Obj(
        ("id", index + 1), ("name", frame.Name), ("line", frame.Span.Line), ("column", frame.Span.Column),
        ("source", Source(frame.Span.File)));

    /// <summary>
    /// Starts the program at most once; later calls return without effect.
    /// </summary>
    private void Start()
    {
        if (execution is not null)
        {
            return;
        }
        execution = Task.Run(async () =>
        {
            var exitCode = 0;
            try
            {
                // The instance runs on Vm with the step budget and the shared debugger, and
                // its output and error writers turn every write into an output event.
                using var instance = program!.CreateInstance(new ScriptInstanceOptions
                {
                    Engine = ExecutionEngine.Vm,
                    MaxSteps = budget,
                    Debugger = debugger,
                    Output = new EventWriter(this, "stdout"),
                    Error = new EventWriter(this, "stderr")
                }, cancellation.Token);
                await instance.InvokeAsync(export, arguments, cancellation.Token);
            }
            catch (Exception error)
            {
                exitCode = 1;
                // Language errors are shown as file:line:column: code: message; any other
                // exception shows only its message.
                var message = error is TeltezoException language
                    ? $"{language.Span.File}:{language.Span.Line}:{language.Span.Column}: {language.Code}: {language.Message}"
                    : error.Message;
                await Event("output", WireJson.Obj(("category", "stderr"), ("output", message + "\n")));
            }
            finally
            {
                // Exited and then terminated are always sent, in that order, whether the program
                // succeeded or failed.
                await Event("exited", WireJson.Obj(("exitCode", exitCode)));
                await Event("terminated", WireJson.Obj());
            }
        });
    }

    /// <summary>
    /// Each Write or WriteLine blocks until its output event is written; Write ignores null, and
    /// WriteLine sends an empty line plus "\n" for null.
    /// </summary>
    private sealed class EventWriter(DebugAdapter adapter, string category) : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override void WriteLine(string? value) => adapter.Event("output",
            WireJson.Obj(("category", category), ("output", (value ?? "") + "\n"))).GetAwaiter().GetResult();
        public override void Write(string? value) { if (value is not null) adapter.Event("output",
            WireJson.Obj(("category", category), ("output", value))).GetAwaiter().GetResult(); }
    }

    private Task Respond(int request, string command, object body) => Send(WireJson.Obj(
        ("type", "response"), ("request_seq", request), ("success", true), ("command", command), ("body", body)));

    private Task Event(string name, object body) => Send(WireJson.Obj(
        ("type", "event"), ("event", name), ("body", body)));

    /// <summary>
    /// The seq is assigned inside the lock, so sequence numbers rise in the same order that
    /// messages appear on the stream.
    /// </summary>
    private async Task Send(Dictionary<string, object?> message)
    {
        await writes.WaitAsync();
        try
        {
            message["seq"] = ++sequence;
            var bytes = WireJson.Bytes(message);
            // Content-Length counts the bytes of the JSON body, followed by the blank line that
            // ends the header.
            await output.WriteAsync(Encoding.ASCII.GetBytes($"Content-Length: {bytes.Length}\r\n\r\n"));
            await output.WriteAsync(bytes);
            await output.FlushAsync();
        }
        finally { writes.Release(); }
    }

    /// <summary>
    /// Reads the header one byte at a time until CR LF CR LF appears, allowing at most 8192 bytes,
    /// then reads exactly the stated number of body bytes; end of input midway throws an
    /// IOException.
    /// </summary>
    private async Task<JsonDocument?> Read()
    {
        var header = new List<byte>();
        var one = new byte[1];
        var complete = false;
        while (header.Count < 8192)
        {
            if (await input.ReadAsync(one) == 0)
            {
                if (header.Count == 0) return null;
                throw new IOException("Incomplete debugger header.");
            }
            header.Add(one[0]);
            if (header.Count >= 4 && header.TakeLast(4).SequenceEqual(new byte[] { 13, 10, 13, 10 }))
            {
                complete = true;
                break;
            }
        }
        if (!complete)
        {
            throw new IOException("Debugger header exceeds 8192 bytes.");
        }
        var lines = Encoding.ASCII.GetString(header.ToArray()).Split("\r\n");
        var lengths = lines.Where(line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Exactly one Content-Length line is allowed, its name matched case-insensitively; [15..]
        // skips the 15 characters of "Content-Length:", so "Content-Length: 42" gives 42, and the
        // value must be between 1 and 1,048,576.
        if (lengths.Length != 1 || !int.TryParse(lengths[0][15..].Trim(), out var length) || length is < 1 or > 1_048_576)
        {
            throw new IOException("Invalid or oversized debugger message.");
        }
        var body = new byte[length];
        await input.ReadExactlyAsync(body);
        return JsonDocument.Parse(body);
    }
}
