using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Core {
    // IPC (NDJSON) — spec v1.1.0
    // -------------------------------------------------------
    // REQUEST
    //   { "id":"uuid", "cmd":"help", "args":{ "verbosity":"short" } }
    //
    // SUCCESS RESPONSE
    //   { "id":"uuid", "ok":true, "result":{}, "error":null, "context":{ "time_ms":<int> } }
    //
    //   "verbosity" is LOCAL — the bridge uses it to render the correct help text.
    //
    // OPERATION
    //   1) Renders the help text locally (HelpRepo) for the requested cmd/topic.
    //   2) Nothing is sent to TalsaVan.
    //   3) Returns { "content":[ { "type":"text", "text":"..." } ] }
    // -------------------------------------------------------
    internal static class HelpTools {
        // ---------------- Names ----------------
        public const string IpcToolName = "help";
        public const string McpToolName = "ixrevo_help";
        public const string McpToolTitle = "Help";

        public const string McpToolDesc =
            "Returns API reference for commands and topics. " +
            "Call with no args for command index. " +
            "Use cmd='<name>' for parameter details, topic='<name>' for concept overviews.";

        // ---------------- Handlers ----------------
        public static async Task<object> HandleToolAsync(
                JsonElement idEl,
                JsonElement? arguments,
                ToolCallContext ctx) {
            // Absent or non-string arguments leave these as null, which HelpRepo.Render receives
            // as "no command" and "no topic", giving the command index described in McpToolDesc.
            string? cmd = null;
            string? topic = null;
            string verbosity = "short";

            // Any argument shape other than a JSON object is ignored rather than rejected, so help
            // always answers with the defaults.
            if (arguments is JsonElement a && a.ValueKind == JsonValueKind.Object) {
                if (a.TryGetProperty("cmd", out var cmdEl) && cmdEl.ValueKind == JsonValueKind.String)
                    cmd = cmdEl.GetString();

                if (a.TryGetProperty("topic", out var topicEl) && topicEl.ValueKind == JsonValueKind.String)
                    topic = topicEl.GetString();

                // Verbosity is passed through unvalidated; the schema enum (short|full) is
                // advisory only, so HelpRepo.Render must cope with any string.
                if (a.TryGetProperty("verbosity", out var verEl) && verEl.ValueKind == JsonValueKind.String)
                    verbosity = verEl.GetString() ?? "short";
            }

            // Rendering is purely local: nothing goes to TalsaVan, so ctx and the optional pid are
            // never consulted.
            var text = HelpRepo.Render(cmd, topic, verbosity);
            return JSonHelper.MakeResult(idEl, new { content = new object[] { new { type = "text", text } } });
        }

        /// <summary>
        /// The pid is declared only so the schema matches the other tools; the handler ignores it.
        /// </summary>
        public static ToolSpec GetToolSpec()
            => ToolCommon.ReadOnlyTool(
                McpToolName,
                McpToolDesc,
                Schema.Obj(ToolCommon.WithPid(new Dictionary<string, object> {
                        ["cmd"] = Schema.Str("Command name (optional)."),
                        ["topic"] = Schema.Str("Help topic (optional)."),
                        ["verbosity"] = new {
                            type = "string",
                            description = "short|full (default short).",
                            @default = "short",
                            @enum = new[] { "short", "full" }
                        }
                    }, "IxreVo PID (optional, not used by help).")),
                McpToolTitle);
    }
}
