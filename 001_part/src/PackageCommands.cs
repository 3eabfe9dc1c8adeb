/*
 * Prints package operation results as one line with id, byte size and SHA-256, and builds the
 * usage error for package commands.
 */
using TelteZo.Core;

static class PackageCommands
{
    static void Print(string operation, PackageInfo package) => Console.WriteLine($"{operation} {package.Id} ({package.Bytes} bytes; sha256 {package.Sha256})");
    static ArgumentException Usage() => new("Expected package pack <source-directory> <archive.zip>, package publish <archive.zip> <registry-directory>, package restore [project-directory] [--offline | --update-lock], or package list [project-directory].");
}
