/*
 * Chooses the module source for a script path: the package source of the nearest project that has
 * a teltezo.json, or plain files when there is none. ProgramPackage loads a program the way invoke
 * does, for the debug adapter.
 */
using TelteZo.Core;

static class CliTools
{
    internal static IModuleSource SourceFor(string path) =>
        PackageManager.FindProjectRoot(path) is { } root ? PackageManager.OpenModuleSource(root) : new FileModuleSource();
}

static class ProgramPackage
{
    /// <summary>
    /// The program gets no script arguments and no console input, which the debug adapter reads.
    /// </summary>
    internal static ScriptProgram Load(string path) => ScriptProgram.Load(path, Program.Runtime([], false), CliTools.SourceFor(path));
}
