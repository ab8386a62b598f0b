/*
 * Checks the chapter, output, database and transaction tools from two sides: valid arguments are
 * reshaped into the command and JSON payload that reach the fake backend, and invalid ones are
 * refused with an exact error detail. Forwarding cases compare the payload through
 * Bridge.Forwarded and Bridge.Json, rejection cases go through Bridge.Invalid, and the database
 * and transaction tests drive a FakeTalsavan directly so they can inspect the recorded call and
 * the reply. The last test reads the advertised tool schemas instead of calling a tool.
 */
using System.Text.Json;

namespace ElvoLio.Tests;

/// <summary>Chapters, database, transactions and outputs tools.</summary>
public class DataTests
{
    /// <summary>
    /// Each row gives the tool name, the caller's JSON, the expected command and the exact payload
    /// text. The rows pin trimming, clamping and defaulting. In chapters_get, " typeObjectCatalog "
    /// arrives trimmed and maxItems 0 arrives as 1. In chapters_set, maxItems 500 and failFast
    /// false are filled in. In outputs_list, chapterId 0 is dropped. In outputs_set, failFast true
    /// is removed from options while dryRun is kept. Unknown keys such as pid and x never reach the
    /// backend.
    /// </summary>
    [Theory]
    [InlineData("ixrevo_chapters_list", """{"pid":3,"x":1}""", "chapters_list", "{}")]
    [InlineData("ixrevo_chapters_get", """{"chapterIds":[3,3],"mode":" typeObjectCatalog ","maxItems":0}""", "chapters_get",
        """{"chapterIds":[3,3],"mode":"typeObjectCatalog","maxItems":1}""")]
    [InlineData("ixrevo_chapters_set", """{"chapters":[{"chapterId":2,"state":{"visible":false},"properties":{"a":1}}],"mode":"full","dryRun":true}""", "chapters_set",
        """{"mode":"full","maxItems":500,"failFast":false,"dryRun":true,"chapters":[{"chapterId":2,"state":{"visible":false},"properties":{"a":1}}]}""")]
    [InlineData("ixrevo_outputs_list", """{"chapterId":0,"outputType":" sheet "}""", "outputs_list", """{"outputType":"sheet"}""")]
    [InlineData("ixrevo_outputs_get", """{"chapterId":4,"outputs":[{"outputType":"list","outputId":2},{"outputType":"detail","outputId":2}]}""", "outputs_get",
        """{"outputs":[{"outputType":"list","outputId":2},{"outputType":"detail","outputId":2}],"mode":"full","chapterId":4}""")]
    [InlineData("ixrevo_outputs_set", """{"outputs":[{"outputType":" detail ","outputId":1,"name":"D1"}],"options":{"dryRun":true,"failFast":true}}""", "outputs_set",
        """{"outputs":[{"outputType":"detail","outputId":1,"name":"D1"}],"options":{"dryRun":true}}""")]
    [InlineData("ixrevo_outputs_delete", """{"outputs":[{"outputType":"report","outputId":9}],"options":{"failFast":false}}""", "outputs_delete",
        """{"outputs":[{"outputType":"report","outputId":9}],"options":{"failFast":false}}""")]
    public async Task Chapter_and_output_tools_forward_the_built_arguments(string tool, string args, string cmd, string sent)
    {
        // The comparison is on serialized text, so key order matters. For example, outputs_get
        // places chapterId after the defaulted mode "full".
        Assert.Equal(sent, Bridge.Json(await Bridge.Forwarded(tool, args, cmd)));
    }

    /// <summary>
    /// Enum checks are case-sensitive and do not accept blanks: "Summary", "Detail" and a mode of "
    /// " are all refused. Setting the current chapter is refused both through a top-level
    /// currentChapterId and through state.current.
    /// </summary>
    [Theory]
    [InlineData("ixrevo_chapters_get", """{"chapterIds":[1],"mode":"Summary"}""", "mode must be one of: summary, state")]
    [InlineData("ixrevo_chapters_get", """{"chapterIds":[]}""", "chapterIds must contain at least one id")]
    [InlineData("ixrevo_chapters_get", """{"chapterIds":[1],"maxItems":1.5}""", "maxItems must be an integer")]
    [InlineData("ixrevo_chapters_set", """{"chapters":[{"chapterId":1,"state":{}}],"mode":"all"}""", "mode must be one of: state, summary, properties, full")]
    [InlineData("ixrevo_chapters_set", """{"chapters":[],"currentChapterId":2}""", "Changing the current chapter is not supported by MCP")]
    [InlineData("ixrevo_chapters_set", """{"chapters":[{"chapterId":1,"state":{"current":true}}]}""", "Changing the current chapter is not supported by MCP")]
    [InlineData("ixrevo_chapters_set", """{"chapters":[{"chapterId":1}]}""", "each chapters[] item must contain at least one of: state, summary, properties")]
    [InlineData("ixrevo_outputs_list", """{"outputType":"Detail"}""", "outputType must be one of: detail, list, sheet, report")]
    [InlineData("ixrevo_outputs_get", """{"outputs":[{"outputType":"x","outputId":1}]}""", "outputs[0].outputType must be one of: detail, list, sheet, report")]
    [InlineData("ixrevo_outputs_get", """{"outputs":[{"outputType":"list","outputId":1}],"mode":" "}""", "mode must be one of: summary, properties, full")]
    [InlineData("ixrevo_outputs_set", """{"outputs":[{"outputId":1}]}""", "outputs[0].outputType must be a string")]
    [InlineData("ixrevo_outputs_set", """{"outputs":[{"outputType":"list"}],"options":{"maxItems":0}}""", "options.maxItems must be a positive integer")]
    [InlineData("ixrevo_outputs_delete", """{"outputs":[{"outputType":"list","outputId":1.5}]}""", "outputs[0].outputId must be an integer")]
    [InlineData("ixrevo_outputs_delete", """{"outputs":[]}""", "outputs must be non-empty array")]
    public async Task Chapter_and_output_tools_check_their_arguments(string tool, string args, string detail)
    {
        // The third column is the exact detail text that the rejection must carry.
        await Bridge.Invalid(tool, args, detail);
    }

    // ---------------- database ----------------

    [Theory]
    [InlineData("ixrevo_database_list", """{"database":" pipes ","items":[{"path":[" PVC "]},{}],"options":{}}""", "database_list",
        """{"database":"pipes","items":[{"path":["PVC"]},{"path":[]}],"options":{"failFast":true}}""", "other")]
    [InlineData("ixrevo_database_get", """{"database":"pipes","path":[],"refs":[" a "],"options":{"failFast":false}}""", "database_get",
        """{"database":"pipes","refs":["a"],"options":{"failFast":false}}""", "pipes")]
    [InlineData("ixrevo_database_set", """{"database":"pipes","path":["PVC"],"refs":[{"key":"a","d":1}]}""", "database_set",
        """{"database":"pipes","path":["PVC"],"refs":[{"key":"a","d":1}]}""", "pipes")]
    [InlineData("ixrevo_database_delete", """{"database":"pipes","mode":"path","path":["PVC"],"refs":["ignored"]}""", "database_delete",
        """{"database":"pipes","mode":"path","path":["PVC"]}""", "other")]
    public async Task Database_tools_forward_and_add_database_and_skill_path(string tool, string args, string cmd, string sent, string database)
    {
        // The fake reply carries database "other" and an extra field n, so each row can show which
        // database name ends up in the result and that other result fields pass through.
        var fake = new FakeTalsavan { Reply = """{"ok":true,"result":{"database":"other","n":1},"error":null}""" };
        // Calling through the fake, rather than through Forwarded, keeps both the recorded call
        // and the reply the caller receives.
        var reply = await Bridge.Call(fake, tool, args);

        // Assert.Single also proves that exactly one backend call was made per tool call.
        var call = Assert.Single(fake.Calls);
        Assert.Equal(cmd, call.Cmd);
        Assert.Equal(sent, Bridge.Json(call.Args));
        // The reply content is text holding JSON, so it is parsed again before the result is
        // inspected.
        using var doc = JsonDocument.Parse(Bridge.Text(reply));
        var result = doc.RootElement.GetProperty("result");
        // According to the rows, get and set report the requested "pipes", while list and delete
        // keep the "other" name from the backend reply.
        Assert.Equal(database, result.GetProperty("database").GetString());
        // The skill path is derived from whichever name is reported. For example, "pipes" becomes
        // "databases/pipes.md".
        Assert.Equal($"databases/{database}.md", result.GetProperty("skillPath").GetString());
        Assert.Equal(1, result.GetProperty("n").GetInt32());
        Assert.True(doc.RootElement.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Database_list_without_a_database_lists_files_with_their_skill_paths()
    {
        // The list mixes a valid file, a blank string, a number and a nested path. This shows
        // which entries survive and how each one is turned into a skill path.
        var fake = new FakeTalsavan { Reply = """{"ok":true,"result":{"availableDatabases":["pipes.xml"," ",3,"dir/cables.json"],"other":1}}""" };
        // A database of " " counts as absent, so the non-array items value is ignored instead of
        // being rejected.
        var reply = await Bridge.Call(fake, "ixrevo_database_list", """{"database":" ","items":"ignored"}""");

        // With no database, nothing at all is forwarded.
        Assert.Equal("{}", Bridge.Json(Assert.Single(fake.Calls).Args));
        using var doc = JsonDocument.Parse(Bridge.Text(reply));
        // The blank entry and the number 3 are dropped, and the extra "other" field is removed
        // from the result. "dir/cables.json" loses its directory and extension, giving
        // "databases/cables.md".
        Assert.Equal(
            """{"availableDatabases":[{"file":"pipes.xml","skillPath":"databases/pipes.md"},{"file":"dir/cables.json","skillPath":"databases/cables.md"}]}""",
            Bridge.Json(doc.RootElement.GetProperty("result")));
    }

    [Fact]
    public async Task Database_get_answers_an_unreadable_reply_with_an_internal_error()
    {
        // "<html>" cannot be parsed as JSON, so the database_get result cannot be post-processed.
        var reply = await Bridge.Call(new FakeTalsavan { Reply = "<html>" }, "ixrevo_database_get", """{"database":"pipes","refs":["a"]}""");
        // -32603 is the JSON-RPC code for an internal error.
        Assert.Equal(-32603, reply.GetProperty("error").GetProperty("code").GetInt32());
    }

    /// <summary>
    /// Path segments are checked one by one, so a blank segment is reported with its index, as in
    /// path[1]. For database_delete, mode chooses which of path or refs must be non-empty, and
    /// "Refs" with a capital letter is refused.
    /// </summary>
    [Theory]
    [InlineData("ixrevo_database_list", """{"database":"pipes"}""", "items must be an array when database is provided")]
    [InlineData("ixrevo_database_list", """{"database":"pipes","items":[{"path":["a"," "]}]}""", "items[0].path[1] must be non-empty")]
    [InlineData("ixrevo_database_get", """{"database":"pipes","refs":[]}""", "refs must be non-empty array")]
    [InlineData("ixrevo_database_set", """{"database":"pipes","path":[],"refs":["a"]}""", "refs[0] must be an object")]
    [InlineData("ixrevo_database_delete", """{"database":"pipes","mode":"path","path":[]}""", "path must be non-empty when mode='path'")]
    [InlineData("ixrevo_database_delete", """{"database":"pipes","mode":"refs","path":["a"],"refs":[]}""", "refs must be non-empty array when mode='refs'")]
    [InlineData("ixrevo_database_delete", """{"database":"pipes","mode":"Refs","path":["a"]}""", "mode must be 'refs' or 'path'")]
    public async Task Database_tools_check_their_arguments(string tool, string args, string detail)
    {
        await Bridge.Invalid(tool, args, detail);
    }

    // ---------------- transactions ----------------

    [Theory]
    [InlineData("ixrevo_transaction_begin", """{"name":"LLM: walls"}""", "transaction_begin", """{"name":"LLM: walls"}""")]
    [InlineData("ixrevo_transaction_end", """{"name":"LLM: walls","commit":false}""", "transaction_end", """{"name":"LLM: walls","commit":false}""")]
    [InlineData("ixrevo_transaction_end", """{"name":" LLM "}""", "transaction_end", """{"name":" LLM ","commit":true}""")]
    public async Task Transactions_are_sent_with_a_fixed_5000_ms_timeout(string tool, string args, string cmd, string sent)
    {
        // A FakeTalsavan with no Reply set supplies its own default reply, which the test then
        // expects to get back unchanged.
        var fake = new FakeTalsavan();
        var reply = await Bridge.Call(fake, tool, args);

        // The reply text must be identical to the backend reply, so transactions add no result
        // post-processing.
        Assert.Equal(fake.Reply, Bridge.Text(reply));
        var call = Assert.Single(fake.Calls);
        Assert.Equal(cmd, call.Cmd);
        // The third row shows that the name is sent untrimmed (" LLM ") and that a missing commit
        // is sent as true.
        Assert.Equal(sent, Bridge.Json(call.Args));
        // The timeout is the same 5000 ms for both begin and end, whatever the arguments.
        Assert.Equal(5000, call.TimeoutMs);
    }

    /// <summary>
    /// A null name is reported as missing, while a whitespace-only name is reported as empty. The
    /// string "false" is refused for commit, because only a JSON boolean is accepted.
    /// </summary>
    [Theory]
    [InlineData("ixrevo_transaction_begin", """{"name":null}""", "Missing name (string)")]
    [InlineData("ixrevo_transaction_begin", """{"name":"  "}""", "name must be non-empty")]
    [InlineData("ixrevo_transaction_end", """{"name":"a","commit":"false"}""", "commit must be boolean")]
    public async Task Transactions_check_name_and_commit(string tool, string args, string detail)
    {
        await Bridge.Invalid(tool, args, detail);
    }

    [Fact]
    public async Task Transaction_end_advertises_commit_default_true()
    {
        // The schema advertises the same commit default of true that the forwarding test sees
        // being sent.
        var end = (await Bridge.ListedSchemas())["ixrevo_transaction_end"];
        Assert.True(end.GetProperty("properties").GetProperty("commit").GetProperty("default").GetBoolean());
    }
}
