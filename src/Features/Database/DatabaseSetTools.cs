/*
 * Validates a batch write of reference records into a named technical database and forwards it
 * through ctx.Talsavan under IpcToolName. Before returning the reply as one text content item, it
 * adds the database name and a skill path to it. HandleToolAsync checks database, path, refs and
 * options in that order and returns an invalid-params error at the first failure. Each ref is held
 * as the root element of its own JsonDocument until the forwarded call and reply handling finish,
 * and the try/finally disposes those documents on every exit. BuildSchema publishes the same
 * contract to clients through GetToolSpec.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Database
{
    internal static class DatabaseSetTools
    {
        public const string IpcToolName = "database_set";
        public const string McpToolName = "ixrevo_database_set";
        public const string McpToolTitle = "Set technical database reference data";

        public const string McpToolDesc =
            "[MUTATION — no transaction needed] Creates or updates references in a technical database. Response includes skillPath — call read_skill(skillPath) for required fields and hierarchy. Parent nodes are auto-created if missing.";

        // ---------------------------------------------------------------------
        // HandleToolAsync
        // ---------------------------------------------------------------------
        public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
        {
            int? pid = ToolCallContext.ExtractPid(arguments);

            // Missing or non-object arguments are rejected before root is read, since Value on an
            // empty nullable would throw.
            if (!arguments.HasValue || arguments.Value.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

            var root = arguments.Value;

            // A missing, null or non-string database fails here. The name is then trimmed, so "
            // pipes  " is forwarded as "pipes", and a blank name is rejected.
            if (!root.TryGetProperty("database", out var dbEl) || dbEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, "database must be a string");

            string database = (dbEl.GetString() ?? "").Trim();
            if (string.IsNullOrWhiteSpace(database))
                return JSonHelper.MakeErrorInvalidParams(idEl, "database must be non-empty");

            // path may be empty, meaning root level, but each entry must be a non-blank string.
            // Entries are trimmed, so [" Pipes ", "Steel"] is sent as ["Pipes","Steel"].
            if (!root.TryGetProperty("path", out var pathEl) || pathEl.ValueKind != JsonValueKind.Array)
                return JSonHelper.MakeErrorInvalidParams(idEl, "path must be an array");

            var path = new List<string>();
            int pIndex = 0;
            foreach (var el in pathEl.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.String)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"path[{pIndex}] must be a string");

                string s = (el.GetString() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(s))
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"path[{pIndex}] must be non-empty");

                path.Add(s);
                pIndex++;
            }

            if (!root.TryGetProperty("refs", out var refsEl) || refsEl.ValueKind != JsonValueKind.Array)
                return JSonHelper.MakeErrorInvalidParams(idEl, "refs must be an array");

            // refs holds the root elements that go into the payload, while refDocs owns the
            // documents behind them so that the finally block can dispose them.
            var refs = new List<object?>();
            var refDocs = new List<JsonDocument>();
            // Everything from here runs inside try, so every early return, and any exception from
            // the call, still disposes the parsed documents.
            try
            {
                int rIndex = 0;
                foreach (var r in refsEl.EnumerateArray())
                {
                    if (r.ValueKind != JsonValueKind.Object)
                        return JSonHelper.MakeErrorInvalidParams(idEl, $"refs[{rIndex}] must be an object");

                    // Each ref object is parsed from its raw text into its own JsonDocument. Its
                    // RootElement stays usable only until that document is disposed, which happens
                    // after the awaited call and the reply handling.
                    var refDoc = JsonDocument.Parse(r.GetRawText());
                    refDocs.Add(refDoc);
                    refs.Add(refDoc.RootElement);
                    rIndex++;
                }
                // This check sits after the loop because an empty array never enters the loop;
                // refs: [] ends up here.
                if (refs.Count == 0)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "refs must be non-empty array");

                bool failFast = true;
                // An absent or null options keeps failFast at true; any other non-object value is
                // an error, whereas the flow-segment tool ignores it.
                if (root.TryGetProperty("options", out var optsEl) &&
                    optsEl.ValueKind != JsonValueKind.Null &&
                    optsEl.ValueKind != JsonValueKind.Undefined)
                {
                    if (optsEl.ValueKind != JsonValueKind.Object)
                        return JSonHelper.MakeErrorInvalidParams(idEl, "options must be an object");

                    // A null failFast also counts as absent; otherwise only literal true or false
                    // is accepted.
                    if (optsEl.TryGetProperty("failFast", out var ffEl) &&
                        ffEl.ValueKind != JsonValueKind.Null &&
                        ffEl.ValueKind != JsonValueKind.Undefined)
                    {
                        if (ffEl.ValueKind != JsonValueKind.True && ffEl.ValueKind != JsonValueKind.False)
                            return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be a boolean");

                        failFast = ffEl.GetBoolean();
                    }
                }

                var innerArgs = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["database"] = database,
                    ["path"] = path,
                    ["refs"] = refs
                };

                // options is added only when failFast is false; with the default true, the payload
                // carries no options key at all.
                if (!failFast)
                {
                    innerArgs["options"] = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["failFast"] = false
                    };
                }

                // The call is awaited inside the try, so the ref documents are still alive while
                // the payload built from their elements is in use.
                string talsavanJson = await ctx.Talsavan.CallAsync(pid, IpcToolName, innerArgs, ctx.DefaultTimeoutMs).ConfigureAwait(false);

                // forceDatabase: true sets result.database to the trimmed request name and derives
                // skillPath from it, so "pipes.json" gives "databases/pipes.md". A reply without
                // an object result is returned unchanged, and a reply that is not JSON makes
                // JsonDocument.Parse throw out of this handler.
                talsavanJson = DatabaseToolResponseHelper.EnrichResultWithSkillPath(talsavanJson, database, forceDatabase: true);

                var content = new object[]
                {
                    new { type = "text", text = talsavanJson }
                };

                return JSonHelper.MakeResult(idEl, new { content });
            }
            finally
            {
                foreach (var refDoc in refDocs)
                    refDoc.Dispose();
            }
        }

        // ---------------------------------------------------------------------
        // Tool spec
        // ---------------------------------------------------------------------
        public static ToolSpec GetToolSpec()
        {
            // Registered through ToolCommon.MutatingTool, whereas the flow-segment tool uses
            // ToolCommon.CreateTool.
            return ToolCommon.MutatingTool(
                name: McpToolName,
                description: McpToolDesc,
                inputSchema: BuildSchema(),
                title: McpToolTitle
            );
        }

        public static JsonSchema BuildSchema()
        {
            // The pid entries come from ToolCommon.WithPid first, and the tool's own properties
            // are then set on the same map.
            var props = ToolCommon.WithPid(new Dictionary<string, object?>(StringComparer.Ordinal));

            props["database"] = new
            {
                type = "string",
                description = "Database name as defined in its skill."
            };
            // path has no minItems, so [] is valid, which matches the handler.
            props["path"] = new
            {
                type = "array",
                description = "Hierarchy path to the parent node where refs will be created. [] for root-level. Parent nodes are created if they don't exist.",
                items = new { type = "string" }
            };
            // refs items are open objects; their required fields are described only in the
            // database skill, not here.
            props["refs"] = new
            {
                type = "array",
                description = "References to create or update.",
                minItems = 1,
                items = new
                {
                    type = "object",
                    additionalProperties = true,
                    description = "Reference data. Must include the primary key and properties as defined in the database skill."
                }
            };
            // The schema rejects unknown keys in options, while the handler reads only failFast
            // and ignores any other keys.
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

            return Schema.Obj(props, required: new[] { "database", "path", "refs" });
        }

        // ---------------------------------------------------------------------
        // Help texts
        // ---------------------------------------------------------------------
        public static readonly string HelpShort =
@"ixrevo_database_set
Creates or updates reference data in a technical database.
Input: database, path[], refs[], options?.
Output: { database, skillPath, counts, items[] }.
First read: read_skill(skillPath).";

        /// <summary>
        /// The database and skillPath outputs listed here are the fields EnrichResultWithSkillPath
        /// writes into result; counts and items are passed through from the forwarded reply.
        /// </summary>
        public static readonly string HelpFull =
@"ixrevo_database_set (full)
Batch creates or updates reference data in a technical database. Mutation tool. No transaction required.

Before use:
- Read the database skill first: read_skill('databases/<database>.md').
- For generic database tool conventions and path navigation rules, see:
  read_skill('databases/database-tools-schema.md').

Input:
- database: required database name as defined in its skill.
- path: required array of parent node names. Use [] for root-level references.
- refs: required non-empty array of reference objects to create or update.
- options.failFast: optional bool. Default: true. Abort on first error.
- pid: optional process id.

Output:
- database: resolved database name.
- skillPath: skill path derived mechanically from database.
- counts: summary counters for requested, successful, and failed writes.
- items: one result per input reference, with success or error information.

Notes:
- Each ref object must include the primary key and fields defined in the selected database skill.
- Parent nodes in path may be created automatically if missing, depending on database behavior.
- This tool modifies the external technical database, not the active model transaction state.
- If options.failFast=true (default), the call stops on the first error.";
    }
}
