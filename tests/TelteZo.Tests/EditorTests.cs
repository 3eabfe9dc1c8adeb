/*
 * Tests the editor commands: analyze reads one JSON request from standard input and answers with a
 * single JSON line holding diagnostics, completions, symbols, a target and signature help for a
 * cursor, while package-source returns the locked text of a restored package. Requests carry
 * schemaVersion 1, a file and its text, a 1-based cursor line and column, and optionally unsaved
 * documents and a context file. Cursor positions refer to lines of Main, and Restored builds a
 * packed, published and restored project for the package cases.
 */
using System.Text.Json;

namespace TelteZo.Tests;

[Collection("Console")]
public class EditorTests
{
    const string Main = """
        use "std:list" as list
        use "./util.teltezo" as u
        let first = 1
        paw calc(x, y) {
          let inner = x + y
          return inner
        }
        let later = 2

        """;

    /// <summary>Writes main.teltezo (the text above) and util.teltezo into a fresh folder; returns main's path.</summary>
    static string Files()
    {
        var main = Scripts.Write(Main);
        // util exports greet and version but not hidden, which is why member completions on u list
        // only the first two.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(main)!, "util.teltezo"), "export paw greet(name, punct) { return \"hi \" + name + punct }\nexport keep version = 3\npaw hidden() { return 0 }\n");
        return main;
    }

    /// <summary>
    /// Null documents and contextFile are still serialized as null fields; when the command fails,
    /// Analysis is a default element and only the exit code and error matter.
    /// </summary>
    static (int Exit, JsonElement Analysis, string Error) Analyze(string file, string text, int line, int column, Dictionary<string, string>? documents = null, string? contextFile = null)
    {
        var request = JsonSerializer.Serialize(new { schemaVersion = 1, file, text, line, column, documents, contextFile });
        var (exit, output, error) = Cli.Run(request, "analyze");
        return (exit, exit == 0 ? JsonDocument.Parse(output).RootElement.GetProperty("analysis") : default, error);
    }

    /// <summary>
    /// Drops purr, ears, len and assert so asserted lists show only script names, unless builtins
    /// is set.
    /// </summary>
    static string[] Names(JsonElement analysis, bool builtins = false) => analysis.GetProperty("completions").EnumerateArray()
        .Select(c => c.GetProperty("name").GetString()!).Where(n => builtins || n is not ("purr" or "ears" or "len" or "assert")).ToArray();

    static string Span(JsonElement element) => $"{element.GetProperty("span").GetProperty("line")}:{element.GetProperty("span").GetProperty("column")}+{element.GetProperty("span").GetProperty("length")}";

    /// <summary>Packs and publishes a package "lib" into a folder registry and restores a project "app" that depends on it.</summary>
    static string Restored()
    {
        var root = Directory.CreateTempSubdirectory("teltezo-editor-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "lib/src")); Directory.CreateDirectory(Path.Combine(root, "app"));
        File.WriteAllText(Path.Combine(root, "lib/teltezo.package.json"), """{"name": "lib", "version": "1.0.0", "entry": "src/main.teltezo"}""");
        File.WriteAllText(Path.Combine(root, "lib/src/main.teltezo"), LibText);
        File.WriteAllText(Path.Combine(root, "app/teltezo.json"), """{"registry": "../registry", "dependencies": {"lib": {"name": "lib", "version": "1.0.0"}}}""");
        File.WriteAllText(Path.Combine(root, "app/main.teltezo"), "use \"pkg:lib\" as lib\npurr(lib.add(1, 2))\n");
        Assert.Equal(0, Cli.Run("", "package", "pack", Path.Combine(root, "lib"), Path.Combine(root, "lib.zip")).Exit);
        Assert.Equal(0, Cli.Run("", "package", "publish", Path.Combine(root, "lib.zip"), Path.Combine(root, "registry")).Exit);
        Assert.Equal(0, Cli.Run("", "package", "restore", Path.Combine(root, "app")).Exit);
        return Path.Combine(root, "app/main.teltezo");
    }

    const string LibText = "export paw add(a, b) { return a + b }\n";
    const string LibId = "pkg://lib@1.0.0/src/main.teltezo";

    [Fact]
    public void AnalyzeAnswersOneJsonLine()
    {
        var main = Files();
        var (exit, output, error) = Cli.Run(JsonSerializer.Serialize(new { schemaVersion = 1, file = main, text = Main, line = 9, column = 1 }), "analyze");
        Assert.Equal((0, ""), (exit, error));
        // The answer is one line; completions at the end of the file include every top-level name,
        // and the local inner still appears among the symbols.
        Assert.Single(output.TrimEnd('\n').Split('\n'));
        var root = JsonDocument.Parse(output).RootElement;
        Assert.Equal(1, root.GetProperty("schemaVersion").GetInt32());
        var analysis = root.GetProperty("analysis");
        Assert.Empty(analysis.GetProperty("diagnostics").EnumerateArray());
        Assert.False(analysis.GetProperty("recovered").GetBoolean());
        Assert.Equal(["calc", "first", "later", "list", "u"], Names(analysis));
        Assert.Contains(analysis.GetProperty("symbols").EnumerateArray(), s => s.GetProperty("name").GetString() == "inner");
    }

    [Fact]
    public void PackageSourceReturnsLockedTextAndRefusesOtherIds()
    {
        var context = Restored();
        var (exit, output, _) = Cli.Run(JsonSerializer.Serialize(new { schemaVersion = 1, contextFile = context, id = LibId }), "package-source");
        Assert.Equal(0, exit);
        var root = JsonDocument.Parse(output).RootElement;
        Assert.Equal((1, LibId, LibText), (root.GetProperty("schemaVersion").GetInt32(), root.GetProperty("id").GetString(), root.GetProperty("text").GetString()));
        // Only the locked version is served: asking for 2.0.0 fails with the lock message, and a
        // bare name that is not a package id exits with 1.
        var missing = Cli.Run(JsonSerializer.Serialize(new { schemaVersion = 1, contextFile = context, id = "pkg://lib@2.0.0/src/main.teltezo" }), "package-source");
        Assert.Equal((1, "teltezo: This package source is not present in the project's verified lock.\n"), (missing.Exit, missing.Error));
        Assert.Equal(1, Cli.Run(JsonSerializer.Serialize(new { schemaVersion = 1, contextFile = context, id = "lib" }), "package-source").Exit);
    }

    [Fact]
    public void DiagnosticsGiveCodesAndSpansForSyntaxAndCheckErrors()
    {
        var main = Files();
        var syntax = Analyze(main, "let a = 1\nlet q = (1 +\nlet b = 2\n", 4, 1).Analysis;
        var error = Assert.Single(syntax.GetProperty("diagnostics").EnumerateArray());
        Assert.Equal(("TL1002", "3:1+3"), (error.GetProperty("code").GetString(), Span(error)));
        Assert.True(syntax.GetProperty("recovered").GetBoolean());
        Assert.Contains("a", Names(syntax));
        // nope in purr(nope) starts at column 6 and is four long; this error comes with a clean
        // parse, so recovered stays false.
        var check = Analyze(main, "let a = 1\npurr(nope)\n", 3, 1).Analysis;
        error = Assert.Single(check.GetProperty("diagnostics").EnumerateArray());
        Assert.Equal(("E_NAME", "2:6+4"), (error.GetProperty("code").GetString(), Span(error)));
        Assert.False(check.GetProperty("recovered").GetBoolean());
    }

    [Fact]
    public void CompletionsOfferNamesVisibleAtTheCursorOnly()
    {
        var main = Files();
        Assert.Equal(["list", "u"], Names(Analyze(main, Main, 3, 1).Analysis));
        Assert.Equal(["calc", "first", "list", "u", "x", "y"], Names(Analyze(main, Main, 5, 3).Analysis));
        Assert.Equal(["calc", "first", "inner", "list", "u", "x", "y"], Names(Analyze(main, Main, 6, 3).Analysis));
        Assert.Equal(["calc", "first", "list", "u"], Names(Analyze(main, Main, 8, 1).Analysis));
        Assert.Contains("purr", Names(Analyze(main, Main, 1, 1).Analysis, builtins: true));
    }

    [Fact]
    public void MemberCompletionsFollowStdModuleAndLocalAlias()
    {
        var main = Files();
        // After list. at 9:6 the names come from the std module, not the file's bindings; at 9:8
        // after list.ma the list is the same, so the partial name does not narrow it.
        var std = Names(Analyze(main, Main + "list.\n", 9, 6).Analysis);
        Assert.Contains("map", std);
        Assert.DoesNotContain("first", std);
        Assert.Equal(std, Names(Analyze(main, Main + "list.ma\nlet k = 1\n", 9, 8).Analysis));
        Assert.Equal(["greet", "version"], Names(Analyze(main, Main + "u.\n", 9, 3).Analysis));
        Assert.Contains("first", Names(Analyze(main, Main + "u.\n\n", 10, 1).Analysis));
    }

    [Fact]
    public void TargetIsTheSymbolUnderTheCursor()
    {
        var main = Files();
        // Column 2 falls inside calc and column 8 inside first, since calc( fills columns 1 to 5;
        // each target points at its declaration's span, and a function target also lists its
        // parameters.
        var target = Analyze(main, Main + "calc(first, 2)\n", 9, 2).Analysis.GetProperty("target");
        Assert.Equal(("calc", "function", "4:5+4"), (target.GetProperty("name").GetString(), target.GetProperty("kind").GetString(), Span(target)));
        Assert.Equal(["x", "y"], target.GetProperty("parameters").EnumerateArray().Select(p => p.GetString()));
        target = Analyze(main, Main + "calc(first, 2)\n", 9, 8).Analysis.GetProperty("target");
        Assert.Equal(("first", "3:5+5"), (target.GetProperty("name").GetString(), Span(target)));
        target = Analyze(main, Main + "later + first\n", 9, 1).Analysis.GetProperty("target");
        Assert.Equal(("later", "8:5+5"), (target.GetProperty("name").GetString(), Span(target)));
        // A member of an imported module resolves to its declaration in util.teltezo, and an empty
        // line gives a null target.
        target = Analyze(main, Main + "u.greet(\"a\", \"!\")\n", 9, 4).Analysis.GetProperty("target");
        Assert.Equal(("greet", Path.Combine(Path.GetDirectoryName(main)!, "util.teltezo")), (target.GetProperty("name").GetString(), target.GetProperty("span").GetProperty("file").GetString()));
        Assert.Equal(JsonValueKind.Null, Analyze(main, Main, 9, 1).Analysis.GetProperty("target").ValueKind);
    }

    [Fact]
    public void SignatureHelpGivesTheActiveParameter()
    {
        var main = Files();
        // Column 9 follows calc(1, so the zero-based activeParameter is 1; the unfinished call
        // makes recovered true.
        var analysis = Analyze(main, Main + "calc(1, \n", 9, 9).Analysis;
        Assert.True(analysis.GetProperty("recovered").GetBoolean());
        var signature = analysis.GetProperty("signature");
        Assert.Equal(("calc", 1), (signature.GetProperty("symbol").GetProperty("name").GetString(), signature.GetProperty("activeParameter").GetInt32()));
        // The comma inside the nested [1, 2] is not counted, so greet's active parameter is 1, and
        // detail gives the signature as declared.
        signature = Analyze(main, Main + "u.greet(len([1, 2]), \n", 9, 22).Analysis.GetProperty("signature");
        Assert.Equal(("paw greet(name, punct)", 1), (signature.GetProperty("symbol").GetProperty("detail").GetString(), signature.GetProperty("activeParameter").GetInt32()));
        signature = Analyze(main, Main + "calc(\n", 9, 6).Analysis.GetProperty("signature");
        Assert.Equal(0, signature.GetProperty("activeParameter").GetInt32());
    }

    [Fact]
    public void DocumentsOverlayServesAnUnsavedImport()
    {
        var main = Files();
        var fresh = Path.Combine(Path.GetDirectoryName(main)!, "fresh.teltezo");
        var documents = new Dictionary<string, string> { [fresh] = "export paw hello(a) { return a }\n" };
        // fresh.teltezo exists only in the documents map; at 2:9, inside hello after f., the
        // overlay supplies its members and the target file, while without it the import reports a
        // diagnostic and offers no members.
        var analysis = Analyze(main, "use \"./fresh.teltezo\" as f\npurr(f.hello(1))\n", 2, 9, documents).Analysis;
        Assert.Empty(analysis.GetProperty("diagnostics").EnumerateArray());
        Assert.Equal(["hello"], Names(analysis));
        Assert.Equal(fresh, analysis.GetProperty("target").GetProperty("span").GetProperty("file").GetString());
        var without = Analyze(main, "use \"./fresh.teltezo\" as f\npurr(f.hello(1))\n", 2, 9).Analysis;
        Assert.NotEmpty(without.GetProperty("diagnostics").EnumerateArray());
        Assert.Empty(Names(without));
    }

    [Fact]
    public void PackageDocumentIsAnalysedOnlyWithItsLockedText()
    {
        var context = Restored();
        // The analyzed document is the package id itself with its locked text; column 31 is the a
        // in a + b, where a, b and add are visible.
        var (exit, analysis, _) = Analyze(LibId, LibText, 1, 31, contextFile: context);
        Assert.Equal(0, exit);
        Assert.Equal(["a", "add", "b"], Names(analysis));
        // Text that differs from the locked source is refused, as is an overlay keyed by a package
        // id, while the app still completes lib. from the restored package.
        var edited = Analyze(LibId, LibText + "purr(1)\n", 1, 1, contextFile: context);
        Assert.Equal((1, "teltezo: Package analysis requires the current verified read-only package source.\n"), (edited.Exit, edited.Error));
        var overlay = Analyze(context, "use \"pkg:lib\" as lib\n", 1, 1, new() { [LibId] = LibText });
        Assert.Equal((1, "teltezo: Package source documents are read-only and cannot be overlaid.\n"), (overlay.Exit, overlay.Error));
        Assert.Equal(["add"], Names(Analyze(context, "use \"pkg:lib\" as lib\nlib.\n", 2, 5).Analysis));
    }

    [Fact]
    public void BadRequestsAreRefused()
    {
        var main = Files();
        const string refused = "teltezo: Editor request requires schemaVersion 1, file, and text.\n";
        // A wrong schemaVersion or a missing text gives the same refusal with empty output.
        Assert.Equal((1, "", refused), Cli.Run(JsonSerializer.Serialize(new { schemaVersion = 2, file = main, text = "let a = 1" }), "analyze"));
        Assert.Equal((1, "", refused), Cli.Run(JsonSerializer.Serialize(new { schemaVersion = 1, file = main }), "analyze"));
        var huge = JsonSerializer.Serialize(new { schemaVersion = 1, file = main, text = new string('x', 9_000_000) });
        // Nine million characters are over 8 MiB, so the request is refused; two million stay
        // under that limit but are still refused with a different message.
        Assert.Equal((1, "", "teltezo: Editor request exceeds the 8 MiB source limit.\n"), Cli.Run(huge, "analyze"));
        var large = JsonSerializer.Serialize(new { schemaVersion = 1, file = main, text = new string('x', 2_000_000) });
        Assert.Equal((1, "", "teltezo: Editor source is too large.\n"), Cli.Run(large, "analyze"));
    }
}
