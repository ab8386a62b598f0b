/*
 * Handles listing in two modes. Without a usable database name it asks the IPC side for the
 * available databases, and with one it sends a batch of path queries whose replies hold the
 * children at each path. Arguments are validated in order (arguments object, database, items,
 * options), and the first problem returns an invalid-params error that names the field and index.
 * The reply from "database_list" is post-processed by a DatabaseToolResponseHelper method chosen
 * by the same mode, then wrapped as one text content item. Unlike the get tool, options is
 * forwarded whenever it is present, including when failFast is true.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Database
{
    internal static class DatabaseListTools
    {
        /// <summary>
        /// IpcToolName is what CallAsync receives, and McpToolName is the name clients see.
        /// </summary>
        public const string IpcToolName = "database_list";
        public const string McpToolName = "ixrevo_database_list";
        public const string McpToolTitle = "List technical database hierarchy nodes";
        public const string McpToolDesc = "[READ] Lists hierarchy nodes in a technical database (materials, pipes, cables...). Omit 'database' param to list available databases with file and skillPath. When 'database' is provided, response also includes skillPath. Response includes skillPath — call read_skill(skillPath) for structure and path depth.";

        public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
        {
            try
            {
                // The pid is extracted before the shape of the arguments is checked, and it is
                // only passed on as the CallAsync target.
                var pid = ToolCallContext.ExtractPid(arguments);

                if (arguments == null || arguments.Value.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

                var args = arguments.Value;
                string? database = null;
                // An absent or null database selects the mode that lists databases. A
                // whitespace-only string is trimmed to "" and then set to null, so "  " also lists
                // databases instead of returning an error, whereas the get tool rejects it.
                if (args.TryGetProperty("database", out var dbEl) && dbEl.ValueKind != JsonValueKind.Null)
                {
                    if (dbEl.ValueKind != JsonValueKind.String)
                        return JSonHelper.MakeErrorInvalidParams(idEl, "database must be a string");

                    database = (dbEl.GetString() ?? "").Trim();
                    if (database.Length == 0) database = null;
                }

                // In the listing mode, items stays empty and is never sent.
                var items = new List<Dictionary<string, object?>>();
                if (!string.IsNullOrWhiteSpace(database))
                {
                    // items is checked only when a database is given. In the listing mode, any
                    // items value is ignored, even one that is malformed.
                    if (!args.TryGetProperty("items", out var itemsEl) || itemsEl.ValueKind != JsonValueKind.Array)
                        return JSonHelper.MakeErrorInvalidParams(idEl, "items must be an array when database is provided");

                    var ii = 0;
                    foreach (var itemEl in itemsEl.EnumerateArray())
                    {
                        if (itemEl.ValueKind != JsonValueKind.Object)
                            return JSonHelper.MakeErrorInvalidParams(idEl, $"items[{ii}] must be an object");

                        var path = new List<string>();
                        // A missing path leaves an empty list, which means the root level. A path
                        // that is present as null is rejected, because null is not an array.
                        if (itemEl.TryGetProperty("path", out var pathEl))
                        {
                            if (pathEl.ValueKind != JsonValueKind.Array)
                                return JSonHelper.MakeErrorInvalidParams(idEl, $"items[{ii}].path must be an array");

                            var pi = 0;
                            foreach (var segEl in pathEl.EnumerateArray())
                            {
                                if (segEl.ValueKind != JsonValueKind.String)
                                    return JSonHelper.MakeErrorInvalidParams(idEl, $"items[{ii}].path[{pi}] must be a string");

                                var seg = (segEl.GetString() ?? "").Trim();
                                if (seg.Length == 0)
                                    return JSonHelper.MakeErrorInvalidParams(idEl, $"items[{ii}].path[{pi}] must be non-empty");

                                path.Add(seg);
                                pi++;
                            }
                        }

                        // Each item is rebuilt with only "path". Any other keys in a request item
                        // are dropped, and an empty path is still sent as "path": [].
                        items.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["path"] = path
                        });
                        ii++;
                    }

                    // An empty items array passes the loop and is rejected only here, which
                    // matches minItems = 1 in the schema.
                    if (items.Count == 0)
                        return JSonHelper.MakeErrorInvalidParams(idEl, "items must be non-empty array when database is provided");
                }

                Dictionary<string, object?>? options = null;
                // A null options value is treated as absent. When options is present, it is always
                // forwarded with failFast resolved, so {} becomes {"failFast": true}.
                if (args.TryGetProperty("options", out var optionsEl) && optionsEl.ValueKind != JsonValueKind.Null)
                {
                    if (optionsEl.ValueKind != JsonValueKind.Object)
                        return JSonHelper.MakeErrorInvalidParams(idEl, "options must be an object");

                    var failFast = true;
                    if (optionsEl.TryGetProperty("failFast", out var failFastEl) &&
                        failFastEl.ValueKind != JsonValueKind.Null)
                    {
                        if (failFastEl.ValueKind != JsonValueKind.True && failFastEl.ValueKind != JsonValueKind.False)
                            return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be a boolean");
                        failFast = failFastEl.GetBoolean();
                    }

                    options = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["failFast"] = failFast
                    };
                }

                // In the listing mode, the payload is either empty or holds only options.
                var ipcArgs = new Dictionary<string, object?>(StringComparer.Ordinal);
                if (!string.IsNullOrWhiteSpace(database))
                {
                    ipcArgs["database"] = database;
                    ipcArgs["items"] = items;
                }
                if (options != null)
                    ipcArgs["options"] = options;

                var result = await ctx.Talsavan.CallAsync(
                    pid,
                    IpcToolName,
                    ipcArgs,
                    timeoutMs: ctx.DefaultTimeoutMs
                ).ConfigureAwait(false);

                // The mode is chosen by the same null-or-whitespace test on database as before the
                // call, so the enrichment always matches the request that was sent.
                if (string.IsNullOrWhiteSpace(database))
                {
                    result = DatabaseToolResponseHelper.EnrichAvailableDatabasesResponse(result);
                }
                else
                {
                    // Passes the trimmed database name and false, where the get tool passes true.
                    result = DatabaseToolResponseHelper.EnrichResultWithSkillPath(result, database, false);
                }

                return JSonHelper.MakeResult(idEl, new
                {
                    content = new object[]
                    {
                        new { type = "text", text = result }
                    }
                });
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the caller receives the generic "Internal error"
                // with no details.
                McpLogger.Error($"ixrevo_database_list {ex.Message}");
                return JSonHelper.MakeErrorInternal(idEl, "Internal error");
            }
        }

        /// <summary>
        /// Registers the tool as read-only. BuildSchema is private here, while the get tool exposes
        /// its BuildSchema publicly.
        /// </summary>
        public static ToolSpec GetToolSpec()
            => ToolCommon.ReadOnlyTool(McpToolName, McpToolDesc, BuildSchema(), McpToolTitle);

        /// <summary>
        /// Schema.Obj is called with no required list, because database is optional. The rule that
        /// items is required once database is given is enforced only in HandleToolAsync.
        /// </summary>
        private static JsonSchema BuildSchema() => Schema.Obj(ToolCommon.WithPid(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["database"] = new
            {
                type = "string",
                description = "Database file name or logical database name as defined by TalsaVan and its skill. Omit to list available databases."
            },

            ["items"] = new
            {
                type = "array",
                minItems = 1,
                description = "Batch queries. Required when 'database' is provided. Each item specifies a path in the hierarchy.",
                items = new
                {
                    type = "object",
                    additionalProperties = false,
                    properties = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["path"] = new
                        {
                            type = "array",
                            items = new { type = "string" },
                            description = "Hierarchy path. [] = root level. Each element descends one level. Returns the children of the node at this path."
                        }
                    }
                }
            },

            ["options"] = new
            {
                type = "object",
                properties = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["failFast"] = new
                    {
                        type = "boolean",
                        @default = true,
                        description = "Abort on first error."
                    }
                }
            },
        }));

        /// <summary>
        /// Short help text that summarizes both input modes and their two output shapes.
        /// </summary>
        public static readonly string HelpShort =
@"ixrevo_database_list
Lists hierarchy children from technical databases.
Input: either omit database to list bases, or provide database + non-empty items[] to list hierarchy nodes.
Output: { availableDatabases:[{file,skillPath}] } or { database, skillPath, counts, items[] }.
First read: read_skill('databases/<name>.md').";

        /// <summary>
        /// Full help text that documents both modes, the options, and the output fields of each
        /// mode.
        /// </summary>
        public static readonly string HelpFull =
@"ixrevo_database_list (full)
Batch lists hierarchy children from technical databases. Read-only.

Before use:
- Read the database skill first: read_skill('databases/<name>.md'), where <name> is the database file name without its extension.
- For generic database tool conventions and path navigation rules, see:
  read_skill('databases/database-tools-schema.md').

Input:
- Mode A: omit database to list available databases.
- Mode B: provide database plus a required non-empty items array of queries.
  - item.path: optional hierarchy path. Use [] or omit for root-level children.
- options.failFast: optional bool. Default: true. Abort on first error.
- pid: optional process id.

Output:
- if database is omitted:
  - availableDatabases: array of objects with file and skillPath.
  - MCP derives skillPath mechanically from the database file name.
- if database is provided:
  - database: resolved database name.
  - skillPath: MCP-derived skill path for that database.
  - counts: summary counters for processed items, returned nodes, and errors.
  - items: one result per requested path, each with returned children or an error.

Notes:
- Each path identifies a hierarchy node; the tool returns its direct children.
- Returned child fields may vary by database and implementation.
- If options.failFast=true (default), the call stops on the first error.";
    }
}
