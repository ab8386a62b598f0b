/*
 * Validates the arguments of a delete request against a technical database, forwards them over IPC
 * by the name in IpcToolName, and wraps the reply as one text content item in an MCP result.
 * HandleToolAsync checks database, mode, path, refs and options in that order. It returns an
 * invalid-params error at the first problem, so nothing is sent when any check fails. Only
 * trimmed, checked values go into the forwarded payload, and the reply gets a skillPath before it
 * is wrapped. GetToolSpec pairs the MCP name, description and title with the schema from
 * BuildSchema, and the two help strings restate that contract as text.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Database;

internal static class DatabaseDeleteTools
{

    /// <summary>
    /// This is the name passed to CallAsync, which differs from the MCP name clients see.
    /// </summary>
    public const string IpcToolName = "database_delete";

    public const string McpToolName = "ixrevo_database_delete";
    public const string McpToolTitle = "Delete technical database references or path";
    /// <summary>
    /// The bracketed prefix marks this as a mutation that needs no open transaction, unlike the two
    /// element tools, whose descriptions say TX.
    /// </summary>
    public const string McpToolDesc = "[MUTATION — no transaction needed] Deletes references or a whole path node from a technical database. Response includes skillPath — call read_skill(skillPath) for hierarchy and key format.";

    /// <summary>
    /// Returns either an invalid-params error built from idEl or a result whose single content item
    /// is the raw reply text; validation errors never reach the IPC call.
    /// </summary>
    public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        // The process id is read first and is only used to route the forwarded call.
        var pid = ToolCallContext.ExtractPid(arguments);

        // A null or non-object arguments value is rejected before any field is read.
        if (arguments is not JsonElement args || args.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        if (!args.TryGetProperty("database", out var databaseEl) || databaseEl.ValueKind != JsonValueKind.String)
            return JSonHelper.MakeErrorInvalidParams(idEl, "database must be a string");
        // The name is trimmed before the emptiness check, so "  " is rejected and " main " is
        // forwarded as "main".
        var database = (databaseEl.GetString() ?? "").Trim();
        if (string.IsNullOrWhiteSpace(database))
            return JSonHelper.MakeErrorInvalidParams(idEl, "database must be non-empty");

        if (!args.TryGetProperty("mode", out var modeEl) || modeEl.ValueKind != JsonValueKind.String)
            return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be a string");
        // Mode is trimmed but compared ordinally below, so " refs " is accepted while "Refs" is
        // rejected.
        var mode = (modeEl.GetString() ?? "").Trim();
        if (!string.Equals(mode, "refs", StringComparison.Ordinal) &&
            !string.Equals(mode, "path", StringComparison.Ordinal))
            return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be 'refs' or 'path'");

        // path is required in both modes; an empty array passes here and is rejected further down
        // only for mode 'path'.
        if (!args.TryGetProperty("path", out var pathEl) || pathEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "path must be an array");

        var path = new List<string>();
        {
            // i only advances after an item is accepted, so it always equals the position of the
            // item named in an error message.
            var i = 0;
            foreach (var p in pathEl.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.String)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"path[{i}] must be a string");
                var s = (p.GetString() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(s))
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"path[{i}] must be non-empty");
                path.Add(s);
                i++;
            }
        }

        // In refs mode an empty path is let through and forwarded as an empty list.
        if (string.Equals(mode, "path", StringComparison.Ordinal) && path.Count < 1)
            return JSonHelper.MakeErrorInvalidParams(idEl, "path must be non-empty when mode='path'");

        // refs stays null in path mode, so a refs property sent with mode 'path' is neither read
        // nor forwarded.
        List<string>? refs = null;
        if (string.Equals(mode, "refs", StringComparison.Ordinal))
        {
            if (!args.TryGetProperty("refs", out var refsEl) || refsEl.ValueKind != JsonValueKind.Array)
                return JSonHelper.MakeErrorInvalidParams(idEl, "refs must be an array when mode='refs'");

            refs = new List<string>();
            var i = 0;
            foreach (var r in refsEl.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.String)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"refs[{i}] must be a string");
                var s = (r.GetString() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(s))
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"refs[{i}] must be non-empty");
                refs.Add(s);
                i++;
            }
            // The count is checked after the loop, so [] fails with this message while ["a", " "]
            // fails earlier, at refs[1].
            if (refs.Count == 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, "refs must be non-empty array when mode='refs'");
        }

        // failFast defaults to true; options or options.failFast given as JSON null are treated as
        // absent, while any other non-object or non-boolean is rejected.
        var failFast = true;
        if (args.TryGetProperty("options", out var optionsEl) &&
            optionsEl.ValueKind != JsonValueKind.Null &&
            optionsEl.ValueKind != JsonValueKind.Undefined)
        {
            if (optionsEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, "options must be an object");
            if (optionsEl.TryGetProperty("failFast", out var ffEl) &&
                ffEl.ValueKind != JsonValueKind.Null &&
                ffEl.ValueKind != JsonValueKind.Undefined)
            {
                if (ffEl.ValueKind != JsonValueKind.True && ffEl.ValueKind != JsonValueKind.False)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be a boolean");
                failFast = ffEl.GetBoolean();
            }
        }

        // Keys use ordinal comparison; path is always sent, and can be empty in refs mode.
        var forward = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["database"] = database,
            ["mode"] = mode,
            ["path"] = path
        };
        if (refs is not null)
            forward["refs"] = refs;
        // options is only added when failFast is false, so a request with failFast true is sent
        // with no options key at all.
        if (!failFast)
            forward["options"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["failFast"] = false
            };

        // The call is awaited with the context's default timeout, and ConfigureAwait(false)
        // resumes without the captured context.
        var raw = await ctx.Talsavan.CallAsync(pid, IpcToolName, forward, ctx.DefaultTimeoutMs).ConfigureAwait(false);
        // Adds skillPath derived from the database name to the reply; forceDatabase is false for
        // deletes, so a database name in the reply is kept.
        raw = DatabaseToolResponseHelper.EnrichResultWithSkillPath(raw, database, forceDatabase: false);

        return JSonHelper.MakeResult(idEl, new
        {
            content = new object[] { new { type = "text", text = raw } }
        });
    }

    public static ToolSpec GetToolSpec()
        => ToolCommon.MutatingTool(McpToolName, McpToolDesc, BuildSchema(), McpToolTitle);

    public static JsonSchema BuildSchema()
    {
        // The property map goes through WithPid before the tool's own properties are added; pid is
        // not in the required list.
        var props = ToolCommon.WithPid(new Dictionary<string, object?>(StringComparer.Ordinal));

        props["database"] = new { type = "string", description = "Database name." };

        props["mode"] = new
        {
            type = "string",
            @enum = new[] { "refs", "path" },
            description = "Delete mode. 'refs' deletes concrete references. 'path' deletes the whole path node."
        };

        // A single path property serves both modes; mode decides whether it names the parent of
        // the refs or the node to delete.
        props["path"] = new
        {
            type = "array",
            description = "Hierarchy path. mode='refs': parent path containing the references. mode='path': path node to delete.",
            minItems = 1,
            items = new { type = "string" }
        };

        props["refs"] = new
        {
            type = "array",
            description = "Reference keys to delete. Required and non-empty only when mode='refs'.",
            minItems = 1,
            items = new { type = "string" }
        };

        // additionalProperties false limits options to failFast in the advertised schema; the
        // handler itself never looks at any other key inside options.
        props["options"] = new
        {
            type = "object",
            additionalProperties = false,
            properties = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["failFast"] = new { type = "boolean", @default = true, description = "Abort on first error." }
            }
        };

        // Only database, mode and path are required; the rule that refs is required in refs mode
        // is enforced by the handler, not the schema.
        return Schema.Obj(props, required: new[] { "database", "mode", "path" });
    }

    /// <summary>
    /// Both help strings are verbatim literals that restate the input contract checked in
    /// HandleToolAsync.
    /// </summary>
    public static readonly string HelpShort =
        @"ixrevo_database_delete
Deletes references or a whole path node from a technical database.
Input: database, mode, path[], refs?[], options?.
Output: { database, skillPath, mode, counts, items[] }.
First read the database skill returned by database_list/database_get/set/delete as skillPath.";

    /// <summary>
    /// The output fields and backup described here come from the IPC reply and skillPath
    /// enrichment; this class only forwards and wraps.
    /// </summary>
    public static readonly string HelpFull =
        @"ixrevo_database_delete (full)
Deletes references or a complete hierarchy path from a technical database. Mutation tool. No transaction required.

Before use:
- Read the database skill first using the returned skillPath.
- Use database_list/database_get to verify target paths and references before deleting.

Input:
- database: required.
- mode: required.
  - 'refs': deletes concrete references.
  - 'path': deletes the whole path node.
- path: required array.
  - mode='refs': parent path containing the references.
  - mode='path': path node to delete.
- refs: required non-empty string array only when mode='refs'.
- options.failFast: optional bool. Default: true. Abort on first error.
- pid: optional process id.

Output:
- database: normalized database file.
- skillPath: skill path derived mechanically from database.
- mode: echoed operation mode.
- counts:
  - items: number of requested refs, or 1 for path mode.
  - deleted: deleted refs in refs mode; deleted XML element nodes in path mode, including the deleted path node.
  - errors: number of item-level errors.
- items:
  - refs success item: { ref, ok: true }
  - refs error item: { ref, ok: false, error }
  - path success item: { path, ok: true, deleted }
  - path error item: { path, ok: false, error }

Common errors:
- invalid_mode, invalid_ref, reference_not_found, invalid_path, invalid_path_depth, path_not_found, invalid_refs_empty.

Notes:
- This tool modifies the external technical database, not the active model transaction state.
- The IPC server creates a timestamped backup before overwriting the XML file.";
}
