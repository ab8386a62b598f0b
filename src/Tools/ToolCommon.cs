/*
 * Helpers that build tool specs. One adds a pid property to an input schema; the others pair a
 * name, description and schema with a preset set of annotations, using the name as the title when
 * none is given.
 */
using System.Text.Json;
using ElvoLio.Talsavan;

namespace ElvoLio.Tools;

/// <summary>
/// Utilidades compartidas entre handlers de herramientas.
/// </summary>
internal static class ToolCommon
{
    /// <summary>Inyecta la propiedad 'pid' en cualquier dictionary de properties de un schema.</summary>
    public static Dictionary<string, object> WithPid(Dictionary<string, object> props, string? pidDesc = null)
    {
        // Overwrites any existing pid entry and returns the same dictionary, so calls can be
        // chained. Without a description, the entry is a bare integer schema.
        props["pid"] = pidDesc != null
            ? Schema.Pid(pidDesc)
            : new Dictionary<string, object> { ["type"] = "integer" };
        return props;
    }

    // — Atajos de anotaciones ——————————————————————————————————————

    public static ToolSpec ReadOnlyTool(string name, string description, JsonSchema inputSchema, string? title = null) =>
        new ToolSpec(name, description, inputSchema, Schema.ReadOnlyIdempotent with { title = title ?? name });

    public static ToolSpec MutatingTool(string name, string description, JsonSchema inputSchema, string? title = null) =>
        new ToolSpec(name, description, inputSchema, new ToolAnnotations(title ?? name, false, true, false));

    /// <summary>
    /// Differs from MutatingTool only in the second flag, which is false here.
    /// </summary>
    public static ToolSpec CreateTool(string name, string description, JsonSchema inputSchema, string? title = null) =>
        new ToolSpec(name, description, inputSchema, new ToolAnnotations(title ?? name, false, false, false));

    /// <summary>
    /// Differs from CreateTool only in the third flag, which is true here.
    /// </summary>
    public static ToolSpec DestructiveTool(string name, string description, JsonSchema inputSchema, string? title = null) =>
        new ToolSpec(name, description, inputSchema, new ToolAnnotations(title ?? name, false, false, true));
}
