/*
 * Implements the end-transaction tool, the counterpart of the begin tool. HandleToolAsync
 * validates a non-blank name and an optional boolean commit that defaults to true, then forwards
 * both through ctx.Talsavan.CallAsync under IpcToolName. The raw reply comes back as one text
 * content item. GetToolSpec and BuildEndTransactionSchema publish the call shape, and the help
 * strings describe it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Transactions;

internal class TransactionEndTools
{
    public const string IpcToolName = "transaction_end";
    public const string McpToolName = "ixrevo_transaction_end";
    public const string McpToolTitle = "End transaction";
    public const string McpToolDesc = "Closes a transaction. commit=true (default) applies changes; commit=false rolls back. Name must match transaction_begin exactly. Always call this — even on error (with commit=false).";

    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        // Non-object arguments are rejected before TryGetProperty, which would otherwise throw.
        if (arguments == null || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");

        var args = arguments.Value;

        if (!args.TryGetProperty("name", out JsonElement nameEl) ||
            nameEl.ValueKind != JsonValueKind.String)
        {
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing name (string)");
        }

        // The name is blank-checked on a trimmed copy but forwarded as given, so its spacing must
        // be the same as the name sent at begin.
        string name = nameEl.GetString() ?? "";
        if (name.Trim().Length == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "name must be non-empty");

        // If commit is absent the default is true. A present value must be a JSON boolean:
        // {"commit":false} rolls back, while null, 0 or "false" are rejected with invalid params
        // instead of being coerced.
        bool commit = true;
        if (args.TryGetProperty("commit", out JsonElement commitEl))
        {
            if (commitEl.ValueKind != JsonValueKind.True && commitEl.ValueKind != JsonValueKind.False)
                return JSonHelper.MakeErrorInvalidParams(idEl, "commit must be boolean");

            commit = commitEl.GetBoolean();
        }

        int? pid = ToolCallContext.ExtractPid(arguments);

        // Both keys are always sent, so the receiving side never has to apply a default for
        // commit.
        var parms = new Dictionary<string, object?>
        {
            ["name"] = name,
            ["commit"] = commit
        };

        // Same fixed 5000 ms timeout as begin; the reply is passed through unparsed.
        string raw = await ctx.Talsavan.CallAsync(pid, IpcToolName, parms, timeoutMs: 5000).ConfigureAwait(false);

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
            BuildEndTransactionSchema(),
            McpToolTitle
        );
    }

    /// <summary>
    /// The schema's default of true must stay in step with the initial value of commit in
    /// HandleToolAsync.
    /// </summary>
    private static JsonSchema BuildEndTransactionSchema()
    {
        return Schema.Obj(
            ToolCommon.WithPid(new Dictionary<string, object?>
            {
                ["name"] = new
                {
                    type = "string",
                    description = "Transaction name (must match transaction_begin).",
                    minLength = 1
                },
                ["commit"] = new
                {
                    type = "boolean",
                    description = "Commit changes (true) or rollback (false).",
                    @default = true
                }
            }),
            required: new[] { "name" }
        );
    }

    /// <summary>
    /// Help strings with CRLF breaks; they are not used by the handler.
    /// </summary>
    public static readonly string EndTransactionShort =
        "ixrevo_transaction_end\r\n" +
        "Ends a transaction.\r\n" +
        "Input: name, commit?.\r\n" +
        "Concept help: transactions\r\n" +
        "Output: { ok }.";

    public static readonly string EndTransactionFull =
        "ixrevo_transaction_end (full)\r\n" +
        "Ends a transaction previously started with \"ixrevo_transaction_begin\".\r\n\r\n" +
        "Input:\r\n" +
        "- name: required non-empty string. Must match the transaction begin name.\r\n" +
        "- commit: optional bool. Default: true. true applies changes; false rolls them back.\r\n\r\n" +
        "Output:\r\n" +
        "- ok: true if the end request was accepted.\r\n\r\n" +
        "Notes:\r\n" +
        "- Use this to close an open transaction.\r\n" +
        "- commit=true commits the grouped changes.\r\n" +
        "- commit=false rolls back the grouped changes.\r\n" +
        "- For transaction lifecycle and usage pattern, see \"transactions\".\r\n\r\n" +
        "Errors:\r\n" +
        "- invalid_args\r\n" +
        "- no_active_project.";
}
