namespace TelteZo.Tests;

/// <summary>Runs the teltezo command in-process with its console redirected.</summary>
static class Cli
{
    public static (int Exit, string Output, string Error) Run(string input, params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (oldIn, oldOut, oldError) = (Console.In, Console.Out, Console.Error);
        Console.SetIn(new StringReader(input)); Console.SetOut(output); Console.SetError(error);
        try
        {
            var exit = Program.Run(args);
            return (exit, output.ToString().ReplaceLineEndings("\n"), error.ToString().ReplaceLineEndings("\n"));
        }
        finally { Console.SetIn(oldIn); Console.SetOut(oldOut); Console.SetError(oldError); }
    }
}

/// <summary>Tests that swap the process console run one at a time.</summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection;
