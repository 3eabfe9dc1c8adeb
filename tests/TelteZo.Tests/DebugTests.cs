/*
 * Tests the script debugger in two ways: directly through ScriptDebugger on the VM engine, and
 * through the debug command started as a child process that exchanges Debug Adapter Protocol
 * messages with Content-Length framing. Both use the Main and Util modules, whose line numbers are
 * built into the breakpoint specs and the expected stops. In DapClient a background reader queues
 * every incoming message, and Wait takes the first one that matches while parking the rest in a
 * backlog, so responses and events can be awaited in any order.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelteZo.Core;

namespace TelteZo.Tests;

public class DebugTests
{
    const string Main = """
        use "./util.teltezo" as util
        let greeting = "hi"

        export paw main(a, b) {
            let total = a + b
            let d = util.double(total)
            let e = util.double(d)
            purr(greeting, d, e)
            return e
        }

        export paw loop(n) {
            return util.spin(n)
        }

        export paw fail() {
            let r = { a: 1 }
            return r.missing
        }
        """;

    const string Util = """
        export paw double(x) {
            let y = x * 2
            return y
        }

        export paw spin(n) {
            let i = 0
            while i < n {
                i = i + 1
            }
            return i
        }
        """;

    /// <summary>Writes the two modules to a fresh directory and returns the directory.</summary>
    static string Write()
    {
        var main = Scripts.Write(Main);
        var directory = Path.GetDirectoryName(main)!;
        File.WriteAllText(Path.Combine(directory, "util.teltezo"), Util);
        return directory;
    }

    /// <summary>
    /// Creating the instance runs both modules' top levels; output is discarded, and the step
    /// budget is one million unless a test raises it.
    /// </summary>
    static ScriptInstance Load(string directory, ScriptDebugger debugger, int maxSteps = 1_000_000) =>
        ScriptProgram.Load(Path.Combine(directory, "main.teltezo")).CreateInstance(new()
        {
            Engine = ExecutionEngine.Vm, Debugger = debugger, MaxSteps = maxSteps, Output = TextWriter.Null
        });

    /// <summary>
    /// Each case gives breakpoints as module:line, whether to pause before invoking, resume actions
    /// for the stops in order, and the expected stops as reason function:line/frame count. The
    /// first case stops at util:3 once per double call, two frames deep each time; the third shows
    /// that pausing yields a single pause stop at main's first statement, with no extra breakpoint
    /// stop there.
    /// </summary>
    [Theory]
    [InlineData("util:3 main:8", false, "", "breakpoint double:3/2, breakpoint double:3/2, breakpoint main:8/1")]
    [InlineData("main:5", false, "StepOver StepOver StepInto StepOver StepOut",
        "breakpoint main:5/1, step main:6/1, step main:7/1, step double:2/2, step double:3/2, step main:8/1")]
    [InlineData("main:5", true, "", "pause main:5/1")]
    public async Task StopRules(string points, bool pause, string actions, string expected)
    {
        var directory = Write();
        var debugger = new ScriptDebugger();
        debugger.SetBreakpoints(points.Split(' ').Select(point => point.Split(':')).Select(point =>
            new ScriptBreakpoint(Path.Combine(directory, point[0] + ".teltezo"), int.Parse(point[1]))));
        if (pause) debugger.Pause();
        var steps = actions.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<ScriptDebugResume>).ToArray();
        var stops = new List<string>();
        debugger.Stopped += stop =>
        {
            stops.Add($"{stop.Reason} {stop.Frames[0].Name}:{stop.Frames[0].Span.Line}/{stop.Frames.Count}");
            Assert.True(debugger.Resume(stops.Count <= steps.Length ? steps[stops.Count - 1] : ScriptDebugResume.Continue));
        };
        using var instance = Load(directory, debugger);
        // 2 + 3 is 5, doubled twice to 20, regardless of the stops made on the way.
        Assert.Equal(20.0, await instance.InvokeAsync("main", [2.0, 3.0]));
        Assert.Equal(expected, string.Join(", ", stops));
    }

    [Fact]
    public async Task PauseStopsARunningLoopAndTerminateEndsItWithTL2094()
    {
        var debugger = new ScriptDebugger();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises Stopped.
        var stopped = new TaskCompletionSource<ScriptDebugSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        debugger.Stopped += stop => stopped.TrySetResult(stop);
        // The budget is raised so 100 million iterations cannot use it up before the pause lands,
        // and Task.Run keeps the invocation off the test thread, which must stay free to call
        // Pause.
        using var instance = Load(Write(), debugger, maxSteps: 2_000_000_000);
        var run = Task.Run(async () => await instance.InvokeAsync("loop", [100_000_000.0]));
        // The delay lets the call enter spin's loop, so the stop shows spin above loop.
        await Task.Delay(50);
        debugger.Pause();
        var stop = await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("pause", "spin", "loop"), (stop.Reason, stop.Frames[0].Name, stop.Frames[1].Name));
        Assert.Same(stop, debugger.Current);
        // Terminating while paused makes the running invocation fail with TL2094 instead of
        // finishing the loop.
        debugger.Terminate();
        var failure = await Assert.ThrowsAsync<TeltezoException>(() => run.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("TL2094", failure.Code);
    }

    [Fact]
    public void SessionThroughTheAdapter()
    {
        var directory = Write();
        using var client = new DapClient();
        var capabilities = client.Request("initialize", new { adapterID = "teltezo" });
        Assert.True((bool)capabilities["supportsConfigurationDoneRequest"]!);
        client.Event("initialized");
        client.Request("launch", new { source = Path.Combine(directory, "main.teltezo"), entry = "main", arguments = new[] { 2, 3 } });
        Assert.Equal(new[] { true, false }, client.Breakpoints(Path.Combine(directory, "main.teltezo"), 5, 3));
        Assert.Equal(new[] { true }, client.Breakpoints(Path.Combine(directory, "util.teltezo"), 3));
        client.Request("configurationDone");

        Assert.Equal("breakpoint", client.Stopped());
        Assert.Equal(new[] { "main main.teltezo:5" }, client.Stack());
        // Frame ids count from the top of the stack; for the entry function main, the first scope
        // is named Globals and includes its parameter a.
        var entry = client.Variables(1);
        Assert.Equal("Globals", entry.Scope);
        Assert.Contains("a=2:number", entry.Values);
        client.Request("next");
        Assert.Equal("step", client.Stopped());
        Assert.Equal(new[] { "main main.teltezo:6" }, client.Stack());
        client.Request("stepIn");
        Assert.Equal("step", client.Stopped());
        Assert.Equal(new[] { "double util.teltezo:2", "main main.teltezo:6" }, client.Stack());
        var locals = client.Variables(1);
        Assert.Equal("Locals", locals.Scope);
        Assert.Equal(new[] { "x=5:number" }, locals.Values);
        var globals = client.Variables(2);
        Assert.Equal("Globals", globals.Scope);
        Assert.Contains("total=5:number", globals.Values);
        Assert.Contains("greeting=hi:string", globals.Values);
        client.Request("next");
        Assert.Equal("breakpoint", client.Stopped());
        Assert.Equal(new[] { "double util.teltezo:3", "main main.teltezo:6" }, client.Stack());
        Assert.Equal(new[] { "y=10:number", "x=5:number" }, client.Variables(1).Values);
        client.Request("stepOut");
        Assert.Equal("step", client.Stopped());
        Assert.Equal(new[] { "main main.teltezo:7" }, client.Stack());
        client.Request("continue");
        Assert.Equal("breakpoint", client.Stopped());
        Assert.Equal(new[] { "double util.teltezo:3", "main main.teltezo:7" }, client.Stack());
        // The last continue runs to the end: purr's text arrives as a stdout output event, then
        // exited with code 0 and terminated.
        client.Request("continue");

        var output = client.Event("output")["body"]!;
        Assert.Equal(("stdout", "hi 10 20\n"), ((string?)output["category"], (string?)output["output"]));
        Assert.Equal(0, (int)client.Event("exited")["body"]!["exitCode"]!);
        client.Event("terminated");
        client.Request("disconnect");
        Assert.Equal(0, client.Exit());
    }

    [Fact]
    public void FailingProgramReportsItsErrorAndExitCode1()
    {
        var directory = Write();
        using var client = new DapClient();
        client.Request("initialize");
        client.Request("launch", new { source = Path.Combine(directory, "main.teltezo"), entry = "fail" });
        client.Request("configurationDone");
        var output = client.Event("output")["body"]!;
        Assert.Equal("stderr", (string?)output["category"]);
        // Column 14 is where missing starts in the indented return r.missing; the failure arrives
        // as stderr output with exit code 1, while the adapter process itself still exits with 0.
        Assert.Equal($"{Path.Combine(directory, "main.teltezo")}:18:14: TL2051: Record has no field 'missing'.\n", (string?)output["output"]);
        Assert.Equal(1, (int)client.Event("exited")["body"]!["exitCode"]!);
        client.Event("terminated");
        client.Request("disconnect");
        Assert.Equal(0, client.Exit());
    }

    /// <summary>Runs `teltezo debug` and exchanges Content-Length framed messages with it.</summary>
    sealed class DapClient : IDisposable
    {
        /// <summary>
        /// Starts the built teltezo.dll from the test output folder through dotnet, with all three
        /// streams redirected.
        /// </summary>
        readonly Process process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "teltezo.dll"), "debug"])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        /// <summary>
        /// The reader thread fills incoming; backlog is touched only by Wait on the test thread.
        /// </summary>
        readonly BlockingCollection<JsonNode> incoming = [];
        readonly List<JsonNode> backlog = [];
        int sequence;

        public DapClient() => Task.Run(Read);

        void Read()
        {
            var stream = process.StandardOutput.BaseStream;
            var header = new StringBuilder();
            // Bytes are collected until the header ends in a blank line, then the text after
            // Content-Length: is parsed, so Content-Length: 57 followed by two CRLFs reads as 57
            // because int.Parse skips surrounding whitespace, and exactly that many body bytes are
            // read next.
            for (int next; (next = stream.ReadByte()) >= 0;)
            {
                header.Append((char)next);
                if (!header.ToString().EndsWith("\r\n\r\n")) continue;
                var body = new byte[int.Parse(header.ToString()["Content-Length:".Length..])];
                stream.ReadExactly(body);
                incoming.Add(JsonNode.Parse(body)!);
                header.Clear();
            }
            // Completing the collection at end of stream makes TryTake return false once it is
            // empty, ending Wait's loop.
            incoming.CompleteAdding();
        }

        /// <summary>Returns the first message that matches, keeping the others for later waits.</summary>
        JsonNode Wait(Func<JsonNode, bool> match, string what)
        {
            // The backlog is searched first; then each take waits up to ten seconds, and the
            // timeout message lists the parked messages to show what did arrive.
            var found = backlog.FirstOrDefault(match);
            if (found is not null) { backlog.Remove(found); return found; }
            while (incoming.TryTake(out var message, TimeSpan.FromSeconds(10)))
            {
                if (match(message)) return message;
                backlog.Add(message);
            }
            throw new TimeoutException($"No {what}; got {string.Join(", ", backlog.Select(message => message.ToJsonString()))}");
        }

        public JsonNode Event(string name) => Wait(message => (string?)message["event"] == name, name + " event");

        public JsonNode Request(string command, object? arguments = null)
        {
            var id = ++sequence;
            // arguments falls back to an empty object so the request always carries one; the body
            // is UTF-8 and the header ASCII, and Flush pushes both out before waiting.
            var body = JsonSerializer.SerializeToUtf8Bytes(new { seq = id, type = "request", command, arguments = arguments ?? new { } });
            var input = process.StandardInput.BaseStream;
            input.Write(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
            input.Write(body);
            input.Flush();
            // Only the response whose request_seq equals this request's seq is taken, and events
            // arriving meanwhile stay in the backlog. A failed response fails the test with the
            // adapter's message, and a missing body becomes an empty object.
            var response = Wait(message => (string?)message["type"] == "response" && (int)message["request_seq"]! == id, command + " response");
            Assert.True((bool)response["success"]!, (string?)response["message"]);
            return response["body"] ?? new JsonObject();
        }

        public bool[] Breakpoints(string path, params int[] lines) =>
            Request("setBreakpoints", new { source = new { path }, breakpoints = lines.Select(line => new { line }) })["breakpoints"]!
                .AsArray().Select(point => (bool)point!["verified"]!).ToArray();

        public string Stopped() => (string)Event("stopped")["body"]!["reason"]!;

        public string[] Stack() => Request("stackTrace", new { threadId = 1 })["stackFrames"]!.AsArray()
            .Select(frame => $"{frame!["name"]} {frame["source"]!["name"]}:{frame["line"]}").ToArray();

        public (string Scope, string[] Values) Variables(int frameId)
        {
            // Only the frame's first scope is read, and each variable becomes name=value:type.
            var scope = Request("scopes", new { frameId })["scopes"]![0]!;
            var variables = Request("variables", new { variablesReference = (int)scope["variablesReference"]! })["variables"]!;
            return ((string)scope["name"]!, variables.AsArray().Select(value => $"{value!["name"]}={value["value"]}:{value["type"]}").ToArray());
        }

        public int Exit()
        {
            Assert.True(process.WaitForExit(10_000));
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }
}
