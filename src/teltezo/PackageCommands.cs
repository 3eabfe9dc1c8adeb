/*
 * Prints package operation results as one line with id, byte size and SHA-256, and builds the
 * usage error for package commands.
 */
using TelteZo.Core;

static class PackageCommands
{
    /// <summary>
    /// Bad arguments print the usage and exit with 2 before any package work starts; the project
    /// directory defaults to the current one.
    /// </summary>
    internal static int Run(string[] args)
    {
        string? directory = null; var offline = false; var updateLock = false;
        try
        {
            if (args is not (["pack", _, _] or ["publish", _, _] or ["restore", ..] or ["list"] or ["list", _])) throw Usage();
            if (args[0] == "restore")
                foreach (var argument in args[1..])
                {
                    if (argument == "--offline" && !offline) offline = true;
                    else if (argument == "--update-lock" && !updateLock) updateLock = true;
                    else if (!argument.StartsWith('-') && directory is null) directory = argument;
                    else throw Usage();
                }
            else if (args is ["list", var listed]) directory = listed;
        }
        catch (ArgumentException e) { Console.Error.WriteLine("teltezo: " + e.Message); return 2; }
        var project = directory ?? Environment.CurrentDirectory;
        switch (args[0])
        {
            case "pack": Print("packed", PackageManager.Pack(args[1], args[2])); break;
            case "publish": Print("published", PackageManager.Publish(args[1], args[2])); break;
            case "restore": foreach (var package in PackageManager.Restore(project, offline, updateLock)) Print("restored", package); break;
            default: foreach (var package in PackageManager.List(project)) Print("package", package); break;
        }
        return 0;
    }
    static void Print(string operation, PackageInfo package) => Console.WriteLine($"{operation} {package.Id} ({package.Bytes} bytes; sha256 {package.Sha256})");
    static ArgumentException Usage() => new("Expected package pack <source-directory> <archive.zip>, package publish <archive.zip> <registry-directory>, package restore [project-directory] [--offline | --update-lock], or package list [project-directory].");
}
