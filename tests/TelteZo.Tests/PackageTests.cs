/*
 * Drives the command-line package workflow in temp folders: packing folders into zips, publishing
 * them to a folder registry, restoring a project's dependencies into a lock file, listing and
 * running. Published builds calc, which depends on strs, plus a project using both; tests then
 * change the registry, an archive or the project file and check exit codes and exact messages. The
 * Console collection keeps these tests from running in parallel with each other.
 */
namespace TelteZo.Tests;

[Collection("Console")]
public class PackageTests
{
    /// <summary>
    /// Packs and publishes strs (with util/pad.teltezo) and calc, which depends on strs, into a folder
    /// registry, and writes a project "app" naming that registry. Returns the folder and what pack and publish printed.
    /// </summary>
    static (string Root, string Log) Published()
    {
        var root = Directory.CreateTempSubdirectory("teltezo-packages-").FullName;
        var log = Publish(root, "strs", "1.0.0") + Publish(root, "calc", "1.0.0");
        Write(root, "app/main.teltezo", """
            use "pkg:calc" as calc
            use "pkg:strs/util/pad.teltezo" as pad
            purr(calc.twice(21))
            purr(calc.label("ok"))
            purr(pad.wrap("direct"))
            """);
        Project(root, "1.0.0");
        return (root, log);
    }

    static string Publish(string root, string name, string version)
    {
        var folder = Path.Combine(root, name + "-" + version);
        // Only two package shapes exist: strs with its entry at the root, and any other name gets
        // calc's manifest and files.
        if (name == "strs")
        {
            Write(folder, "teltezo.package.json", $$"""{"name": "strs", "version": "{{version}}", "entry": "main.teltezo"}""");
            Write(folder, "main.teltezo", "export paw shout(s) { return s + \"!\" }\n");
            // The version is baked into wrap's output, so run output shows which strs copy a
            // caller loaded.
            Write(folder, "util/pad.teltezo", $"export paw wrap(s) {{ return \"[\" + s + \"]{version}\" }}\n");
        }
        else
        {
            // calc's entry lives under src and names strs 1.0.0 under alias s, which its source
            // uses for the package and for a file inside it.
            Write(folder, "teltezo.package.json", $$"""{"name": "calc", "version": "{{version}}", "entry": "src/main.teltezo", "dependencies": {"s": {"name": "strs", "version": "1.0.0"} } }""");
            Write(folder, "src/main.teltezo", """
                use "pkg:s" as s
                use "pkg:s/util/pad.teltezo" as pad
                export paw twice(x) { return x * 2 }
                export paw label(x) { return pad.wrap(s.shout("calc " + x)) }
                """);
        }
        // Pack zips the folder beside itself and publish places the zip in root/registry, where
        // the first test finds package.zip and index.json per name and version; both must exit 0.
        var pack = Cli.Run("", "package", "pack", folder, folder + ".zip");
        var publish = Cli.Run("", "package", "publish", folder + ".zip", Path.Combine(root, "registry"));
        Assert.Equal((0, 0), (pack.Exit, publish.Exit));
        return pack.Output + publish.Output;
    }

    /// <summary>
    /// The strs version is a parameter so UpdateLockTakesAChangedVersion can move the project to
    /// 1.1.0 while calc still asks for 1.0.0; the registry path is relative to the app folder.
    /// </summary>
    static void Project(string root, string strsVersion) => Write(root, "app/teltezo.json", $$"""
        {"name": "app", "entry": "main.teltezo", "registry": "../registry",
         "dependencies": {"calc": {"name": "calc", "version": "1.0.0"}, "strs": {"name": "strs", "version": "{{strsVersion}}"} } }
        """);

    static void Write(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void PackPublishRestoreListAndRunWorkAsAUserRunsThem()
    {
        var (root, log) = Published();
        var app = Path.Combine(root, "app");
        // Each pack line reports the archive size and a 64-hex-digit SHA-256, and strs is packed
        // first.
        Assert.Matches("^packed strs@1.0.0 \\(\\d+ bytes; sha256 [0-9a-f]{64}\\)\npublished strs@1.0.0 ", log);
        Assert.Contains("packed calc@1.0.0 (", log);
        Assert.True(File.Exists(Path.Combine(root, "registry/calc/1.0.0/package.zip")) && File.Exists(Path.Combine(root, "registry/calc/1.0.0/index.json")));

        var restore = Cli.Run("", "package", "restore", app);
        Assert.Equal((0, ""), (restore.Exit, restore.Error));
        // Restore prints one line per dependency, calc then strs, and list prints the same lines
        // with restored replaced by package.
        Assert.Matches("^restored calc@1.0.0 .*\nrestored strs@1.0.0 .*\n$", restore.Output);
        Assert.True(File.Exists(Path.Combine(app, "teltezo.lock.json")));
        Assert.Equal(restore.Output.Replace("restored", "package"), Cli.Run("", "package", "list", app).Output);

        // calc reaches its own dependency strs through alias s; the project imports a file inside strs.
        Assert.Equal((0, "42\n[calc ok!]1.0.0\n[direct]1.0.0\n", ""), Cli.Run("", "run", Path.Combine(app, "main.teltezo")));

        // With the registry renamed away, an offline restore still exits 0 with the lock present
        // and prints the same lines.
        Directory.Move(Path.Combine(root, "registry"), Path.Combine(root, "gone"));
        Assert.Equal((0, restore.Output, ""), Cli.Run("", "package", "restore", app, "--offline"));
    }

    [Fact]
    public void ChangedArchiveIsRefusedByItsHash()
    {
        var (root, _) = Published();
        var archive = Path.Combine(root, "registry/calc/1.0.0/package.zip");
        var bytes = File.ReadAllBytes(archive);
        // Flipping the low bit of the middle byte changes the archive's hash, so restore exits 1
        // naming calc.
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(archive, bytes);
        var result = Cli.Run("", "package", "restore", Path.Combine(root, "app"));
        Assert.Equal((1, "teltezo: Package checksum or length mismatch: calc@1.0.0\n"), (result.Exit, result.Error));
    }

    [Fact]
    public void OfflineRestoreWithoutALockIsRefused()
    {
        var (root, _) = Published();
        var result = Cli.Run("", "package", "restore", Path.Combine(root, "app"), "--offline");
        Assert.Equal((1, "teltezo: Offline restore requires a matching teltezo.lock.json.\n"), (result.Exit, result.Error));
        // No lock exists yet, so offline restore fails and must not create one.
        Assert.False(File.Exists(Path.Combine(root, "app", "teltezo.lock.json")));
    }

    [Fact]
    public void UpdateLockTakesAChangedVersion()
    {
        var (root, _) = Published();
        var app = Path.Combine(root, "app");
        Assert.Equal(0, Cli.Run("", "package", "restore", app).Exit);
        Publish(root, "strs", "1.1.0");
        Project(root, "1.1.0");

        var stale = Cli.Run("", "package", "restore", app);
        Assert.Equal((1, "teltezo: Dependencies changed; restore with --update-lock.\n"), (stale.Exit, stale.Error));
        var updated = Cli.Run("", "package", "restore", app, "--update-lock");
        Assert.Equal(0, updated.Exit);
        Assert.Contains("restored strs@1.1.0 ", updated.Output);
        Assert.Contains("\"strs\": \"strs@1.1.0\"", File.ReadAllText(Path.Combine(app, "teltezo.lock.json")));
        // calc keeps its own locked strs@1.0.0 while the project now imports strs@1.1.0.
        Assert.Equal((0, "42\n[calc ok!]1.0.0\n[direct]1.1.0\n", ""), Cli.Run("", "run", Path.Combine(app, "main.teltezo")));
    }

    [Fact]
    public void BadManifestFieldIsRefused()
    {
        var root = Directory.CreateTempSubdirectory("teltezo-packages-").FullName;
        Write(root, "bad/teltezo.package.json", """{"name": "bad", "version": "1.0", "entry": "main.teltezo"}""");
        Write(root, "bad/main.teltezo", "export paw f() { return 1 }\n");
        var result = Cli.Run("", "package", "pack", Path.Combine(root, "bad"), Path.Combine(root, "bad.zip"));
        // 1.0 lacks a patch number, and the failed pack must leave no zip behind.
        Assert.Equal((1, "teltezo: Package versions must be exact major.minor.patch values: 1.0\n"), (result.Exit, result.Error));
        Assert.False(File.Exists(Path.Combine(root, "bad.zip")));
    }
}
