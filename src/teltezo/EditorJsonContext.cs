/*
 * The source-generated JSON contract of the analyze and package-source commands, with camelCase
 * property names.
 */
using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(EditorCommands.Request))]
[JsonSerializable(typeof(EditorCommands.SourceRequest))]
[JsonSerializable(typeof(EditorAnalysisResponse))]
[JsonSerializable(typeof(EditorSourceResponse))]
internal sealed partial class EditorJsonContext : JsonSerializerContext
{
}
