/*
 * Expected reads a stored file with line endings turned to \n, and each theory compares it with
 * Scripts output on one engine: a forms script, a stdlib script with its own services, and a set
 * of failing scripts.
 */
using TelteZo.Core;

namespace TelteZo.Tests;

/// <summary>Runs the kept scripts on every engine and compares each with its expected output.</summary>
public class ParityTests
{
    static string Expected(string name) => File.ReadAllText(Scripts.PathOf(name)).ReplaceLineEndings("\n");

    [Theory]
    [MemberData(nameof(EngineTests.Engines), MemberType = typeof(EngineTests))]
    public void StatementAndExpressionFormsPrintTheSame(ExecutionEngine engine)
    {
        Assert.Equal(Expected("forms.expected"), Scripts.Run(Scripts.PathOf("forms.teltezo"), engine));
    }

    [Theory]
    [MemberData(nameof(EngineTests.Engines), MemberType = typeof(EngineTests))]
    public void StandardModulesPrintTheSame(ExecutionEngine engine)
    {
        // A temp folder, deleted afterwards, and a StringReader with two CRLF-separated lines give
        // the stdlib script the same services on each engine.
        var directory = Directory.CreateTempSubdirectory("teltezo-stdlib-").FullName;
        try
        {
            var services = new RuntimeServices(directory, [directory, "extra"], new StringReader("first\r\nsecond"), new LocalTextFileSystem());
            Assert.Equal(Expected("stdlib.expected"), Scripts.Run(Scripts.PathOf("stdlib.teltezo"), engine, host: new RuntimeHost(services: services)));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    /// <summary>errors.teltezo holds small scripts separated by '// ---' lines, each failing with the code on its line of errors.expected.</summary>
    [Theory]
    [MemberData(nameof(EngineTests.Engines), MemberType = typeof(EngineTests))]
    public void ErrorCasesFailWithTheSameCodes(ExecutionEngine engine)
    {
        // The file is already normalized to \n, so the separator splits it on any platform; each
        // case runs with a 20,000-step budget and adds its output and code plus a newline, so a
        // case that prints nothing adds one line matching errors.expected.
        var cases = Expected("errors.teltezo").Split("// ---\n");
        var codes = cases.Select(text => Scripts.RunText(text, engine, maxSteps: 20_000) + "\n");
        Assert.Equal(Expected("errors.expected"), string.Concat(codes));
    }
}
