/*
 * Builds a module program from an entry script by walking its imports depth-first. Each module id
 * is either read and parsed from the module source, or taken from the standard library or host
 * registry as a finished native unit with no statements. Visit memoizes finished units, keeps a
 * stack of in-progress ids for cycle and depth checks, and appends each unit to the load order
 * only after its imports finish, so dependencies come before dependents. The remaining types
 * define host-registered native functions and modules, the context passed to native calls, and
 * helpers that build dictionary, record and result values.
 */
using System.Collections.ObjectModel;

namespace TelteZo.Core;

/// <summary>Loads an entry module and its imports into a module program.</summary>
public sealed class ModuleLoader
{
    /// <summary>
    /// Size limits are in characters: 1 &lt;&lt; 20 is 1,048,576 per module and 8 &lt;&lt; 20 is
    /// 8,388,608 for the whole program.
    /// </summary>
    public const int MaxModuleDepth = 64, MaxModules = 256, MaxSourceLength = 1 << 20, MaxTotalSourceLength = 8 << 20;
    private readonly IModuleSource source; readonly RuntimeHost host;
    private readonly StringComparer identityComparer;
    /// <summary>
    /// Keyed with the source's own comparer and exposed read-only through SourceTexts, so callers
    /// see only the texts of the most recent Load.
    /// </summary>
    private readonly Dictionary<string,string> sourceTexts;
    /// <summary>
    /// Memo of finished units, so a module imported from several places is parsed once and the same
    /// unit is shared.
    /// </summary>
    private readonly Dictionary<string,ModuleUnit> completed;
    /// <summary>
    /// Counts every distinct id ever requested, native ones included, to enforce MaxModules.
    /// </summary>
    private readonly HashSet<string> discovered;
    private long totalLength;
    public IReadOnlyDictionary<string,string> SourceTexts { get; }
    /// <summary>
    /// active is the chain of modules currently being loaded, from the entry down to the current
    /// import; order receives each unit once, after its dependencies.
    /// </summary>
    private readonly List<string> active = []; private readonly List<ModuleUnit> order = [];
    public ModuleLoader(IModuleSource? source=null,RuntimeHost? host=null){
        this.source=source??new FileModuleSource();this.host=host??new();identityComparer=new ModuleIdentityComparer(this.source.Comparer);
        sourceTexts=new Dictionary<string,string>(this.source.Comparer);SourceTexts=new ReadOnlyDictionary<string,string>(sourceTexts);
        completed=new Dictionary<string,ModuleUnit>(identityComparer);discovered=new HashSet<string>(identityComparer);
    }
    public ModuleProgram Load(string entryPath){
        // All state is reset so one loader can be reused; a Load that throws leaves partial state
        // that the next Load clears.
        sourceTexts.Clear();completed.Clear();discovered.Clear();active.Clear();order.Clear();totalLength=0;
        // Entry errors are caller-facing; imported module errors are wrapped.
        var id=source.Resolve(entryPath,null);
        return new ModuleProgram(Visit(id,new SourceSpan(id,1,1,1),[],isEntry:true),order,identityComparer);
    }
    /// <summary>
    /// The finished-unit check comes first so that a repeated, already-loaded import is neither a
    /// cycle nor counted against the limits again.
    /// </summary>
    private ModuleUnit Visit(string id,SourceSpan requestedAt,IReadOnlyList<string> trace,bool isEntry=false)
    {
        if(completed.TryGetValue(id,out var done))return done;
        try
        {
        var cycle=active.FindIndex(item=>identityComparer.Equals(item,id));
        // With active [a, b, c] and a request for b, the message reads "b -> c -> b": only the
        // part of the chain that forms the loop is shown.
        if(cycle>=0)throw new TeltezoException("TL3003","Circular import: "+string.Join(" -> ",active.Skip(cycle).Append(id)),requestedAt);
        // Depth is the number of modules still being loaded, so the 65th nested source import
        // fails here.
        if(active.Count>=MaxModuleDepth)throw new TeltezoException("TL3004",$"Module import depth limit exceeded ({MaxModuleDepth}).",requestedAt);
        // Add returns false for a known id, so only a new id can trip the limit, which happens at
        // the 257th distinct module.
        if(discovered.Add(id)&&discovered.Count>MaxModules)throw new TeltezoException("TL3004",$"Module count limit exceeded ({MaxModules}).",requestedAt);
        // Standard library modules are native, already-finished units. They have no source,
        // no imports, and no statements; import aliases look up the listed exported members.
        if(StandardLibrary.TryGetExports(id,out var standardExports))
        {
            // The trace is reversed so the innermost import frame comes first in the unit's trace.
            var standard=new ModuleUnit(id,"",new Script(Array.Empty<Stmt>(),new SourceSpan(id,1,1,1)),new Dictionary<string,ModuleUnit>(StringComparer.Ordinal),standardExports,trace.Reverse());
            completed.Add(id,standard);order.Add(standard);return standard;
        }
        // Host modules are finished units as well; their exports are the registered functions.
        if(host.TryGetModule(id,out var nativeModule))
        {
            var native=new ModuleUnit(id,"",new Script(Array.Empty<Stmt>(),new SourceSpan(id,1,1,1)),new Dictionary<string,ModuleUnit>(StringComparer.Ordinal),nativeModule.Functions.Keys,trace.Reverse());
            completed.Add(id,native);order.Add(native);return native;
        }
        string text;
        // The entry's read errors reach the caller unchanged, while an import's are wrapped as
        // TL3002 and pinned to the use statement that asked for it.
        try{text=source.Read(id);}
        catch(Exception ex) when(!isEntry&&IsSourceError(ex)){throw new TeltezoException("TL3002","Cannot load imported module '"+id+"': "+ex.Message,requestedAt);}
        // This error points at the oversized module itself rather than at the importing statement.
        if(text.Length>MaxSourceLength)throw new TeltezoException("TL3004",$"Module source limit exceeded ({MaxSourceLength} characters).",new SourceSpan(id,1,1,1));
        // The running total only grows during a Load, so it includes every module read so far,
        // including ones that later fail.
        totalLength+=text.Length;
        if(totalLength>MaxTotalSourceLength)throw new TeltezoException("TL3004",$"Total program source limit exceeded ({MaxTotalSourceLength} characters).",requestedAt);
        sourceTexts.Add(id,text);
        // Parsing happens before the id is pushed on active, so a parse error is never reported
        // inside that module's own import chain.
        var script=Parser.Parse(text,id);
        active.Add(id);
        // Everything until the finally runs with this module on active; the finally pops it even
        // when an import fails, keeping the stack balanced.
        try
        {
        // Aliases compare ordinally, and a second use with the same alias is rejected before its
        // path is even checked.
        var imports=new Dictionary<string,ModuleUnit>(StringComparer.Ordinal);
        foreach(var use in script.Statements.OfType<UseStmt>())
        {
                if(imports.ContainsKey(use.Alias))throw new TeltezoException("E_DUPLICATE","'"+use.Alias+"' is already declared in this scope.",use.Span);
                ValidateImportPath(use.Path,use.Span);
                string dependencyId;
                // std: and host: paths already serve as ids; other paths are resolved against the
                // importing module's id, and resolver failures become TL3001 at the use statement.
                try{dependencyId=StandardLibrary.IsStandardPath(use.Path)||RuntimeHost.IsNativePath(use.Path)?use.Path:source.Resolve(use.Path,id);}
                catch(Exception ex) when(IsSourceError(ex)){throw new TeltezoException("TL3001","Invalid module path '"+use.Path+"': "+ex.Message,use.Span);}
                // A frame looks like "imported './a.teltezo' as a at main.teltezo:3:5" and is appended
                // to a copy of the trace, so sibling imports never see each other's frames.
                var frame=$"imported '{use.Path}' as {use.Alias} at {use.Span.File}:{use.Span.Line}:{use.Span.Column}";
                var dependency=Visit(dependencyId,use.Span,[..trace,frame]);
                imports.Add(use.Alias,dependency);
            }
            // Only constant bindings and functions may be exported; any other exported declaration
            // stops the load with TL3005.
            var exports=script.Statements.OfType<ExportStmt>().Select(export=>export.Declaration switch
            {
                BindingStmt{IsConstant:true}binding=>binding.Name,FunctionStmt function=>function.Name,
                _=>throw new TeltezoException("TL3005","Only 'export keep' and 'export paw' are supported.",export.Span),
            }).ToArray();
            // The unit is stored and ordered only after all its imports have been visited, which
            // is what puts dependencies ahead of it in order.
            var unit=new ModuleUnit(id,text,script,imports,exports,trace.Reverse());
            completed.Add(id,unit);order.Add(unit);return unit;
        }finally{active.RemoveAt(active.Count-1);}
        }
        catch(TeltezoException error)
        {
            // Preserve the deepest cycle/error trace from nested imports; add fresh context
            // only at the first module boundary that catches the exception.
            if(error.ImportStack.Count==0)error.ImportStack.AddRange(trace.Reverse());
            // A bare rethrow keeps the original stack, and because only an empty ImportStack is
            // filled, the frames recorded at the deepest failing module survive the rethrows of
            // every outer module.
            throw;
        }
    }
    /// <summary>
    /// A std: path passes if either the standard library or the host knows it; a host: path must be
    /// registered; a pkg: path only needs text after the prefix and no control characters.
    /// </summary>
    private void ValidateImportPath(string path,SourceSpan span){
        if(StandardLibrary.IsStandardPath(path)){if(!StandardLibrary.TryGetExports(path,out _)&&!host.TryGetModule(path,out _))throw new TeltezoException("TL3001","Unknown standard module '"+path+"'. Available modules: std:list, std:text, std:math, std:result, std:fs, std:path, std:io, std:env, std:dict, std:json, std:value.",span);return;}
        if(RuntimeHost.IsNativePath(path)){if(!host.TryGetModule(path,out _))throw new TeltezoException("TL3001","Native module '"+path+"' is not registered in this host.",span);return;}
        if(path.StartsWith("pkg:",StringComparison.Ordinal)){if(path.Length<="pkg:".Length||path.Any(char.IsControl))throw new TeltezoException("TL3001","Package imports require a declared package alias.",span);return;}
        var normalized=path.Replace('\\','/');
        if(!(normalized.StartsWith("./",StringComparison.Ordinal)||normalized.StartsWith("../",StringComparison.Ordinal))||!normalized.EndsWith(".teltezo",StringComparison.OrdinalIgnoreCase)||normalized.Contains(':')||normalized.Any(char.IsControl))
            throw new TeltezoException("TL3001","Module imports require a relative './' or '../' path ending in '.teltezo', a known 'std:' module, or a registered 'host:' module.",span);
    }
    /// <summary>
    /// Only these exception types count as a module that cannot be read or resolved; anything else
    /// escapes unwrapped.
    /// </summary>
    private static bool IsSourceError(Exception ex)=>ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or KeyNotFoundException;
}
/// <summary>
/// A std: or host: id never equals a source id; native ids compare ordinally, source ids with the
/// source's comparer, and Compare puts every source id before every native one.
/// </summary>
internal sealed class ModuleIdentityComparer(StringComparer sourceComparer):StringComparer
{
    static bool Native(string? value)=>value!=null&&(StandardLibrary.IsStandardPath(value)||RuntimeHost.IsNativePath(value));
    public override bool Equals(string? x,string? y)=>Native(x)==Native(y)&&(Native(x)?Ordinal.Equals(x,y):sourceComparer.Equals(x,y));
    /// <summary>
    /// The hash uses the same comparer that Equals picks, keeping the two consistent for dictionary
    /// and set lookups.
    /// </summary>
    public override int GetHashCode(string? obj)=>Native(obj)?Ordinal.GetHashCode(obj!):sourceComparer.GetHashCode(obj!);
    public override int Compare(string? x,string? y)
    {
        var nativeX=Native(x);var nativeY=Native(y);if(nativeX!=nativeY)return nativeX?1:-1;return nativeX?Ordinal.Compare(x,y):sourceComparer.Compare(x,y);
    }
}

public sealed class NativeFunction
{
    public string Name { get; }
    public int MinimumArguments { get; }
    public int? MaximumArguments { get; }
    public string Documentation { get; }
    internal System.Func<NativeCallContext, IReadOnlyList<object>, object?> Callback { get; }
    internal System.Func<NativeCallContext, IReadOnlyList<object>, System.Threading.Tasks.ValueTask<object?>>? AsyncCallback { get; private init; }
    public bool IsAsync => AsyncCallback != null;
    /// <summary>
    /// The synchronous callback of an async function always throws, so callers must check IsAsync
    /// and use AsyncCallback instead.
    /// </summary>
    public static NativeFunction Async(string name,int minimumArguments,int? maximumArguments,System.Func<NativeCallContext,IReadOnlyList<object>,System.Threading.Tasks.ValueTask<object?>> callback,string documentation="")
    {
        ArgumentNullException.ThrowIfNull(callback);
        return new(name,minimumArguments,maximumArguments,(_,_)=>throw new InvalidOperationException("Async function requires awaiting."),documentation){AsyncCallback=callback};
    }
    public NativeFunction(string name,int minimumArguments,int? maximumArguments,
        System.Func<NativeCallContext,IReadOnlyList<object>,object?> callback,string documentation="")
    {
        if(!NativeValues.IsIdentifier(name))throw new ArgumentException("A native function name must be a TelteZo field identifier.",nameof(name));
        // A null maximum means no upper bound; a nonnull maximum must be at least zero and at
        // least the minimum.
        if(minimumArguments<0||(maximumArguments is not null&&(maximumArguments<0||maximumArguments<minimumArguments)))
            throw new ArgumentOutOfRangeException(nameof(minimumArguments),"Argument bounds must be nonnegative and ordered.");
        ArgumentNullException.ThrowIfNull(callback);Name=name;MinimumArguments=minimumArguments;MaximumArguments=maximumArguments;Callback=callback;Documentation=documentation??"";
    }
}

public sealed class NativeModule
{
    public string Name { get; }
    public IReadOnlyDictionary<string,NativeFunction> Functions { get; }
    public NativeModule(string name,IEnumerable<NativeFunction> functions)
    {
        ArgumentNullException.ThrowIfNull(name);ArgumentNullException.ThrowIfNull(functions);
        // The name needs a non-empty identifier on both sides of its first colon, so "host:game"
        // passes while ":game", "game" and "host:a:b" are rejected.
        var prefix=name.IndexOf(':');if(prefix<1||!NativeValues.IsIdentifier(name[..prefix])||!NativeValues.IsIdentifier(name[(prefix+1)..]))
            throw new ArgumentException("Native module names use a namespace and identifier, such as 'host:game'.",nameof(name));
        var map=new Dictionary<string,NativeFunction>(StringComparer.Ordinal);
        // Exports are keyed ordinally by function name and duplicates throw, which makes
        // Functions.Keys a list of distinct exports.
        foreach(var item in functions){ArgumentNullException.ThrowIfNull(item);if(!map.TryAdd(item.Name,item))throw new ArgumentException("Duplicate native export '"+item.Name+"'.",nameof(functions));}
        Name=name;Functions=new ReadOnlyDictionary<string,NativeFunction>(map);
    }
}

public sealed class RuntimeHost
{
    readonly IReadOnlyDictionary<string,NativeModule> modules;
    public RuntimeServices Services { get; }
    public IReadOnlyDictionary<string,NativeModule> Modules=>modules;
    public RuntimeHost(IEnumerable<NativeModule>? modules=null,RuntimeServices? services=null)
    {
        Services=services??new();
        var map=new Dictionary<string,NativeModule>(StringComparer.Ordinal);
        // Built-in modules are registered first, so a custom module can never replace one; custom
        // modules must also use the host: prefix.
        foreach(var native in PracticalModules.Create(Services)) map.Add(native.Name,native);
        if(modules!=null)foreach(var item in modules)
        {
            ArgumentNullException.ThrowIfNull(item);
            if(!item.Name.StartsWith("host:",StringComparison.Ordinal))throw new ArgumentException("Custom native modules must use 'host:'. The 'std:' namespace is reserved.",nameof(modules));
            if(!map.TryAdd(item.Name,item))throw new ArgumentException("Duplicate native module '"+item.Name+"'.",nameof(modules));
        }
        this.modules=new ReadOnlyDictionary<string,NativeModule>(map);
    }
    internal bool TryGetModule(string name,out NativeModule module)=>modules.TryGetValue(name,out module!);
    internal static bool IsNativePath(string name)=>name.StartsWith("host:",StringComparison.Ordinal);
}

public sealed class NativeCallContext
{
    private Action<int>? charge;
    public SourceSpan Span { get; }
    public System.Threading.CancellationToken CancellationToken { get; }
    internal NativeCallContext(SourceSpan span,Action<int> charge,System.Threading.CancellationToken cancellationToken=default){Span=span;this.charge=charge;CancellationToken=cancellationToken;}
    /// <summary>
    /// Once closed, a later Charge throws instead of charging a call that has already returned.
    /// </summary>
    internal void Close()=>charge=null;
    public void Charge(int steps=1)
    {
        // Negative step counts are rejected so a native call cannot hand steps back.
        if(steps<0)throw new ArgumentOutOfRangeException(nameof(steps));
        (charge ?? throw new InvalidOperationException("The native call has already finished.")).Invoke(steps);
    }
    public TeltezoException Error(string code,string message)=>new(code,message,Span);
    public string String(object? value,string argument="value")=>value as string??throw Error("TL2010",argument+" must be a string.");
    /// <summary>
    /// NaN and both infinities are rejected along with non-double values.
    /// </summary>
    public double Number(object? value,string argument="value")=>value is double n&&double.IsFinite(n)?n:throw Error("TL2010",argument+" must be a finite number.");
    public bool Boolean(object? value,string argument="value")=>value is bool b?b:throw Error("TL2010",argument+" must be a boolean.");
}

/// <summary>
/// Keeps a lookup map and the entries in their original order; null keys and repeated keys throw,
/// and an empty-string key is allowed.
/// </summary>
public sealed class NativeDictionary
{
    public IReadOnlyDictionary<string,object?> Entries{get;}
    internal IReadOnlyList<KeyValuePair<string,object?>> OrderedEntries{get;}
    public NativeDictionary(IEnumerable<KeyValuePair<string,object?>> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var map=new Dictionary<string,object?>(StringComparer.Ordinal);var ordered=new List<KeyValuePair<string,object?>>();
        foreach(var entry in entries){ArgumentNullException.ThrowIfNull(entry.Key);if(!map.TryAdd(entry.Key,entry.Value))throw new ArgumentException("Dictionary keys must be unique.",nameof(entries));ordered.Add(entry);}
        Entries=new ReadOnlyDictionary<string,object?>(map);OrderedEntries=ordered.AsReadOnly();
    }
}

public static class NativeValues
{
    public static NativeDictionary Dictionary(params (string Key,object? Value)[] entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        return new(entries.Select(entry=>new KeyValuePair<string,object?>(entry.Key,entry.Value)));
    }
    /// <summary>
    /// Unlike Dictionary, record field names must be identifiers, and the result is a read-only map
    /// with ordinal keys.
    /// </summary>
    public static IReadOnlyDictionary<string,object?> Record(params (string Name,object? Value)[] fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var map=new Dictionary<string,object?>(StringComparer.Ordinal);
        foreach(var item in fields)
        {
            if(!IsIdentifier(item.Name))throw new ArgumentException("Record field names must be TelteZo identifiers.",nameof(fields));
            if(!map.TryAdd(item.Name,item.Value))throw new ArgumentException("Duplicate record field '"+item.Name+"'.",nameof(fields));
        }
        return new ReadOnlyDictionary<string,object?>(map);
    }

    /// <summary>
    /// Ok and Err build the same three-field shape: ok is true with a value and null error, or
    /// false with null value and an error record holding code and message.
    /// </summary>
    public static IReadOnlyDictionary<string,object?> Ok(object? value)=>Record(("ok",true),("value",value),("error",null));
    public static IReadOnlyDictionary<string,object?> Err(string code,string message)
    {
        ArgumentException.ThrowIfNullOrEmpty(code);ArgumentNullException.ThrowIfNull(message);
        return Record(("ok",false),("value",null),("error",Record(("code",code),("message",message))));
    }
    /// <summary>
    /// The first character must be a letter or underscore and the rest letters, digits or
    /// underscores, with Unicode letters allowed, so "_x1" passes and "1x" or "a-b" do not.
    /// </summary>
    internal static bool IsIdentifier(string? name)=>!string.IsNullOrEmpty(name)&&(char.IsLetter(name[0])||name[0]=='_')&&name.Skip(1).All(character=>char.IsLetterOrDigit(character)||character=='_');
}

/// <summary>
/// Deriving from IOException makes IsSourceError treat a package failure as an unreadable module.
/// </summary>
public sealed class PackageException(string message):IOException(message);
/// <summary>
/// Id joins the two parts as Name@Version.
/// </summary>
public sealed record PackageDependency(string Name,string Version){public string Id=>Name+"@"+Version;}
