/*
 * Runs an interactive session in which each submission is named, limited in size, loaded with its
 * imports through a per-submission module source, checked, and then executed by a long-lived
 * Interpreter. Every source text read is kept in a history capped at 8,388,608 characters in
 * total, and up to 256 imported module texts are cached, so later submissions reuse them instead
 * of rereading files. SubmissionSource serves the submission text and cached modules and counts
 * each read against the history cap while loading. Reset clears bindings, cache, history and the
 * submission counter together.
 */
using System.Collections.ObjectModel;

namespace TelteZo.Core;

public sealed class ReplSession
{
    private readonly Interpreter interpreter;
    private readonly RuntimeHost host;
    private readonly string workingDirectory;
    private readonly IModuleSource moduleSource;
    /// <summary>
    /// Imported module texts kept across submissions; SubmissionSource.Read serves these before
    /// asking the module source.
    /// </summary>
    private readonly Dictionary<string, string> cachedSources;
    /// <summary>
    /// Every text read so far, keyed by file, exposed read-only through SourceTexts and summed for
    /// the history limit.
    /// </summary>
    private readonly Dictionary<string, string> sourceTexts;
    private int submission;

    public IReadOnlyDictionary<string, string> SourceTexts { get; }
    public ExecutionEngine Engine => this.interpreter.Engine;

    public ReplSession(
        TextWriter? output = null,
        TextWriter? error = null,
        int maxSteps = 1_000_000,
        string? workingDirectory = null,
        RuntimeHost? host = null)
        : this(output, error, maxSteps, workingDirectory, host, ExecutionEngine.Tree)
    {
    }

    public ReplSession(
        ExecutionEngine engine,
        TextWriter? output = null,
        TextWriter? error = null,
        int maxSteps = 1_000_000,
        string? workingDirectory = null,
        RuntimeHost? host = null)
        : this(output, error, maxSteps, workingDirectory, host, engine)
    {
    }

    /// <summary>
    /// With no module source given, modules are read from files through FileModuleSource.
    /// </summary>
    public ReplSession(
        TextWriter? output,
        TextWriter? error,
        int maxSteps,
        string? workingDirectory,
        RuntimeHost? host,
        ExecutionEngine executionEngine)
        : this(new FileModuleSource(), executionEngine, output, error, maxSteps, workingDirectory, host)
    {
    }

    public ReplSession(
        IModuleSource moduleSource,
        ExecutionEngine engine,
        TextWriter? output = null,
        TextWriter? error = null,
        int maxSteps = 1_000_000,
        string? workingDirectory = null,
        RuntimeHost? host = null)
    {
        ArgumentNullException.ThrowIfNull(moduleSource);
        this.moduleSource = moduleSource;
        // Without a host, a default one is built whose services use the given working directory.
        this.host = host ?? new RuntimeHost(services: new RuntimeServices(workingDirectory));
        this.interpreter = new Interpreter(output, error, maxSteps, this.host, engine);
        this.workingDirectory = Path.GetFullPath(workingDirectory ?? this.host.Services.WorkingDirectory);
        // Both dictionaries use the module source's comparer, so module ids that the source treats
        // as equal share one entry.
        StringComparer comparer = moduleSource.Comparer;
        this.cachedSources = new(comparer);
        this.sourceTexts = new(comparer);
        this.SourceTexts = new ReadOnlyDictionary<string, string>(this.sourceTexts);
    }

    public object? Submit(string source, string file = "<repl>")
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrEmpty(file);
        // Only the default name is numbered, so repeated default submissions get <repl:1>,
        // <repl:2>, and so on.
        if (file == "<repl>")
        {
            file = $"<repl:{++this.submission}>";
        }

        if (source.Length is > ModuleLoader.MaxSourceLength)
        {
            throw new TeltezoException(
                "TL3004",
                $"Submission source limit exceeded ({ModuleLoader.MaxSourceLength} characters).",
                new(file, 1, 1, 1));
        }

        // The name is added to the history before loading and stays there even if the submission
        // fails, so a failed custom name cannot be reused until Reset.
        if (this.sourceTexts.ContainsKey(file))
        {
            throw new ArgumentException("A REPL submission filename must be unique until Reset().", nameof(file));
        }

        // Example: with 8,000,000 characters in the history, a 400,000-character submission gives
        // 8,400,000 and is rejected before any loading.
        long sourceLength = this.sourceTexts.Values.Sum(static text => (long)text.Length) + source.Length;
        if (sourceLength > ModuleLoader.MaxTotalSourceLength)
        {
            throw new TeltezoException(
                "TL3004",
                "REPL source history limit exceeded. Reset the session before continuing.",
                new(file, 1, 1, 1));
        }

        this.sourceTexts.Add(file, source);
        SubmissionSource submissionSource = new(file, source, this.workingDirectory, this.cachedSources, this.sourceTexts, this.moduleSource);
        ModuleLoader loader = new(submissionSource, this.host);
        ModuleProgram program;
        try
        {
            program = loader.Load(file);
            foreach (ModuleUnit imported in program.Modules)
            {
                if (ReferenceEquals(imported, program.Entry))
                {
                    continue;
                }

                try
                {
                    // Imported modules are checked against an empty binding table, so they cannot
                    // see names defined by earlier submissions; only the entry uses ReplBindings.
                    Resolver.Check(imported, new Dictionary<string, ReplBinding>());
                }
                catch (TeltezoException exception)
                {
                    // An error that carries no import stack yet is given the module's import
                    // trace, so the report shows how the module was reached.
                    if (exception.ImportStack.Count == 0)
                    {
                        exception.ImportStack.AddRange(imported.ImportTrace);
                    }

                    throw;
                }
            }

            ExportStmt? exported = program.Entry.Script.Statements.OfType<ExportStmt>().FirstOrDefault();
            if (exported is not null)
            {
                throw new TeltezoException("TL3005", "Exports are only supported in module files, not REPL submissions.", exported.Span);
            }

            Resolver.Check(program.Entry, this.interpreter.ReplBindings);
            var newSources = loader.SourceTexts
                .Where(pair => pair.Key != file && !this.cachedSources.ContainsKey(pair.Key))
                .ToArray();
            // Adds the growth from every loaded text over what the history already holds for that
            // key. Example: the entry was already added, so it adds 0; a new 300,000-character
            // import on top of 8,100,000 gives 8,400,000 and throws.
            long loadedProjection = loader.SourceTexts.Sum(
                pair => (long)pair.Value.Length - (this.sourceTexts.TryGetValue(pair.Key, out string? accepted) ? accepted.Length : 0));
            if (sourceLength + loadedProjection > ModuleLoader.MaxTotalSourceLength)
            {
                throw new TeltezoException(
                    "TL3004",
                    "REPL source history limit exceeded. Reset the session before continuing.",
                    new(file, 1, 1, 1));
            }

            // Only modules not cached before count toward the 256 limit; the entry submission is
            // never cached.
            if (this.cachedSources.Count + newSources.Length > 256)
            {
                throw new TeltezoException(
                    "TL3004",
                    "REPL cached module limit exceeded. Reset the session before continuing.",
                    new(file, 1, 1, 1));
            }

            foreach (var pair in newSources)
            {
                this.cachedSources.Add(pair.Key, pair.Value);
            }
        }
        finally
        {
            // Runs even when loading or checking throws, so the history also records texts read by
            // a failed submission.
            foreach (var pair in loader.SourceTexts)
            {
                this.sourceTexts[pair.Key] = pair.Value;
            }
        }

        // Execution happens only after every check has passed and the history has been updated.
        return this.interpreter.ExecuteSubmission(program);
    }

    public void Reset()
    {
        this.interpreter.ResetSession();
        this.cachedSources.Clear();
        this.sourceTexts.Clear();
        this.submission = 0;
    }

    /// <summary>
    /// Module source for one submission: answers the entry id with the submission text, serves
    /// cached modules first, and tracks the history size as texts are read.
    /// </summary>
    private sealed class SubmissionSource : IModuleSource
    {
        private readonly string entry;
        private readonly string text;
        private readonly string directory;
        private readonly Dictionary<string, string> cached;
        private readonly Dictionary<string, string> history;
        private readonly IModuleSource files;
        /// <summary>
        /// Length last counted for each id during this submission, so rereading a module replaces
        /// its length instead of adding it twice.
        /// </summary>
        private readonly Dictionary<string, int> stagedLengths;
        private long projectedLength;

        public SubmissionSource(string entry, string text, string directory, Dictionary<string, string> cached, Dictionary<string, string> history, IModuleSource files)
        {
            this.entry = entry;
            this.text = text;
            this.directory = directory;
            this.cached = cached;
            this.history = history;
            this.files = files;
            stagedLengths = new(history.Comparer);
            projectedLength = history.Values.Sum(static value => (long)value.Length);
        }

        public StringComparer Comparer => this.files.Comparer;

        /// <summary>
        /// The root request always maps to the entry id. Imports made by the submission itself are
        /// resolved as if imported from repl.teltezo in the session's working directory; other
        /// importers are passed through unchanged.
        /// </summary>
        public string Resolve(string path, string? importer) => importer is null ? this.entry : this.files.Resolve(path, importer == this.entry ? Path.Combine(this.directory, "repl.teltezo") : importer);

        public string Read(string id)
        {
            if (id == this.entry)
            {
                return this.text;
            }

            string source = this.cached.TryGetValue(id, out string? cached) ? cached : this.files.Read(id);
            // The previous length is this submission's staged length if present, otherwise the
            // history length, otherwise 0. Example: a history of 8,000,000 plus a
            // 500,000-character module not read before projects 8,500,000 and throws.
            int previousLength = stagedLengths.TryGetValue(id, out int staged)
                ? staged
                : this.history.TryGetValue(id, out string? loaded) ? loaded.Length : 0;
            long projectedLength = this.projectedLength + source.Length - previousLength;
            if (projectedLength > ModuleLoader.MaxTotalSourceLength)
            {
                throw new TeltezoException(
                    "TL3004",
                    "REPL source history limit exceeded. Reset the session before continuing.",
                    new(this.entry, 1, 1, 1));
            }

            stagedLengths[id] = source.Length;
            this.projectedLength = projectedLength;
            return source;
        }
    }
}

/// <summary>
/// Value type of the binding tables passed to Resolver.Check for submission entries.
/// </summary>
public sealed record ReplBinding(bool Constant, ModuleUnit? Module = null);
