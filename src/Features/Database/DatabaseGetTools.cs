/*
 * Validates the arguments of a batch read of reference entries from one named technical database,
 * forwards them over IPC through ctx.Talsavan to the "database_get" tool, and returns the reply as
 * the text of a single content item in a result. The checks run in a fixed order (arguments
 * object, database, optional path, refs, optional options), and the first failure returns an
 * invalid-params error that names the field and, for arrays, the index. The forwarded payload
 * carries only values that differ from the defaults. BuildSchema and GetToolSpec describe the
 * accepted input to clients, and HelpShort and HelpFull hold static help text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Database
{
    internal static class DatabaseGetTools
    {
        /// <summary>
        /// IpcToolName is the name sent to CallAsync, and McpToolName is the name exposed to
        /// clients, which also matches the hard-coded prefix of the error log line.
        /// </summary>
        public const string IpcToolName = "database_get";
        public const string McpToolName = "ixrevo_database_get";
        public const string McpToolTitle = "Get technical database reference data";
        public const string McpToolDesc = "[READ] Retrieves reference data entries from a technical database by key. Use database_list first to discover valid keys. Response includes skillPath — call read_skill(skillPath) for key format and available properties.";

        /// <summary>
        /// Any exception, including an IPC failure, is logged and answered with -32603.
        /// </summary>
        public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
        {
            try
            {
                // The pid is read before the shape of arguments is checked, and it is only used
                // later as the first argument of CallAsync.
                var pid = ToolCallContext.ExtractPid(arguments);

                if (arguments == null || arguments.Value.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

                var args = arguments.Value;

                if (!args.TryGetProperty("database", out var dbEl) || dbEl.ValueKind != JsonValueKind.String)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "database must be a string");

                // The value is trimmed before the emptiness check, so "  " becomes "" and is
                // rejected. The trimmed value is the one that is forwarded and used to build the
                // skill path.
                var database = (dbEl.GetString() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(database))
                    return JSonHelper.MakeErrorInvalidParams(idEl, "database must be non-empty");

                List<string>? path = null;
                // An absent path and an explicit JSON null both leave path as null, so neither is
                // an error.
                if (args.TryGetProperty("path", out var pathEl) && pathEl.ValueKind != JsonValueKind.Null && pathEl.ValueKind != JsonValueKind.Undefined)
                {
                    if (pathEl.ValueKind != JsonValueKind.Array)
                        return JSonHelper.MakeErrorInvalidParams(idEl, "path must be an array");

                    path = new List<string>();
                    // pi counts the elements so that errors can name the position. For example,
                    // ["a", 3] fails with "path[1] must be a string".
                    var pi = 0;
                    foreach (var el in pathEl.EnumerateArray())
                    {
                        if (el.ValueKind != JsonValueKind.String)
                            return JSonHelper.MakeErrorInvalidParams(idEl, $"path[{pi}] must be a string");

                        var value = (el.GetString() ?? "").Trim();
                        if (string.IsNullOrWhiteSpace(value))
                            return JSonHelper.MakeErrorInvalidParams(idEl, $"path[{pi}] must be non-empty");

                        path.Add(value);
                        pi++;
                    }
                }

                // refs is required, and unlike path, an explicit null is rejected here with "refs
                // must be an array".
                if (!args.TryGetProperty("refs", out var refsEl) || refsEl.ValueKind != JsonValueKind.Array)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "refs must be an array");

                var refs = new List<string>();
                var ri = 0;
                foreach (var el in refsEl.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.String)
                        return JSonHelper.MakeErrorInvalidParams(idEl, $"refs[{ri}] must be a string");

                    var value = (el.GetString() ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(value))
                        return JSonHelper.MakeErrorInvalidParams(idEl, $"refs[{ri}] must be non-empty");

                    refs.Add(value);
                    ri++;
                }

                // An empty refs array passes the loop without error and is rejected only here,
                // which matches minItems = 1 in the schema.
                if (refs.Count == 0)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "refs must be non-empty array");

                // failFast starts as true and changes only when options.failFast is an explicit
                // boolean. A missing or null options object or failFast value keeps the default,
                // and this code ignores any other keys inside options.
                var failFast = true;
                if (args.TryGetProperty("options", out var optionsEl) && optionsEl.ValueKind != JsonValueKind.Null && optionsEl.ValueKind != JsonValueKind.Undefined)
                {
                    if (optionsEl.ValueKind != JsonValueKind.Object)
                        return JSonHelper.MakeErrorInvalidParams(idEl, "options must be an object");

                    if (optionsEl.TryGetProperty("failFast", out var failFastEl) &&
                        failFastEl.ValueKind != JsonValueKind.Null && failFastEl.ValueKind != JsonValueKind.Undefined)
                    {
                        if (failFastEl.ValueKind != JsonValueKind.True && failFastEl.ValueKind != JsonValueKind.False)
                            return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be a boolean");
                        failFast = failFastEl.GetBoolean();
                    }
                }

                var ipcArgs = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["database"] = database,
                    ["refs"] = refs
                };
                // An empty path list and a missing path produce the same payload with no "path"
                // key, so [] and an omitted path cannot be told apart on the IPC side.
                if (path != null && path.Count > 0)
                    ipcArgs["path"] = path;

                // options is sent only when failFast is false. With the default true, the payload
                // has no "options" key at all.
                if (!failFast)
                    ipcArgs["options"] = new Dictionary<string, object?>(StringComparer.Ordinal) { ["failFast"] = false };

                // The call waits up to ctx.DefaultTimeoutMs. Any failure it throws is caught below
                // and reported as an internal error.
                var result = await ctx.Talsavan.CallAsync(
                    pid,
                    IpcToolName,
                    ipcArgs,
                    timeoutMs: ctx.DefaultTimeoutMs
                ).ConfigureAwait(false);

                // Adds a skillPath derived from the trimmed database name. This call passes true,
                // while the list tool passes false for the same helper.
                result = DatabaseToolResponseHelper.EnrichResultWithSkillPath(result, database, true);

                // The enriched IPC result becomes the text of the only content item.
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
                // The exception message is only logged, and the client receives the generic
                // "Internal error" with no details.
                McpLogger.Error($"ixrevo_database_get {ex.Message}");
                return JSonHelper.MakeErrorInternal(idEl, "Internal error");
            }
        }

        /// <summary>
        /// Builds the schema again on every call and registers the tool as read-only.
        /// </summary>
        public static ToolSpec GetToolSpec()
=> ToolCommon.ReadOnlyTool(McpToolName, McpToolDesc, BuildSchema(), McpToolTitle);

        public static JsonSchema BuildSchema()
        {
            // WithPid adds the optional pid property that HandleToolAsync reads through
            // ExtractPid.
            var props = ToolCommon.WithPid(new Dictionary<string, object?>(StringComparer.Ordinal));

            props["database"] = Schema.Str("Database name as defined in its skill.");

            // No minItems is set for path, so [] is valid in the schema, just as it is in the
            // handler.
            props["path"] = new
            {
                type = "array",
                description =
                    "Hierarchy path to the parent node containing the references. " +
                    "[] for root-level refs. See skill for depth.",
                items = new { type = "string" }
            };

            props["refs"] = new
            {
                type = "array",
                description = "Reference keys to read (children of the node at path).",
                minItems = 1,
                items = new { type = "string" }
            };

            // The schema declares only failFast inside options.
            props["options"] = new
            {
                type = "object",
                additionalProperties = false,
                properties = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["failFast"] = new
                    {
                        type = "boolean",
                        @default = true,
                        description = "Abort on first error."
                    }
                }
            };

            // Only database and refs are required, which matches the fields that the handler
            // rejects when they are missing.
            return Schema.Obj(props, required: new[]
            {
                "database", "refs"
            });
        }

        public static readonly string HelpShort =
@"ixrevo_database_get
Reads reference data from a technical database.
Input: database, path?, refs[], options?.
Output: { counts, items[] }.
First read: read_skill('databases/<name>.md').";

        public static readonly string HelpFull =
@"ixrevo_database_get (full)
Batch reads reference data from a technical database. Read-only.

Before use:
- Read the database skill first: read_skill('databases/<name>.md'), where <name> is the database name without the .xml extension.
- For generic database tool conventions and path navigation rules, see:
  read_skill('databases/database-tools-schema.md').

Input:
- database: required database name as defined in its skill.
- path: optional array of parent node names. Omit or use [] for root-level references.
- refs: required non-empty array of reference keys to read.
- options.failFast: optional bool. Default: true. Abort on first error.
- pid: optional process id.

Output:
- database: requested database file.
- skillPath: skill path derived mechanically from database.
- path: echoed parent hierarchy when provided by the server.
- counts: summary counters for requested, successful, and failed reads.
- items: one result per requested reference.
  - success item: { ref, ok: true, data }
  - error item: { ref, ok: false, error }

Notes:
- Returned data fields depend on the selected database and are defined in its skill.
- path identifies the parent hierarchy that contains the requested refs.
- If options.failFast=true (default), the call stops on the first error.";
    }
}
