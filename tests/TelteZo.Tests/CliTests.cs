/*
 * Drives the teltezo command through Cli.Run, which calls Program.Run in-process with console
 * input, output and error swapped, so each test asserts the exit code and the exact text written.
 * The Console collection keeps these tests from running alongside other tests that swap the
 * console. Project writes a main script and three sibling modules into one folder, and later tests
 * reuse those siblings as invoke targets.
 */
namespace TelteZo.Tests;

[Collection("Console")]
public class CliTests
{
    static string Project()
    {
        // The main script reads one input line, passes it through lib.shout and prints it with the
        // script arguments, so one run checks imports, input and arguments together.
        var main = Scripts.Write("""
            use "./lib.teltezo" as lib
            use "std:io" as io
            use "std:env" as env
            purr(lib.shout(io.read_line().value), env.args())
            """);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(main)!, "lib.teltezo"), "export paw shout(text) {\n    return text + \"!\"\n}\n");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(main)!, "api.teltezo"), "export paw add(a, b) { return { sum: a + b, items: [a, b] } }\n");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(main)!, "async.teltezo"), "export async paw later(x) { return x + 1 }\n");
        return main;
    }

    [Theory]
    [InlineData("tree")]
    [InlineData("vm")]
    [InlineData("jit")]
    public void RunPrintsThroughImportsWithInputAndArguments(string engine)
    {
        // Input hey becomes hey! through shout, and everything after -- reaches env.args()
        // unparsed, including --b, which is why the list reads [a, --b].
        Assert.Equal((0, "hey! [a, --b]\n", ""), Cli.Run("hey\n", "run", Project(), "--engine", engine, "--", "a", "--b"));
    }

    [Fact]
    public void InvokePrintsTheExportsResultAsJson()
    {
        var main = Path.Combine(Path.GetDirectoryName(Project())!, "api.teltezo");
        Assert.Equal((0, "{\"sum\":5,\"items\":[2,3]}\n", ""), Cli.Run("x\n", "invoke", main, "add", "--args-json", "[2, 3]"));
        var later = Path.Combine(Path.GetDirectoryName(main)!, "async.teltezo");
        Assert.Equal((0, "42\n", ""), Cli.Run("", "invoke", later, "later", "--engine", "vm", "--args-json", "[41]"));
        Assert.Equal((0, "42\n", ""), Cli.Run("", "invoke", later, "later", "--engine", "jit", "--args-json", "[41]"));
        // The async export returns 41 + 1 on vm and jit, but the same call exits with 1 when no
        // --engine option is given.
        Assert.Equal(1, Cli.Run("", "invoke", later, "later", "--args-json", "[41]").Exit);
    }

    [Fact]
    public void RunAndInvokeGiveScriptsTheFileSystem()
    {
        var script = Scripts.Write("use \"std:fs\" as fs\nuse \"std:env\" as env\nexport paw read() { return fs.read_text(env.args()[0]).value }\nfs.write_text(env.args()[0], \"saved\")\n");
        var note = Path.Combine(Path.GetDirectoryName(script)!, "note.txt");
        Assert.Equal(0, Cli.Run("", "run", script, "--", note).Exit);
        Assert.Equal("saved", File.ReadAllText(note));
        // The file is deleted before invoke, so reading saved back shows that invoke also ran the
        // top-level write with its own argument.
        File.Delete(note);
        Assert.Equal((0, "\"saved\"\n", ""), Cli.Run("", "invoke", script, "read", "--", note));
    }

    [Fact]
    public void InvokeRejectsRepeatedAndUnknownOptions()
    {
        var main = Path.Combine(Path.GetDirectoryName(Project())!, "api.teltezo");
        Assert.Equal(1, Cli.Run("", "invoke", main, "add", "--engine", "vm", "--engine", "tree").Exit);
        var unknown = Cli.Run("", "invoke", main, "add", "--fast", "yes");
        Assert.Equal((1, "teltezo: Unknown invocation option: --fast\n"), (unknown.Exit, unknown.Error));
        // Malformed JSON such as [1 lands in Run's JsonException handler, which prefixes the
        // message with teltezo:.
        Assert.StartsWith("teltezo: ", Cli.Run("", "invoke", main, "add", "--args-json", "[1").Error);
    }

    [Fact]
    public void ReplKeepsStateAcrossEntriesUntilReset()
    {
        // The first three lines form one entry defining f, f(21) prints 42, nope fails as
        // <repl:3>, :reset drops f so f(1) fails as <repl:4>, and :exit returns 1 because errors
        // occurred. Redirected input hides the banner, so output starts with 42.
        var (exit, output, error) = Cli.Run("paw f(x) {\nx * 2\n}\nf(21)\n:help\nnope\n:reset\nf(1)\n:exit\n", "repl", "--engine", "vm");
        Assert.Equal(1, exit);
        Assert.StartsWith("42\n", output);
        Assert.Contains(":reset", output);
        Assert.Contains("<repl:3>:1:1: E_NAME: Unknown name 'nope'.", error);
        Assert.Contains("<repl:4>:1:1: E_NAME: Unknown name 'f'.", error);
    }

    [Fact]
    public void FmtAndDisasmPrintTheirListings()
    {
        var ugly = Scripts.Write("let   x=1+2\npurr( x )\n");
        Assert.Equal((0, "let x = 1 + 2\npurr(x)\n", ""), Cli.Run("", "fmt", ugly));
        var listing = Cli.Run("", "disasm", ugly);
        Assert.Equal(0, listing.Exit);
        Assert.Contains("function 0: <module>()", listing.Output);
        Assert.Contains("BINARY", listing.Output);
    }

    [Fact]
    public void ErrorsFollowTheConvention()
    {
        Assert.Equal(2, Cli.Run("", "frobnicate").Exit);
        Assert.Equal(2, Cli.Run("").Exit);
        var missing = Cli.Run("", "run", Path.Combine(Path.GetTempPath(), "no-such-file.teltezo"));
        Assert.Equal(1, missing.Exit);
        Assert.StartsWith("teltezo: ", missing.Error);
        var broken = Scripts.Write("let a = 1\npurr(a + nope)\n");
        var language = Cli.Run("", "run", broken);
        Assert.Equal(1, language.Exit);
        Assert.StartsWith($"{broken}:2:10: E_NAME: ", language.Error);
        // Column 10 becomes caret offset 9 with window start 0, so the caret line is the two-space
        // indent plus nine spaces, eleven in all, then ^.
        Assert.Contains("  purr(a + nope)\n           ^", language.Error);
        Assert.Equal(1, Cli.Run("", "run", broken, "--max-steps", "0").Exit);
    }
}
