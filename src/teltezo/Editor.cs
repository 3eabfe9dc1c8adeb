/*
 * Implements two standard-input JSON commands: one analyses a document at a line and column, and
 * the other returns the text of a package listed in the project's verified lock. Both read input
 * in 4096-character chunks and reject the request once the total length would pass a fixed bound.
 * They then deserialize through EditorJsonContext and require schema version 1. Package data is
 * reached through OpenPackages, which needs a local context file to locate the project. Failures
 * throw ArgumentException, and success writes one JSON line and returns 0.
 */
using System.Text.Json;
using TelteZo.Core;

internal static class EditorCommands
{
    internal static int Analyze(string[] args)
    {
        if (args.Length != 0) throw new ArgumentException("Expected 'analyze' with a JSON request on standard input.");
        var text = new System.Text.StringBuilder(); var chunk = new char[4096]; int read;
        while ((read = Console.In.Read(chunk, 0, chunk.Length)) != 0)
        {
            // The bound is checked before appending, so the buffer never grows past it.
            if (text.Length + read > 8 * 1024 * 1024 + 64 * 1024) throw new ArgumentException("Editor request exceeds the 8 MiB source limit.");
            text.Append(chunk, 0, read);
        }
        var request = JsonSerializer.Deserialize<Request>(text.ToString(), EditorJsonContext.Default.Request)
            ?? throw new ArgumentException("Expected an editor analysis request.");
        if (request.SchemaVersion != 1 || string.IsNullOrWhiteSpace(request.File) || request.Text is null)
            throw new ArgumentException("Editor request requires schemaVersion 1, file, and text.");
        // Overlays may only replace local files. Any package-identity key rejects the whole
        // request, and a null Documents map skips the check.
        if (request.Documents?.Keys.Any(PackageModuleSource.IsPackageIdentity) == true)
            throw new ArgumentException("Package source documents are read-only and cannot be overlaid.");
        IModuleSource source;
        if (PackageModuleSource.IsPackageIdentity(request.File))
        {
            // A package document is analysed only when its submitted text exactly matches the
            // locked source, so an edited package buffer is refused.
            var packages = OpenPackages(request.ContextFile); if (!packages.PackageSources.TryGetValue(request.File, out var expected) || expected != request.Text)
                throw new ArgumentException("Package analysis requires the current verified read-only package source.");
            // The wrapper lets the package entry itself resolve as the root document.
            source = new PackageEntrySource(packages);
        }
        else source = CliTools.SourceFor(request.File);
        var analysis = LanguageService.Analyze(request.File, request.Text, request.Line, request.Column, source, request.Documents);
        Console.WriteLine(JsonSerializer.Serialize(new EditorAnalysisResponse(1, analysis), EditorJsonContext.Default.EditorAnalysisResponse));
        return 0;
    }
    internal static int PackageSource(string[] args)
    {
        if (args.Length != 0) throw new ArgumentException("Expected 'package-source' with a JSON request on standard input.");
        var text = new System.Text.StringBuilder(); var chunk = new char[4096]; int read;
        while ((read = Console.In.Read(chunk, 0, chunk.Length)) != 0) { if (text.Length + read > 64 * 1024) throw new ArgumentException("Package source request exceeds 64 KiB."); text.Append(chunk, 0, read); }
        var request = JsonSerializer.Deserialize<SourceRequest>(text.ToString(), EditorJsonContext.Default.SourceRequest) ?? throw new ArgumentException("Expected a package source request.");
        // Id must be non-null and a canonical package identity before any project is opened.
        if (request.SchemaVersion != 1 || request.Id is null || !PackageModuleSource.IsPackageIdentity(request.Id)) throw new ArgumentException("Package source request requires schemaVersion 1 and a canonical package id.");
        var packages = OpenPackages(request.ContextFile); if (!packages.PackageSources.TryGetValue(request.Id, out var source)) throw new ArgumentException("This package source is not present in the project's verified lock.");
        Console.WriteLine(JsonSerializer.Serialize(new EditorSourceResponse(1, request.Id, source), EditorJsonContext.Default.EditorSourceResponse));
        return 0;
    }
    private static PackageModuleSource OpenPackages(string? contextFile)
    {
        // A package identity has no project root of its own, so the context must be a local path.
        if (string.IsNullOrWhiteSpace(contextFile) || PackageModuleSource.IsPackageIdentity(contextFile)) throw new ArgumentException("Package documents require a local project context file.");
        var root = PackageManager.FindProjectRoot(contextFile) ?? throw new ArgumentException("No project was found for this package document.");
        return PackageManager.OpenModuleSource(root);
    }
    private sealed class PackageEntrySource(PackageModuleSource source) : IModuleSource
    {
        public StringComparer Comparer => source.Comparer;
        /// <summary>
        /// Only the entry lookup, which has no importer, maps a known package id to itself. Imports
        /// from inside the package and all reads go to the wrapped source.
        /// </summary>
        public string Resolve(string path, string? importer) => importer is null && source.PackageSources.ContainsKey(path) ? path : source.Resolve(path, importer);
        public string Read(string id) => source.Read(id);
    }
    /// <summary>
    /// Line and Column default to 1 when the request omits them.
    /// </summary>
    internal sealed record Request(int SchemaVersion, string File, string Text, int Line = 1, int Column = 1, Dictionary<string, string>? Documents = null, string? ContextFile = null);
    internal sealed record SourceRequest(int SchemaVersion, string ContextFile, string Id);
}
internal sealed record EditorAnalysisResponse(int SchemaVersion, EditorAnalysis Analysis);
internal sealed record EditorSourceResponse(int SchemaVersion, string Id, string Text);
