/*
 * Verifies, packs, publishes and restores packages that are ZIP archives of UTF-8 source plus a
 * JSON manifest, with fixed size, count and depth bounds at every stage. Pack walks a folder into
 * a sorted, timestamp-normalised archive and re-reads it through ReadArchive before writing it.
 * Publish places that archive in a name/version folder next to an index holding its SHA-256 and
 * length. Restore walks the dependency graph depth-first, taking index and archive from the lock,
 * cache, a local folder or an HTTPS registry, checks length and hash, then writes the cache files
 * and finally the lock. Open re-verifies the lock and cache for execution, and all JSON goes
 * through Fields, which rejects unknown or duplicate keys.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelteZo.Core;

/// <summary>
/// Resolves and verifies immutable TelteZo packages. The entire graph is downloaded
/// and verified before the caller receives an execution source.
/// </summary>
public static class PackageManager
{
    /// <summary>
    /// Graph-wide bounds. MaxPackages caps distinct packages and every alias or edge map, and
    /// MaxDepth caps both recursion in Restore and ValidateGraph and JSON nesting in Parse.
    /// </summary>
    public const int MaxPackages = 64;
    public const int MaxDepth = 32;
    public const int MaxEntries = 256;
    /// <summary>
    /// The compressed transport bound is separate from the bound on the sum of decompressed entry
    /// lengths; the two graph limits below add these up across all loaded packages.
    /// </summary>
    public const int MaxArchiveBytes = 8 * 1024 * 1024;
    public const int MaxExpandedBytes = 16 * 1024 * 1024;
    public const int MaxGraphBytes = 64 * 1024 * 1024;
    public const int MaxGraphExpandedBytes = 128 * 1024 * 1024;
    public const int MaxManifestBytes = 64 * 1024;
    public const int MaxLockBytes = 256 * 1024;
    public const string DefaultRegistry = "https://registry.example/packages";

    /// <summary>
    /// The second constructor argument makes invalid byte sequences throw DecoderFallbackException,
    /// which ValidateSource and Parse turn into package errors.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// A name is a lower-case letter followed by up to 63 lower-case letters, digits or hyphens, so
    /// at most 64 characters. \z, unlike $, forbids a trailing newline, and every pattern has a
    /// one-second match timeout.
    /// </summary>
    private static readonly Regex NamePattern = new("^[a-z][a-z0-9-]{0,63}\\z", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    private static readonly Regex AliasPattern = new("^[A-Za-z_][A-Za-z0-9_]{0,63}\\z", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Only exact versions are accepted: three dot-separated integers with no leading zeros, each
    /// up to nine digits. For example 1.20.0 passes, while 1.02.0 and 1.2 fail.
    /// </summary>
    private static readonly Regex VersionPattern = new("^(0|[1-9][0-9]{0,8})\\.(0|[1-9][0-9]{0,8})\\.(0|[1-9][0-9]{0,8})\\z", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Matches exactly the lower-case 64-character hex that Hash produces.
    /// </summary>
    private static readonly Regex HashPattern = new("^[0-9a-f]{64}\\z", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// One shared client that does not follow redirects, so a 3xx response reaches the non-200
    /// branch in Fetch.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Folder names skipped by Pack, compared without regard to case; folders whose names start
    /// with '.' are skipped as well.
    /// </summary>
    private static readonly HashSet<string> ExcludedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", "node_modules", "dist", "TelteZo-win-x64", "TelteZo-Embedding-SDK"
    };

    /// <summary>Finds the nearest ancestor containing a root project manifest.</summary>
    public static string? FindProjectRoot(string path)
    {
        // A file path starts the search at its containing folder. The loop climbs Parent until it
        // passes the filesystem root, where Parent is null.
        var full = Path.GetFullPath(path);
        for (var directory = new DirectoryInfo(Directory.Exists(full) ? full : Path.GetDirectoryName(full)!); directory is not null; directory = directory.Parent!)
            if (File.Exists(Path.Combine(directory.FullName, "teltezo.json"))) return directory.FullName;
        return null;
    }

    /// <summary>
    /// Validation here is parsing only: ReadProject throws for any malformed teltezo.json, and its
    /// result is discarded.
    /// </summary>
    public static void ValidateProject(string projectRoot) => ReadProject(projectRoot);

    /// <summary>Packages a registry package root into one normalised ZIP archive.</summary>
    public static PackageInfo Pack(string packageRoot, string archivePath)
    {
        // Links are rejected on the root and each of its ancestors here, and on each child during
        // the walk, so packaging stays inside the real folder tree.
        var root = Path.GetFullPath(packageRoot);
        RejectLinks(root);
        // The manifest is read first, counted in the expanded total and stored under its fixed
        // archive name.
        var manifestBytes = ReadFileBounded(Path.Combine(root, "teltezo.package.json"), MaxManifestBytes);
        var manifest = ReadManifest(manifestBytes);
        // Ordinal ordering makes the archive entry order the same whatever order the filesystem
        // enumerates in.
        var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal) { ["teltezo.package.json"] = manifestBytes };
        // An explicit stack walks the tree without recursion; the 10,000-entry cap bounds the
        // walk.
        var directories = new Stack<string>();
        directories.Push(root);
        long expanded = manifestBytes.Length;
        int entries = 0;

        while (directories.TryPop(out var directory))
        {
            // The counter covers every file and folder seen, including those that are later
            // skipped.
            foreach (var child in Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.Ordinal))
            {
                if (++entries > 10_000) throw Error("Package discovery exceeds 10,000 filesystem entries.");
                var attributes = File.GetAttributes(child);
                // Discovery must reject links before reading or recursively enumerating their
                // targets; a cycle must never turn packaging into an unbounded walk.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw Error("Packages cannot contain symbolic links: " + child);
                var name = Path.GetFileName(child);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    if (!name.StartsWith('.') && !ExcludedDirectories.Contains(name)) directories.Push(child);
                    continue;
                }
                // Only .teltezo files whose names do not start with '.' are collected; every other
                // file is skipped without error.
                if (!child.EndsWith(".teltezo", StringComparison.OrdinalIgnoreCase) || name.StartsWith('.')) continue;
                // Backslashes become '/' so the key uses archive syntax, and ValidatePath rejects
                // names such as "a." or ones containing '%'.
                var relative = ValidatePath(Path.GetRelativePath(root, child).Replace('\\', '/'));
                // The per-file read bound is the smaller of the two values, 4,194,307 bytes.
                var bytes = ReadFileBounded(child, Math.Min(MaxExpandedBytes, RuntimeServices.MaxReadBytes));
                ValidateSource(bytes, relative);
                expanded += bytes.Length;
                // The count includes the manifest, and the check runs before Add, so a package
                // holds at most 256 entries including teltezo.package.json.
                if (expanded > MaxExpandedBytes || files.Count >= MaxEntries) throw Error("Package exceeds its file count or expanded-size limit.");
                files.Add(relative, bytes);
            }
        }
        // The declared entry must be one of the collected relative keys, for example
        // "src/main.teltezo".
        if (!files.ContainsKey(manifest.Entry)) throw Error("Package entry does not exist in the source files: " + manifest.Entry);

        using var stream = new MemoryStream();
        // leaveOpen keeps the memory stream alive after the archive is disposed, which writes the
        // central directory; the length is therefore checked only after this block.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var file in files)
            {
                var entry = archive.CreateEntry(file.Key, CompressionLevel.Optimal);
                // A fixed timestamp, the earliest date a ZIP entry can hold, and zeroed external
                // attributes make identical inputs give identical bytes and so the same SHA-256.
                // Zeroed attributes also pass ReadArchive's file-type check.
                entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
                entry.ExternalAttributes = 0;
                using var output = entry.Open();
                output.Write(file.Value);
            }
        if (stream.Length > MaxArchiveBytes) throw Error("Packed archive exceeds 8 MiB.");
        var bytesToWrite = stream.ToArray();
        // The archive is re-read through the verifier consumers use, so a pack that Restore would
        // reject fails here before anything is written.
        var info = ReadArchive(bytesToWrite).Info;
        var fullArchivePath = Path.GetFullPath(archivePath);
        RejectLinks(fullArchivePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullArchivePath)!);
        // With overwrite false, an existing file at the archive path makes the final move throw.
        AtomicWrite(fullArchivePath, bytesToWrite, false);
        return info;
    }

    /// <summary>Publishes a packed archive into an immutable filesystem registry.</summary>
    public static PackageInfo Publish(string archivePath, string registryDirectory)
    {
        // The destination comes from a manifest name and version that already passed NamePattern
        // and VersionPattern, so neither segment can be "..".
        var archive = ReadArchive(ReadFileBounded(archivePath, MaxArchiveBytes));
        var destination = Path.Combine(Path.GetFullPath(registryDirectory), archive.Manifest.Name, archive.Manifest.Version);
        RejectLinks(destination);
        // The index is serialised with a fixed field order, so republishing the same archive
        // produces a byte-equal index.
        var indexBytes = JsonBytes(new RegistryIndex(1, archive.Manifest.Name, archive.Manifest.Version, archive.Sha256, archive.Bytes.LongLength));
        var archiveDestination = Path.Combine(destination, "package.zip");
        var indexDestination = Path.Combine(destination, "index.json");
        // Republishing byte-identical files succeeds without change. Any difference, or a folder
        // missing either file, throws.
        if (Directory.Exists(destination))
        {
            if (File.Exists(archiveDestination)
                && File.Exists(indexDestination)
                && ReadFileBounded(archiveDestination, MaxArchiveBytes).AsSpan().SequenceEqual(archive.Bytes)
                && ReadFileBounded(indexDestination, MaxManifestBytes).AsSpan().SequenceEqual(indexBytes))
                return archive.Info;
            throw Error("Published package versions are immutable: " + archive.Info.Id);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Files are staged in a uniquely named sibling folder and moved into place, so the version
        // folder appears complete. Directory.Move throws if the destination already exists.
        var temporary = destination + ".publish-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(temporary);
        try
        {
            File.WriteAllBytes(Path.Combine(temporary, "package.zip"), archive.Bytes);
            File.WriteAllBytes(Path.Combine(temporary, "index.json"), indexBytes);
            Directory.Move(temporary, destination);
        }
        finally
        {
            // The staging folder remains only when the move did not happen, and then it is
            // removed.
            if (Directory.Exists(temporary))
            {
                File.Delete(Path.Combine(temporary, "package.zip"));
                File.Delete(Path.Combine(temporary, "index.json"));
                Directory.Delete(temporary);
            }
        }
        return archive.Info;
    }

    /// <summary>
    /// Resolves the whole graph, validates every package, and materialises the immutable cache
    /// and lock file.
    /// </summary>
    public static IReadOnlyList<PackageInfo> Restore(string projectRoot, bool offline = false, bool updateLock = false)
    {
        var project = ReadProject(projectRoot);
        var lockPath = Path.Combine(project.Root, "teltezo.lock.json");
        RejectLinks(lockPath);
        // Updating the lock needs fresh registry indexes, which offline mode cannot fetch.
        if (offline && updateLock) throw Error("--offline cannot be combined with --update-lock.");
        // An existing lock is read and checked against the project's registry and root
        // dependencies. With updateLock it is ignored and later replaced.
        var existing = File.Exists(lockPath) && !updateLock ? ReadLock(lockPath, project) : null;
        if (offline && existing is null) throw Error("Offline restore requires a matching teltezo.lock.json.");

        // loaded holds verified archives by package id, locked holds the lock entries being built,
        // and active is the current depth-first path, used for cycle messages and depth.
        var loaded = new SortedDictionary<string, Archive>(StringComparer.Ordinal);
        var locked = new SortedDictionary<string, LockedPackage>(StringComparer.Ordinal);
        var active = new List<string>();
        long total = 0, expanded = 0;

        // Roots are visited in ordinal alias order because the project's map is sorted.
        foreach (var dependency in project.Dependencies.Values) Visit(dependency);
        // Every locked package must be reached; for example, a lock with three packages whose
        // graph reaches only two fails here.
        if (existing is not null && existing.Packages.Count != loaded.Count) throw Error("Lock contains unreachable packages; use --update-lock to rebuild it.");
        // The lock is serialised before any cache write, so an oversized lock aborts before the
        // disk changes.
        var lockBytes = JsonBytes(new Lock(1, project.Registry, Ids(project.Dependencies), locked));
        if (lockBytes.Length > MaxLockBytes) throw Error("Lock exceeds 256 KiB.");

        // The cache is addressed by content hash, so an existing file is kept rather than
        // rewritten.
        foreach (var archive in loaded.Values)
        {
            var cachePath = CachePath(project.Root, archive.Sha256);
            RejectLinks(cachePath);
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            if (!File.Exists(cachePath)) AtomicWrite(cachePath, archive.Bytes, false);
        }
        // The lock is written only when it was absent or is being rebuilt; it may replace an
        // existing file only under updateLock.
        if (existing is null) AtomicWrite(lockPath, lockBytes, updateLock);
        // Results come out in ordinal package-id order.
        return Array.AsReadOnly(loaded.Values.Select(item => item.Info).ToArray());

        void Visit(PackageDependency dependency)
        {
            // The cycle check comes before the loaded check; for example, a -> b -> a reports the
            // full path ending in the repeated id.
            if (active.Contains(dependency.Id, StringComparer.Ordinal)) throw Error($"Package dependency cycle: {string.Join(" -> ", active.Append(dependency.Id))}");
            // A package reached by several paths, such as a shared dependency, is verified and
            // loaded once.
            if (loaded.ContainsKey(dependency.Id)) return;
            // Depth is the length of the current path, and the count is checked before this
            // package is added.
            if (active.Count >= MaxDepth || loaded.Count >= MaxPackages) throw Error("Package graph exceeds its depth or count limit.");

            // With a lock, its entry stands in for the registry index, so no index is fetched.
            var lockedItem = existing?.Packages.GetValueOrDefault(dependency.Id);
            if (existing is not null && lockedItem is null) throw Error($"Lock is missing package {dependency.Id}");
            var index = lockedItem is null
                ? ReadIndex(Fetch(project.Registry, dependency, "index.json", MaxManifestBytes), dependency)
                : new RegistryIndex(1, lockedItem.Name, lockedItem.Version, lockedItem.Sha256, lockedItem.Bytes);
            var cachePath = CachePath(project.Root, index.Sha256);
            RejectLinks(cachePath);
            // The cache is tried first. Offline mode fails when the archive is not cached, and
            // otherwise the archive is fetched.
            var bytes = File.Exists(cachePath)
                ? ReadFileBounded(cachePath, MaxArchiveBytes)
                : offline
                    ? throw Error($"Package is not cached for offline restore: {dependency.Id}")
                    : Fetch(project.Registry, dependency, "package.zip", MaxArchiveBytes);
            // Length and digest are checked against the index or lock before any ZIP parsing.
            if (bytes.LongLength != index.Bytes || Hash(bytes) != index.Sha256) throw Error($"Package checksum or length mismatch: {dependency.Id}");
            var archive = ReadArchive(bytes);
            // The archive's own manifest must name the requested package, so a file served under
            // this name and version cannot carry a different identity.
            if (archive.Manifest.Name != dependency.Name || archive.Manifest.Version != dependency.Version) throw Error($"Archive identity does not match requested package {dependency.Id}");
            total += bytes.Length;
            expanded += archive.ExpandedBytes;
            if (total > MaxGraphBytes || expanded > MaxGraphExpandedBytes) throw Error("Package graph exceeds its aggregate size limit.");
            // The archive is added before its children are visited; a later path to it then
            // returns early, while a return to it on the current path is still caught as a cycle.
            loaded.Add(dependency.Id, archive);
            var edges = Ids(archive.Manifest.Dependencies);
            // In lock mode, the recorded alias-to-id edges must equal those derived from the
            // archive's manifest.
            if (lockedItem is not null && !SameMap(lockedItem.Dependencies, edges)) throw Error($"Locked dependencies do not match archive {dependency.Id}");
            locked.Add(dependency.Id, new LockedPackage(dependency.Name, dependency.Version, index.Sha256, index.Bytes, edges));

            // The path is pushed before the children are visited and popped in finally, so it
            // stays consistent while an error propagates.
            active.Add(dependency.Id);
            try { foreach (var child in archive.Manifest.Dependencies.Values) Visit(child); }
            finally { active.RemoveAt(active.Count - 1); }
        }
    }

    /// <summary>Opens the project policy plus its restored immutable packages as one read-only module source.</summary>
    public static PackageModuleSource OpenModuleSource(string projectRoot) => new(projectRoot);

    public static IReadOnlyList<PackageInfo> List(string projectRoot) => OpenModuleSource(projectRoot).Packages;

    /// <summary>
    /// Rebuilds the verified graph from the lock and cache alone, with no network. Every cached
    /// file is re-hashed and re-parsed, and the same aggregate size limits as Restore apply.
    /// </summary>
    internal static (Project Project, Lock Locked, SortedDictionary<string, Archive> Archives) Open(string projectRoot)
    {
        var project = ReadProject(projectRoot);
        var lockPath = Path.Combine(project.Root, "teltezo.lock.json");
        // A project with no dependencies and no lock yields an empty lock and no archives.
        if (project.Dependencies.Count == 0 && !File.Exists(lockPath)) return (project, new Lock(1, project.Registry, new SortedDictionary<string, string>(), new SortedDictionary<string, LockedPackage>()), new SortedDictionary<string, Archive>(StringComparer.Ordinal));
        if (!File.Exists(lockPath)) throw Error("Package dependencies are not restored. Run 'teltezo package restore'.");
        var locked = ReadLock(lockPath, project);
        var archives = new SortedDictionary<string, Archive>(StringComparer.Ordinal);
        long total = 0, expanded = 0;
        foreach (var entry in locked.Packages)
        {
            var cachePath = CachePath(project.Root, entry.Value.Sha256);
            var bytes = ReadFileBounded(cachePath, MaxArchiveBytes);
            if (bytes.LongLength != entry.Value.Bytes || Hash(bytes) != entry.Value.Sha256) throw Error($"Cached package checksum mismatch: {entry.Key}");
            var archive = ReadArchive(bytes);
            // Each cached archive's identity and dependency edges must match its lock entry.
            if (archive.Info.Id != entry.Key || !SameMap(Ids(archive.Manifest.Dependencies), entry.Value.Dependencies)) throw Error($"Cached archive manifest does not match lock: {entry.Key}");
            total += bytes.Length;
            expanded += archive.ExpandedBytes;
            if (total > MaxGraphBytes || expanded > MaxGraphExpandedBytes) throw Error("Package graph exceeds its aggregate size limit.");
            archives.Add(entry.Key, archive);
        }
        ValidateGraph(locked);
        return (project, locked, archives);
    }

    /// <summary>
    /// teltezo.json may contain only the listed keys; this method reads registry and dependencies.
    /// </summary>
    internal static Project ReadProject(string projectRoot)
    {
        var root = Path.GetFullPath(projectRoot);
        using var document = Parse(ReadFileBounded(Path.Combine(root, "teltezo.json"), MaxManifestBytes), "teltezo.json");
        var fields = Fields(document.RootElement, "project", "name", "entry", "tests", "registry", "dependencies");
        // An absent registry falls back to DefaultRegistry, and a present one must be a string.
        var registryText = fields.TryGetValue("registry", out var registryElement) ? Text(registryElement, "registry") : DefaultRegistry;
        if (string.IsNullOrWhiteSpace(registryText)) throw Error("Registry cannot be empty.");
        // Only an absolute https URI is treated as remote; any other text is handled as a path
        // below.
        var registryUri = Uri.TryCreate(registryText, UriKind.Absolute, out var uri) && uri.Scheme == "https" ? uri : null;
        string registry;
        if (registryUri is not null)
        {
            if (string.IsNullOrEmpty(registryUri.Host) || registryUri.Query.Length > 0 || registryUri.Fragment.Length > 0 || registryUri.UserInfo.Length > 0)
                throw Error("Registry URL cannot contain a query, fragment, or credentials.");
            registry = registryUri.AbsoluteUri.TrimEnd('/');
        }
        else
        {
            // Other URL schemes are refused, and a local path is resolved against the project
            // root; for example "../registry" from /work/app gives /work/registry.
            if (registryText.Contains("://", StringComparison.Ordinal)) throw Error("Remote registries require HTTPS.");
            registry = Path.GetFullPath(registryText, root);
        }
        var dependencies = fields.TryGetValue("dependencies", out var deps) ? Dependencies(deps) : new SortedDictionary<string, PackageDependency>(StringComparer.Ordinal);
        return new Project(root, registry, dependencies);
    }

    private static Manifest ReadManifest(byte[] bytes)
    {
        if (bytes.Length > MaxManifestBytes) throw Error("Package manifest exceeds 64 KiB.");
        using var document = Parse(bytes, "teltezo.package.json");
        var fields = Fields(document.RootElement, "package manifest", "name", "version", "entry", "dependencies");
        // Name and version pass through the same pattern checks as dependencies.
        var identity = Dependency(RequiredText(fields, "name"), RequiredText(fields, "version"));
        var entry = ValidatePath(RequiredText(fields, "entry"));
        // This suffix check is case-sensitive, unlike the file filter in Pack.
        if (!entry.EndsWith(".teltezo", StringComparison.Ordinal)) throw Error("Package entry must end in '.teltezo'.");
        var dependencies = fields.TryGetValue("dependencies", out var deps) ? Dependencies(deps) : new SortedDictionary<string, PackageDependency>(StringComparer.Ordinal);
        return new Manifest(identity.Name, identity.Version, entry, dependencies);
    }

    private static SortedDictionary<string, PackageDependency> Dependencies(JsonElement element)
    {
        var output = new SortedDictionary<string, PackageDependency>(StringComparer.Ordinal);
        if (element.ValueKind != JsonValueKind.Object) throw Error("Dependencies must be an object of aliases.");
        foreach (var property in element.EnumerateObject())
        {
            // EnumerateObject yields repeated property names, so ContainsKey catches an alias that
            // appears twice.
            if (!AliasPattern.IsMatch(property.Name) || output.ContainsKey(property.Name)) throw Error("Invalid or duplicate package alias: " + property.Name);
            var value = Fields(property.Value, "dependency " + property.Name, "name", "version");
            output.Add(property.Name, Dependency(RequiredText(value, "name"), RequiredText(value, "version")));
            if (output.Count > MaxPackages) throw Error("Too many dependencies.");
        }
        return output;
    }

    private static PackageDependency Dependency(string name, string version)
    {
        if (!NamePattern.IsMatch(name)) throw Error("Invalid package name: " + name);
        if (!VersionPattern.IsMatch(version)) throw Error("Package versions must be exact major.minor.patch values: " + version);
        return new(name, version);
    }

    private static RegistryIndex ReadIndex(byte[] bytes, PackageDependency expected)
    {
        using var document = Parse(bytes, "registry index");
        var fields = Fields(document.RootElement, "registry index", "schemaVersion", "name", "version", "sha256", "bytes");
        // Only schema 1 is understood, and the stored record is rebuilt with schema 1.
        if (Integer(fields, "schemaVersion") != 1) throw Error("Unsupported registry index schema.");
        var name = RequiredText(fields, "name");
        var version = RequiredText(fields, "version");
        var hash = RequiredText(fields, "sha256");
        var length = Integer(fields, "bytes");
        // The index must describe the requested package before its digest and length are used.
        if (name != expected.Name || version != expected.Version) throw Error("Registry index identity mismatch: " + expected.Id);
        ValidateIntegrity(hash, length);
        return new RegistryIndex(1, name, version, hash, length);
    }

    private static Lock ReadLock(string path, Project project)
    {
        using var document = Parse(ReadFileBounded(path, MaxLockBytes), "teltezo.lock.json");
        var fields = Fields(document.RootElement, "lock", "schemaVersion", "registry", "dependencies", "packages");
        // A lock is usable only when its schema is 1 and its registry and root aliases match the
        // project; otherwise the user is told to rebuild it.
        if (Integer(fields, "schemaVersion") != 1) throw Error("Unsupported package lock schema.");
        var registry = RequiredText(fields, "registry");
        if (registry != project.Registry) throw Error("Registry changed; restore with --update-lock.");
        var roots = ReadEdges(Required(fields, "dependencies"));
        if (!SameMap(roots, Ids(project.Dependencies))) throw Error("Dependencies changed; restore with --update-lock.");

        var packages = new SortedDictionary<string, LockedPackage>(StringComparer.Ordinal);
        var packageDocument = Required(fields, "packages");
        if (packageDocument.ValueKind != JsonValueKind.Object) throw Error("Locked packages must be an object.");
        foreach (var item in packageDocument.EnumerateObject())
        {
            var value = Fields(item.Value, "locked package", "name", "version", "sha256", "bytes", "dependencies", "id");
            var dependency = Dependency(RequiredText(value, "name"), RequiredText(value, "version"));
            // Each package key must equal the identity built from its own name and version.
            if (item.Name != dependency.Id || packages.ContainsKey(item.Name)) throw Error("Invalid or duplicate locked package identity.");
            // The optional id field, which JsonBytes always writes, must agree with the key.
            if (value.TryGetValue("id", out var explicitId) && Text(explicitId, "id") != item.Name) throw Error("Locked package id mismatch.");
            var hash = RequiredText(value, "sha256"); var length = Integer(value, "bytes");
            ValidateIntegrity(hash, length);
            packages.Add(item.Name, new LockedPackage(dependency.Name, dependency.Version, hash, length, ReadEdges(Required(value, "dependencies"))));
            if (packages.Count > MaxPackages) throw Error("Too many locked packages.");
        }
        var locked = new Lock(1, registry, roots, packages);
        // After parsing, the lock must form an acyclic graph of bounded depth with every package
        // reachable.
        ValidateGraph(locked);
        return locked;
    }

    private static void ValidateGraph(Lock locked)
    {
        // visited marks packages already walked, and active holds those on the current path, so a
        // node reached again through a diamond is skipped while a return along the path is a
        // cycle.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var active = new HashSet<string>(StringComparer.Ordinal);
        foreach (var root in locked.Dependencies.Values) Visit(root, 0);
        if (visited.Count != locked.Packages.Count) throw Error("Lock contains unreachable packages.");

        void Visit(string id, int depth)
        {
            // Roots start at depth 0, so a chain may be at most 32 levels deep.
            if (depth >= MaxDepth) throw Error("Package graph depth limit exceeded.");
            // The node joins the path before the visited check, so a cycle is found even through
            // an already visited node.
            if (!active.Add(id)) throw Error("Package dependency cycle involving " + id);
            try
            {
                if (!visited.Add(id)) return;
                if (!locked.Packages.TryGetValue(id, out var package)) throw Error("Lock is missing package " + id);
                foreach (var child in package.Dependencies.Values) Visit(child, depth + 1);
            }
            finally { active.Remove(id); }
        }
    }

    private static SortedDictionary<string, string> ReadEdges(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Error("Locked dependency edges must be an object.");
        var output = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in element.EnumerateObject())
        {
            var id = Text(item.Value, "dependency id");
            var separator = id.IndexOf('@');
            if (!AliasPattern.IsMatch(item.Name) || separator <= 0 || output.ContainsKey(item.Name)) throw Error("Invalid locked dependency.");
            Dependency(id[..separator], id[(separator + 1)..]);
            output.Add(item.Name, id);
            if (output.Count > MaxPackages) throw Error("Too many locked dependency edges.");
        }
        return output;
    }

    internal static Archive ReadArchive(byte[] bytes)
    {
        // A compressed 8 MiB archive may declare more than 16 MiB after expansion. Therefore
        // reject the compressed transport with its own bound, then enforce every expanded byte
        // while decompressing each entry rather than trusting ZipArchiveEntry.Length metadata.
        if (bytes.Length > MaxArchiveBytes)
            throw Error("Package archive exceeds 8 MiB.");
        try
        {
            using var input = new MemoryStream(bytes, false);
            using var archive = new ZipArchive(input, ZipArchiveMode.Read);
            // An empty archive, or one with more than 256 entries, is rejected before any entry is
            // read.
            if (archive.Entries.Count is 0 or > MaxEntries) throw Error("Package archive has an invalid file count.");
            var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            // Collisions are tested without regard to case, so "A.teltezo" and "a.teltezo" cannot both
            // appear, while files stays ordinal.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long expanded = 0;
            foreach (var entry in archive.Entries)
            {
                var name = ValidatePath(entry.FullName);
                if (!seen.Add(name)) throw Error("Duplicate or case-colliding archive path: " + name);
                // The upper 16 bits of external attributes hold the Unix mode; 0xA000 is the
                // symbolic-link file type and 0x4000 the directory type.
                var type = (entry.ExternalAttributes >> 16) & 0xF000;
                if (type == 0xA000 || type == 0x4000) throw Error("Package archives cannot contain symbolic links or directory entries.");
                // The declared length remains a fast rejection path below, but it is not an
                // authority limit. A hostile central directory cannot be allowed to inflate a
                // valid-looking entry into an unbounded payload.
                if (entry.Length > MaxExpandedBytes || (expanded += entry.Length) > MaxExpandedBytes) throw Error("Expanded package exceeds 16 MiB.");
                using var stream = entry.Open();
                // Reading fails past the declared length, and the equality check below rejects a
                // shorter payload, so each entry yields exactly its declared byte count.
                var payload = ReadBounded(stream, (int)entry.Length);
                if (payload.LongLength != entry.Length) throw Error("Archive entry length mismatch: " + name);
                if (name.EndsWith(".teltezo", StringComparison.OrdinalIgnoreCase)) ValidateSource(payload, name);
                else if (name != "teltezo.package.json") throw Error("Package archives contain only .teltezo source and teltezo.package.json.");
                files.Add(name, payload);
            }
            if (!files.TryGetValue("teltezo.package.json", out var manifestBytes)) throw Error("Package archive lacks teltezo.package.json.");
            var manifest = ReadManifest(manifestBytes);
            if (!files.ContainsKey(manifest.Entry)) throw Error("Package archive entry is missing: " + manifest.Entry);
            // The digest covers the compressed bytes, which is the identity that indexes, locks
            // and cache file names use.
            return new Archive(manifest, bytes, Hash(bytes), files, expanded);
        }
        catch (InvalidDataException exception)
        {
            throw Error("Invalid package ZIP: " + exception.Message);
        }
    }

    internal static string ValidatePath(string path)
    {
        // Paths must be relative, use '/' separators and be at most 512 characters, with no drive
        // colon or control characters.
        if (string.IsNullOrEmpty(path) || path.Length > 512 || path.Contains('\\') || path.Contains(':') || path.Any(char.IsControl))
            throw Error("Invalid package path: " + path);
        // Empty segments reject a leading '/' or "a//b". Dot segments, a trailing dot or space,
        // and '%', '?' or '#' are also refused, so "src/main.teltezo" passes while "../x" and "/x"
        // fail.
        foreach (var segment in path.Split('/'))
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ') || segment.Contains('%') || segment.Contains('?') || segment.Contains('#'))
                throw Error("Package paths must stay within the archive: " + path);
        return path;
    }

    private static void ValidateSource(byte[] bytes, string name)
    {
        string text;
        // A leading UTF-8 byte-order mark is skipped before strict decoding.
        try { text = Utf8.GetString(bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? bytes.AsSpan(3) : bytes); }
        catch (DecoderFallbackException) { throw Error("Package source is not strict UTF-8: " + name); }
        // The limit is 1,048,576 decoded UTF-16 characters, measured after decoding.
        if (text.Length > ModuleLoader.MaxSourceLength) throw Error("Package source exceeds the per-module character limit: " + name);
    }

    private static byte[] Fetch(string registry, PackageDependency dependency, string file, int limit)
    {
        // Name and version have already passed their patterns, so they form plain path segments
        // under the registry.
        var relative = dependency.Name + "/" + dependency.Version + "/" + file;
        if (!registry.StartsWith("https://", StringComparison.Ordinal))
            return ReadFileBounded(Path.Combine(registry, relative.Replace('/', Path.DirectorySeparatorChar)), limit);
        try
        {
            // One 20-second token covers sending, headers and body; a timeout surfaces as
            // OperationCanceledException and gets its own message.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var request = new HttpRequestMessage(HttpMethod.Get, registry + "/" + relative);
            // Reading only the headers first allows the declared length to be checked before the
            // body is streamed.
            using var response = Http.Send(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
            if (response.StatusCode != HttpStatusCode.OK) throw Error($"Registry returned {(int)response.StatusCode} for {dependency.Id}/{file}.");
            // A declared length is only an early rejection; ReadBounded enforces the limit on the
            // bytes actually received, including when the header is absent.
            if (response.Content.Headers.ContentLength is long declared && declared > limit) throw Error("Registry response exceeds its size limit.");
            using var stream = response.Content.ReadAsStream(cancellation.Token);
            return ReadBounded(stream, limit, cancellation.Token);
        }
        catch (HttpRequestException exception)
        {
            throw Error("Package registry request failed: " + exception.Message);
        }
        catch (OperationCanceledException)
        {
            throw Error("Package registry request timed out.");
        }
    }

    internal static byte[] ReadFileBounded(string path, int limit)
    {
        // Local registries and caches feed this verifier before archive contents are
        // trusted; root-level symlinks must not redirect those identities outside a root.
        RejectLinks(Path.GetFullPath(path));
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length test is a quick early rejection; ReadBounded still counts the bytes actually
        // read.
        if (stream.Length > limit) throw Error("File exceeds its size limit: " + path);
        return ReadBounded(stream, limit);
    }
    /// <summary>
    /// Copies in 8 KiB chunks and throws as soon as the total would pass the limit. With a limit of
    /// 10,000, the first 8,192 bytes are kept and the next chunk brings the total to 16,384, which
    /// throws; exactly the limit is allowed.
    /// </summary>
    private static byte[] ReadBounded(Stream stream, int limit, CancellationToken token = default)
    {
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            token.ThrowIfCancellationRequested();
            int count;
            // With a cancellable token, the read uses ReadAsync and blocks on it, so the token can
            // interrupt a stalled network read.
            if (!token.CanBeCanceled)
                count = stream.Read(buffer);
            else
                count = stream.ReadAsync(buffer, token).AsTask().GetAwaiter().GetResult();
            if (count == 0) break;
            if (output.Length + count > limit) throw Error("Package input exceeds its size limit.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    internal static void RejectLinks(string path)
    {
        // Checks the path and every ancestor up to the root. Parts that do not exist yet are
        // skipped, so a destination not yet created passes when its existing ancestors are not
        // links.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw Error("Package operations do not follow symbolic links: " + current);
    }

    private static void AtomicWrite(string path, byte[] bytes, bool overwrite)
    {
        // The temporary file sits beside the target, so File.Move is a rename within one folder.
        // CreateNew fails if the name somehow exists.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        var writeCompleted = false;
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // A CreateNew file is exclusive only between its creation and Dispose. Limiting
                // cleanup to this scope prevents an in-flight writer from deleting a temporary
                // that a concurrent restore has already published to the cache.
                writeCompleted = true;
                stream.Write(bytes);
                stream.Flush(true);
            }
            // With overwrite false, an existing target makes the move throw. After a successful
            // move the flag is cleared so finally does not delete the moved file.
            File.Move(temporary, path, overwrite);
            writeCompleted = false;
        }
        finally { if (writeCompleted) File.Delete(temporary); }
    }

    private static JsonDocument Parse(byte[] bytes, string name)
    {
        try
        {
            var text = Utf8.GetString(bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? bytes.AsSpan(3) : bytes);
            // The BOM is stripped as in ValidateSource, and JSON nesting is capped at MaxDepth
            // levels.
            return JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = MaxDepth });
        }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException) { throw Error("Invalid " + name + ": " + exception.Message); }
    }

    private static Dictionary<string, JsonElement> Fields(JsonElement element, string context, params string[] allowed)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Error(context + " must be an object.");
        var output = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // JsonDocument keeps repeated keys, so TryAdd catches duplicates that would otherwise
        // silently shadow each other.
        foreach (var property in element.EnumerateObject())
            if (!allowed.Contains(property.Name, StringComparer.Ordinal) || !output.TryAdd(property.Name, property.Value))
                throw Error("Unknown or duplicate " + context + " field: " + property.Name);
        return output;
    }

    private static JsonElement Required(Dictionary<string, JsonElement> fields, string name)
        => fields.TryGetValue(name, out var value) ? value : throw Error("Missing package field: " + name);

    private static string RequiredText(Dictionary<string, JsonElement> fields, string name) => Text(Required(fields, name), name);
    private static string Text(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.String ? value.GetString()! : throw Error(name + " must be a string.");
    private static long Integer(Dictionary<string, JsonElement> fields, string name)
    {
        var value = Required(fields, name);
        // Only JSON numbers that fit a 64-bit integer are accepted; 1.5 or a string such as "1" is
        // rejected.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : throw Error(name + " must be an integer.");
    }

    private static void ValidateIntegrity(string hash, long bytes)
    {
        // The length must lie between 1 byte and 8 MiB, matching the archive bound.
        if (!HashPattern.IsMatch(hash) || bytes <= 0 || bytes > MaxArchiveBytes) throw Error("Invalid package digest or archive length.");
    }

    /// <summary>
    /// Cached archives live at .teltezo/packages/&lt;sha256&gt;.zip under the project root, one file
    /// per distinct content.
    /// </summary>
    private static string CachePath(string root, string hash) => Path.Combine(root, ".teltezo", "packages", hash + ".zip");
    /// <summary>
    /// Lower-case hex matches HashPattern and the digests stored in indexes and locks.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Fixed field order is what lets Publish compare a stored index byte-for-byte.
    /// </summary>
    private static byte[] JsonBytes(RegistryIndex value) => WriteJson(writer =>
    {
        writer.WriteStartObject();
        writer.WriteNumber("schemaVersion", value.SchemaVersion);
        writer.WriteString("name", value.Name);
        writer.WriteString("version", value.Version);
        writer.WriteString("sha256", value.Sha256);
        writer.WriteNumber("bytes", value.Bytes);
        writer.WriteEndObject();
    });

    /// <summary>
    /// Sorted maps fix the key order, so the same graph always serialises to the same lock bytes.
    /// </summary>
    private static byte[] JsonBytes(Lock value) => WriteJson(writer =>
    {
        writer.WriteStartObject();
        writer.WriteNumber("schemaVersion", value.SchemaVersion);
        writer.WriteString("registry", value.Registry);
        WriteEdges(writer, value.Dependencies);
        writer.WriteStartObject("packages");
        foreach (var package in value.Packages)
        {
            writer.WriteStartObject(package.Key);
            writer.WriteString("name", package.Value.Name);
            writer.WriteString("version", package.Value.Version);
            writer.WriteString("sha256", package.Value.Sha256);
            writer.WriteNumber("bytes", package.Value.Bytes);
            WriteEdges(writer, package.Value.Dependencies);
            // The redundant id is checked against the package key by ReadLock.
            writer.WriteString("id", package.Value.Id);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
    });

    private static void WriteEdges(Utf8JsonWriter writer, SortedDictionary<string, string> edges)
    {
        writer.WriteStartObject("dependencies");
        foreach (var edge in edges) writer.WriteString(edge.Key, edge.Value);
        writer.WriteEndObject();
    }

    private static byte[] WriteJson(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        // The writer is disposed, and so flushed, before the trailing newline is appended to the
        // stream.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true })) write(writer);
        stream.WriteByte((byte)'\n');
        return stream.ToArray();
    }

    private static SortedDictionary<string, string> Ids(SortedDictionary<string, PackageDependency> dependencies)
        => new(dependencies.ToDictionary(x => x.Key, x => x.Value.Id, StringComparer.Ordinal), StringComparer.Ordinal);
    private static bool SameMap(SortedDictionary<string, string> left, SortedDictionary<string, string> right)
        => left.Count == right.Count && left.All(pair => right.GetValueOrDefault(pair.Key) == pair.Value);
    internal static PackageException Error(string message) => new(message);

    internal sealed record Manifest(string Name, string Version, string Entry, SortedDictionary<string, PackageDependency> Dependencies);
    internal sealed record Project(string Root, string Registry, SortedDictionary<string, PackageDependency> Dependencies);
    internal sealed record Archive(Manifest Manifest, byte[] Bytes, string Sha256, SortedDictionary<string, byte[]> Files, long ExpandedBytes)
    {
        /// <summary>
        /// Projects the verified manifest and digest into the public result, wrapping the
        /// dependency map read-only.
        /// </summary>
        public PackageInfo Info => new(Manifest.Name, Manifest.Version, Manifest.Entry, Sha256, Bytes.LongLength, new ReadOnlyDictionary<string, PackageDependency>(Manifest.Dependencies));
    }
    internal sealed record LockedPackage(string Name, string Version, string Sha256, long Bytes, SortedDictionary<string, string> Dependencies)
    {
        /// <summary>
        /// Written as the lock's redundant id field.
        /// </summary>
        public string Id => Name + "@" + Version;
    }
    internal sealed record Lock(int SchemaVersion, string Registry, SortedDictionary<string, string> Dependencies, SortedDictionary<string, LockedPackage> Packages);
    private sealed record RegistryIndex(int SchemaVersion, string Name, string Version, string Sha256, long Bytes);
}
