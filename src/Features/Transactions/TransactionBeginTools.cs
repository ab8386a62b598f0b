/*
 * Implements the begin-transaction tool: HandleToolAsync validates a non-blank name, forwards it
 * with the pid value to ctx.Talsavan.CallAsync under IpcToolName, and returns the raw reply as a
 * single text content item. GetToolSpec publishes the same operation under McpToolName with a JSON
 * schema built by BuildBeginTransactionSchema. The static strings are help text, including the
 * shared "transactions" concept text that other tools' help points to.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Transactions;

internal class TransactionBeginTools
{
    /// <summary>
    /// HandleToolAsync forwards IpcToolName to ctx.Talsavan.CallAsync, while McpToolName is the
    /// name GetToolSpec publishes, so the two names are separate and can be changed separately.
    /// </summary>
    public const string IpcToolName = "transaction_begin";
    public const string McpToolName = "ixrevo_transaction_begin";
    public const string McpToolTitle = "Begin transaction";
    public const string McpToolDesc = "Opens a transaction (undo/redo group). Required before any element mutation: create, set, delete, translate, rotate. Name must match the subsequent transaction_end call exactly.";

    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        // This check has to come first, because JsonElement.TryGetProperty throws when the element
        // is not an object.
        if (arguments == null || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");

        var args = arguments.Value;

        if (!args.TryGetProperty("name", out JsonElement nameEl) ||
            nameEl.ValueKind != JsonValueKind.String)
        {
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing name (string)");
        }

        // The ?? fallback is only a guard, since the string kind was checked above. The blank test
        // uses a trimmed copy but forwards the untrimmed name, so "  Walls " passes and is sent
        // with its spaces, while "   " is rejected.
        string name = nameEl.GetString() ?? "";
        if (name.Trim().Length == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "name must be non-empty");

        // ExtractPid reads pid from the same arguments; a null result is passed on to CallAsync
        // unchanged.
        int? pid = ToolCallContext.ExtractPid(arguments);

        var parms = new Dictionary<string, object?>
        {
            ["name"] = name
        };

        // This tool uses a fixed 5000 ms timeout rather than ctx.DefaultTimeoutMs. The reply
        // string is not parsed or checked here.
        string raw = await ctx.Talsavan.CallAsync(pid, IpcToolName, parms, timeoutMs: 5000).ConfigureAwait(false);

        // Whatever CallAsync returned, including an error payload, goes back as one text item in a
        // successful result.
        return JSonHelper.MakeResult(idEl, new
        {
            content = new object[]
            {
                new { type = "text", text = raw }
            }
        });
    }

    public static ToolSpec GetToolSpec()
    {
        return ToolCommon.CreateTool(
            McpToolName,
            McpToolDesc,
            BuildBeginTransactionSchema(),
            McpToolTitle
        );
    }

    /// <summary>
    /// minLength = 1 in the schema still admits " ", which the handler rejects, so the handler's
    /// check is the stricter of the two.
    /// </summary>
    private static JsonSchema BuildBeginTransactionSchema()
    {
        return Schema.Obj(
            ToolCommon.WithPid(new Dictionary<string, object?>
            {
                ["name"] = new
                {
                    type = "string",
                    description = "Transaction name.",
                    minLength = 1
                }
            }),
            required: new[] { "name" }
        );
    }

    /// <summary>
    /// These help strings use CRLF line breaks and describe the tool for callers; nothing in this
    /// class reads them.
    /// </summary>
    public static readonly string BeginTransactionShort =
        "ixrevo_transaction_begin\r\n" +
        "Begins a transaction for subsequent mutation tools.\r\n" +
        "Input: name.\r\n" +
        "Concept help: transactions\r\n" +
        "Output: { ok }.";

    public static readonly string BeginTransactionFull =
        "ixrevo_transaction_begin (full)\r\n" +
        "Begins a transaction so subsequent mutation tools are grouped into a single undo/redo operation.\r\n\r\n" +
        "Input:\r\n" +
        "- name: required non-empty string. Short descriptive label for the transaction.\r\n\r\n" +
        "Output:\r\n" +
        "- ok: true if the begin request was accepted.\r\n\r\n" +
        "Notes:\r\n" +
        "- Call this before mutation tools that require an open transaction.\r\n" +
        "- Close the transaction with \"ixrevo_transaction_end\".\r\n" +
        "- For transaction lifecycle and usage pattern, see \"transactions\".\r\n\r\n" +
        "Errors:\r\n" +
        "- invalid_args\r\n" +
        "- no_active_project.";

    /// <summary>
    /// Other tools' help points here through the name "transactions", so this text covers the
    /// begin/end pattern for all mutation tools.
    /// </summary>
    public static readonly string TransactionsShort =
        "Transaction lifecycle for mutation tools.\r\n" +
        "Pattern: transaction_begin → mutations → transaction_end.\r\n" +
        "Required for: create, set, delete, translate, rotate.\r\n" +
        "NOT required for: chapters_set, database_set.";

    public static readonly string TransactionsFull =
        "Transaction lifecycle grouping mutations into a single undo/redo step.\r\n\r\n" +
        "Pattern:\r\n" +
        "  transaction_begin({ name: 'LLM: describe action' })\r\n" +
        "  → one or more mutation tool calls\r\n" +
        "  transaction_end({ name: 'LLM: describe action', commit: true })\r\n\r\n" +
        "Rules:\r\n" +
        "  - Name must match exactly in begin and end.\r\n" +
        "  - commit=true (default) applies changes. commit=false rolls back.\r\n" +
        "  - Always call transaction_end, even on error (with commit=false).\r\n" +
        "  - Do not nest transactions.\r\n\r\n" +
        "Requires transaction:\r\n" +
        "  elements_spaces_create, elements_standard_walls_create,\r\n" +
        "  elements_standard_wall_openings_create, elements_surfaces_create,\r\n" +
        "  elements_flow_segments_create, elements_objects_create,\r\n" +
        "  elements_set, elements_delete, elements_translate, elements_rotate.\r\n\r\n" +
        "Does NOT require transaction:\r\n" +
        "  chapters_set, database_set, and all read-only tools.\r\n\r\n" +
        "Naming convention: 'LLM: <short description>' (e.g. 'LLM: create plumbing network').";
}
