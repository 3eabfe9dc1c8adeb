using System.Collections.ObjectModel;

namespace TelteZo.Core;

public sealed class PackageModuleSource : IModuleSource {
    private const string Prefix = "pkg://";
    private readonly PackageManager.Lock locked;
    private readonly IReadOnlyDictionary<string, PackageManager.Archive> archives;
    private readonly IReadOnlyDictionary<string, string> packageSources;
    private readonly FileModuleSource local = new();
    public string ProjectRoot { get; }
    public IReadOnlyList<PackageInfo> Packages { get; }
    public IReadOnlyDictionary<string, string> PackageSources => packageSources;

    // Local files sort before package sources.
    public StringComparer Comparer { get; } = new SourceComparer();

    /// <summary>
    /// Local paths compare case-insensitively on Windows and ordinally on other systems.
    /// </summary>
    private static readonly StringComparer Files = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    internal PackageModuleSource(string projectRoot) {
        var (project, loaded, archivesByName) = PackageManager.Open(projectRoot);
        ProjectRoot = project.Root;
        locked = loaded;
        archives = new ReadOnlyDictionary<string, PackageManager.Archive>(archivesByName);
        Packages = Array.AsReadOnly(archivesByName.Values.Select(item => item.Info).ToArray());

        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var package in archives)
            foreach (var file in package.Value.Files)
                if (file.Key.EndsWith(".teltezo", StringComparison.OrdinalIgnoreCase)) {
                    var bytes = file.Value;
                    // Drops a leading UTF-8 byte-order mark, so the decoded text does not start
                    // with U+FEFF.
                    if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF])) bytes = bytes[3..];
                    sources.Add(Prefix + package.Key + "/" + file.Key, PackageManager.Utf8.GetString(bytes));
                }
        packageSources = new ReadOnlyDictionary<string, string>(sources);
    }

    public string Resolve(string path, string? importer) {
        // Canonical identities are only ever produced by this class, so rejecting them as import
        // text makes every package import go through a declared alias.
        if (path.StartsWith(Prefix, StringComparison.Ordinal))
            throw PackageManager.Error("Use a declared 'pkg:alias' import, not a canonical package source identity.");
        if (path.StartsWith("pkg:", StringComparison.Ordinal)) {
            var rest = path[4..];
            var slash = rest.IndexOf('/');
            var alias = slash < 0 ? rest : rest[..slash];
            // A module inside a package uses that package's locked dependencies, and any other
            // module uses the project's. For "pkg:json/util/x.teltezo", the alias is "json" and the
            // relative path is "util/x.teltezo". A bare "pkg:json" uses the archive manifest's Entry
            // instead.
            var dependencies = importer is not null && IsPackageIdentity(importer)
                ? locked.Packages[Owner(importer)].Dependencies
                : locked.Dependencies;
            if (!dependencies.TryGetValue(alias, out var owner))
                throw PackageManager.Error("Package alias is not declared in this module's dependency scope: " + alias);
            var relative = slash < 0 ? archives[owner].Manifest.Entry : PackageManager.ValidatePath(rest[(slash + 1)..]);
            return SourceId(owner, relative);
        }
        if (importer is not null && IsPackageIdentity(importer)) {
            var owner = Owner(importer);
            var importerPath = importer[(Prefix.Length + owner.Length + 1)..];
            if (!path.StartsWith("./", StringComparison.Ordinal) && !path.StartsWith("../", StringComparison.Ordinal))
                throw PackageManager.Error("Package relative imports require './' or '../'.");
            // For importer path "lib/a.teltezo" and import "../b.teltezo", the segments start as
            // [lib]. The ".." empties the list and "b.teltezo" is then added, giving "b.teltezo". A
            // second ".." would hit the empty check and throw.
            var directory = importerPath.Contains('/') ? importerPath[..importerPath.LastIndexOf('/')] : "";
            var segments = new List<string>(directory.Length == 0 ? [] : directory.Split('/'));
            // Backslashes become slashes first; empty segments from "a//b" are kept and left to
            // ValidatePath.
            foreach (var segment in path.Replace('\\', '/').Split('/')) {
                if (segment == ".") continue;
                if (segment == "..") {
                    if (segments.Count == 0) throw PackageManager.Error("Package relative import escapes its archive.");
                    segments.RemoveAt(segments.Count - 1);
                } else segments.Add(segment);
            }
            return SourceId(owner, PackageManager.ValidatePath(string.Join('/', segments)));
        }
        return local.Resolve(path, importer);
    }

    public string Read(string id) {
        if (!IsPackageIdentity(id)) return local.Read(id);
        if (!packageSources.TryGetValue(id, out var source))
            throw PackageManager.Error("Package source does not exist: " + id);
        return source;
    }

    public static bool IsPackageIdentity(string id) => id.StartsWith(Prefix, StringComparison.Ordinal);

    private string SourceId(string owner, string relative) {
        // Only .teltezo entries loaded at construction can be resolved, so existence is checked
        // against the cached sources.
        if (!relative.EndsWith(".teltezo", StringComparison.OrdinalIgnoreCase))
            throw PackageManager.Error("Package source imports must end in '.teltezo'.");
        var id = Prefix + owner + "/" + relative;
        if (!packageSources.ContainsKey(id))
            throw PackageManager.Error("Package source does not exist: " + id);
        return id;
    }

    private string Owner(string id) {
        // The owner is the text between the prefix and the next slash, and it must name a loaded
        // archive.
        var slash = id.IndexOf('/', Prefix.Length);
        if (slash >= 0 && archives.ContainsKey(id[Prefix.Length..slash])) return id[Prefix.Length..slash];
        throw PackageManager.Error("Unknown canonical package source identity.");
    }

    private sealed class SourceComparer : StringComparer {
        // Package identities compare ordinally; local paths follow the file system's case rules.
        public override bool Equals(string? x, string? y) => IsPackageIdentity(x ?? "") == IsPackageIdentity(y ?? "")
            && (IsPackageIdentity(x ?? "") ? Ordinal : Files).Equals(x, y);
        public override int GetHashCode(string obj) => (IsPackageIdentity(obj) ? Ordinal : Files).GetHashCode(obj);
        public override int Compare(string? x, string? y) {
            var packageX = IsPackageIdentity(x ?? ""); var packageY = IsPackageIdentity(y ?? "");
            // Package identities always sort after local paths; inside each group, that group's
            // comparer decides.
            return packageX == packageY ? (packageX ? Ordinal : Files).Compare(x, y) : packageX ? 1 : -1;
        }
    }
}
