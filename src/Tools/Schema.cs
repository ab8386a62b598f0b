using System.Text.Json.Serialization;

namespace ElvoLio.Tools;

/// <summary>
/// Spec de una herramienta tal como aparece en tools/list.
/// </summary>
internal sealed record ToolSpec(string name, string description, JsonSchema inputSchema, ToolAnnotations annotations);

/// <summary>
/// MCP tool annotations; the title defaults to the tool name in the ToolCommon helpers.
/// </summary>
internal sealed record ToolAnnotations(string? title, bool readOnlyHint, bool idempotentHint, bool destructiveHint);

/// <summary>
/// Un nodo de JSON Schema; los miembros null no se escriben.
/// </summary>
internal sealed class JsonSchema
{
    [JsonPropertyName("type")] public string? Type { get; init; }
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("enum")] public string[]? Enum { get; init; }
    [JsonPropertyName("default")] public object? Default { get; init; }
    [JsonPropertyName("minimum")] public long? Minimum { get; init; }
    [JsonPropertyName("items")] public object? Items { get; init; }
    [JsonPropertyName("minItems")] public int? MinItems { get; init; }
    [JsonPropertyName("properties")] public object? Properties { get; init; }
    [JsonPropertyName("required")] public string[]? Required { get; init; }
    [JsonPropertyName("oneOf")] public object[]? OneOf { get; init; }
}

/// <summary>
/// Constructores de JSON Schema para los inputSchema de las herramientas.
/// </summary>
internal static class Schema
{
    public static readonly ToolAnnotations ReadOnlyIdempotent = new ToolAnnotations(null, true, true, false);

    public static JsonSchema Obj<TValue>(Dictionary<string, TValue> props, string[]? required = null, object[]? oneOf = null) =>
        new JsonSchema { Type = "object", Properties = props, Required = required, OneOf = oneOf };

    public static JsonSchema Str(string desc, string[]? @enum = null) =>
        new JsonSchema { Type = "string", Description = desc, Enum = @enum };

    public static JsonSchema Num(string desc) =>
        new JsonSchema { Type = "number", Description = desc };

    /// <summary>
    /// Both <paramref name="default"/> (also positional) and <paramref name="defaultValue"/> set the
    /// schema default.
    /// </summary>
    public static JsonSchema Bool(string desc, bool? @default = null, bool? defaultValue = null) =>
        new JsonSchema { Type = "boolean", Description = desc, Default = @default ?? defaultValue };

    /// <summary>Sin mínimo por defecto: chapterId 0 significa capítulo actual.</summary>
    public static JsonSchema LongId(string desc, long? minimum = null) =>
        new JsonSchema { Type = "integer", Description = desc, Minimum = minimum };

    public static JsonSchema IntArray(string desc, int? min = null) =>
        new JsonSchema { Type = "array", Description = desc, Items = new JsonSchema { Type = "integer" }, MinItems = min };

    public static JsonSchema Arr(object items, string desc) =>
        new JsonSchema { Type = "array", Description = desc, Items = items };

    public static JsonSchema Pid(string desc) =>
        new JsonSchema { Type = "integer", Description = desc };
}

/// <summary>
/// Propiedades compartidas de scope (elements_list / elements_group), según el concepto "scope.elements".
/// </summary>
internal static class ScopeSchema
{
    private static readonly string[] ScopeValues = { "all", "selection", "level", "space", "category", "detail", "list" };

    /// <summary>
    /// Returns a fresh property map, a oneOf that ties each scope value to its companion field, and
    /// the scope values.
    /// </summary>
    public static (Dictionary<string, object> props, object[] oneOf, string[] scopes) BuildScope(bool includeGroup)
    {
        var props = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["scope"] = Schema.Str("Scope selector. See help topic 'scope.elements'.", ScopeValues),
            ["level"] = Schema.Str("Floor level name. Required when scope='level'."),
            ["space"] = Schema.Str("Space name. Required when scope='space'."),
            ["categoryId"] = Schema.LongId("Category id (> 0). Required when scope='category'.", 1),
            ["detailId"] = Schema.LongId("Detail id (non-zero). Required when scope='detail'."),
            ["listId"] = Schema.LongId("List id (non-zero). Required when scope='list'."),
        };
        if (includeGroup)
            props["groupBy"] = Schema.Str("Grouping key.", new[] { "category", "level", "space" });

        var oneOf = new object[]
        {
            ScopeCase(new[] { "all", "selection" }, null),
            ScopeCase(new[] { "level" }, "level"),
            ScopeCase(new[] { "space" }, "space"),
            ScopeCase(new[] { "category" }, "categoryId"),
            ScopeCase(new[] { "detail" }, "detailId"),
            ScopeCase(new[] { "list" }, "listId"),
        };
        return (props, oneOf, ScopeValues);
    }

    private static JsonSchema ScopeCase(string[] scopes, string? companion) => new JsonSchema
    {
        Properties = new Dictionary<string, object> { ["scope"] = new JsonSchema { Enum = scopes } },
        Required = companion is null ? null : new[] { companion },
    };
}
