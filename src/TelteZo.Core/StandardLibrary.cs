/*
 * Lists the names each standard module exports, looked up by its exact module path.
 */
namespace TelteZo.Core;
internal static class StandardLibrary
{
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "STD:list" is not a standard path.
    /// </summary>
    public static bool IsStandardPath(string path)=>path.StartsWith("std:",StringComparison.Ordinal);
    /// <summary>
    /// For an unknown path this returns false and names is null; otherwise names is the stored
    /// array itself.
    /// </summary>
    public static bool TryGetExports(string path,out string[] names)=>Exports.TryGetValue(path,out names!);
    /// <summary>
    /// Keys carry the full prefix: "std:list" is found, "list" is not.
    /// </summary>
    private static readonly Dictionary<string,string[]>Exports=new(StringComparer.Ordinal)
    {
        ["std:task"]=new[]{"delay"},
        ["std:list"]=new[]{"map","filter","fold","append","concat","slice","any","all","find_index","sort_by"},
        ["std:text"]=new[]{"trim","split","join","contains","replace","lower","upper","starts_with","ends_with"},
        ["std:math"]=new[]{"abs","min","max","clamp","round"},
        ["std:result"]=new[]{"ok","err","unwrap_or"},
        ["std:dict"]=new[]{"empty","from_pairs","get","has","set","remove","keys","values","entries"},
        ["std:json"]=new[]{"parse","stringify"},
        ["std:value"]=new[]{"type","to_number","to_text"},
    };
}
