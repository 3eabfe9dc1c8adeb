using TelteZo.Core;

namespace TelteZo.Tests;

/// <summary>Loads scripts from test files or from text and runs them the way a host does.</summary>
static class Scripts
{
    public static string PathOf(string name) => Path.Combine(AppContext.BaseDirectory, "Scripts", name);

    public static string Write(string text, string name = "main.teltezo")
    {
        var directory = Directory.CreateTempSubdirectory("teltezo-test-").FullName;
        var path = Path.Combine(directory, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Runs the top level and returns what it printed, or the error code it failed with.</summary>
    public static string Run(string path, ExecutionEngine engine, int maxSteps = 1_000_000, RuntimeHost? host = null)
    {
        var output = new StringWriter();
        try
        {
            using var instance = ScriptProgram.Load(path, host).CreateInstance(new() { Engine = engine, Output = output, Error = output, MaxSteps = maxSteps });
            return output.ToString().ReplaceLineEndings("\n");
        }
        catch (TeltezoException failure)
        {
            return output.ToString().ReplaceLineEndings("\n") + failure.Code;
        }
    }

    public static string RunText(string text, ExecutionEngine engine, int maxSteps = 1_000_000) => Run(Write(text), engine, maxSteps);
}
