/*
 * Describes a loaded module graph and reads modules from disk. ModuleUnit and ModuleProgram copy
 * their inputs into read-only collections when constructed. FileModuleSource turns import paths
 * into absolute file ids and reads a file's text under a fixed size cap.
 */
using System.Collections.Frozen;
using System.Collections.ObjectModel;

namespace TelteZo.Core;

public sealed class ModuleUnit
{
    public string Id { get; }
    public string Source { get; }
    public Script Script { get; }
    public IReadOnlyDictionary<string, ModuleUnit> Imports { get; }
    public IReadOnlySet<string> Exports { get; }
    public IReadOnlyList<string> ImportTrace { get; }
    internal ModuleUnit(string id, string source, Script script, Dictionary<string, ModuleUnit> imports,
        IEnumerable<string> exports, IEnumerable<string> trace)
    {
        Id = id; Source = source; Script = script; Imports = new ReadOnlyDictionary<string, ModuleUnit>(imports);
        // Export names match by exact ordinal text, and the trace is copied with ToArray so later
        // changes to the caller's sequence do not show through.
        Exports = exports.ToFrozenSet(StringComparer.Ordinal); ImportTrace = Array.AsReadOnly(trace.ToArray());
    }
}

public sealed class ModuleProgram
{
    public ModuleUnit Entry { get; }
    public IReadOnlyList<ModuleUnit> Modules { get; }
    public StringComparer Comparer { get; }
    internal ModuleProgram(ModuleUnit entry, IEnumerable<ModuleUnit> modules, StringComparer comparer)
    { Entry = entry; Comparer = comparer; Modules = Array.AsReadOnly(modules.ToArray()); }
}

public sealed class FileModuleSource : IModuleSource
{
    /// <summary>
    /// Module ids compare case-insensitively on Windows and exactly elsewhere.
    /// </summary>
    public StringComparer Comparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    public string Resolve(string path, string? importer)
    {
        var normalized = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        // Relative paths resolve against the importer's directory, and GetFullPath collapses
        // segments such as .. so the same file reached two ways gets one id.
        return Path.GetFullPath(importer is null ? normalized : Path.Combine(Path.GetDirectoryName(importer)!, normalized));
    }
    public string Read(string id)
    {
        using var reader = File.OpenText(id);
        var built = new System.Text.StringBuilder();
        var buffer = new char[4096];
        int length;
        while ((length = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The check runs before appending. 256 full chunks reach exactly 1,048,576 characters,
            // which is allowed, and one character more throws TL3004.
            if (built.Length + length > ModuleLoader.MaxSourceLength)
                throw new TeltezoException("TL3004", $"Module source limit exceeded ({ModuleLoader.MaxSourceLength} characters).", new SourceSpan(id, 1, 1, 1));
            built.Append(buffer, 0, length);
        }
        return built.ToString();
    }
}

public interface IModuleSource
{
    StringComparer Comparer { get; }
    string Resolve(string path, string? importer);
    string Read(string id);
}
