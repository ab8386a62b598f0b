/*
 * Drives the bridge end to end for help, read_skill, initialize, viewport_screenshot_capture and
 * context_get, feeding JSON-RPC lines through Bridge with a fresh FakeTalsavan per test. Each test
 * checks two things: the reply JSON the bridge writes, and fake.Calls, which shows whether a
 * command went out over IPC and with what camelCase arguments. Help and skill tests expect nothing
 * to be sent. Screenshot and context_get tests script the fake's Reply to see how the bridge
 * reshapes it.
 */
using System.Text.Json;
using ElvoLio.Features.Elements;

namespace ElvoLio.Tests;

public class CoreTests
{
    /// <summary>
    /// This is the folder next to the test binary that Bridge.RunLines also hands to SkillsLoader,
    /// so expected text comes from the same files the bridge serves.
    /// </summary>
    private static readonly string SkillsDir = Path.Combine(AppContext.BaseDirectory, "skills");

    // ---------------- help ----------------

    [Fact]
    public async Task Help_index_lists_every_registered_tool_and_sends_nothing()
    {
        var fake = new FakeTalsavan();
        var replies = await Bridge.RunLines(fake, Bridge.Init,
            """{"jsonrpc":"2.0","id":1,"method":"tools/list"}""",
            Bridge.CallLine("ixrevo_help", "{}", 2));
        // Replies come back in the order the lines were sent: [0] answers initialize, [1] answers
        // tools/list and [2] answers the help call.
        string index = Bridge.Text(replies[2]);

        Assert.StartsWith("IxreVo IPC API help", index);
        foreach (var tool in replies[1].GetProperty("result").GetProperty("tools").EnumerateArray())
        {
            // Listed names carry the ixrevo_ prefix while the index uses bare names, so
            // ixrevo_elements_get must appear as the line '- elements_get' plus a newline. Help
            // and read_skill are left out of this check.
            string name = tool.GetProperty("name").GetString()!["ixrevo_".Length..];
            if (name is not ("help" or "read_skill"))
                Assert.Contains($"- {name}\n", index);
        }
        Assert.Empty(fake.Calls);
    }

    /// <summary>
    /// Per the cases, cmd is matched after trimming and ignoring case, and verbosity FULL picks the
    /// full text. A topic is found under more than one spelling, and a known topic is still
    /// answered when the cmd given with it is unknown.
    /// </summary>
    [Theory]
    [InlineData("""{"cmd":"Elements_Get"}""", "short")]
    [InlineData("""{"cmd":" elements_get ","verbosity":"FULL"}""", "full")]
    [InlineData("""{"topic":"elements_get.modes"}""", "modes")]
    [InlineData("""{"topic":"Modes.Elements"}""", "modes")]
    [InlineData("""{"cmd":"nope","topic":"elements.modes"}""", "modes")]
    public async Task Help_finds_commands_case_insensitively_and_topics_by_any_alias(string args, string expected)
    {
        string text = Bridge.Text(await Bridge.Call(new FakeTalsavan(), "ixrevo_help", args));

        Assert.Equal(expected switch
        {
            "short" => ElementsGetTools.HelpShort,
            "full" => ElementsGetTools.HelpFull,
            _ => ElementsGetTools.ModesElementsShort,
        }, text);
    }

    [Fact]
    public async Task Help_for_an_unknown_cmd_and_topic_says_so()
    {
        string text = Bridge.Text(await Bridge.Call(new FakeTalsavan(), "ixrevo_help", """{"cmd":"nope","topic":"nada"}"""));
        // When neither cmd nor topic is found, the reply names both values and points back to the
        // index.
        Assert.Equal("No help found for cmd='nope' topic='nada'. Call ixrevo_help() for command index.", text);
    }

    [Fact]
    public async Task Help_quickstart_lists_the_modes_elements_get_accepts()
    {
        // The expected line is built from the mode enum that tools/list publishes, so the
        // quickstart text and the elements_get schema must change together. Modes a and b would
        // give '— a|b'.
        var modes = (await Bridge.ListedSchemas())["ixrevo_elements_get"].GetProperty("properties").GetProperty("mode").GetProperty("enum");
        string text = Bridge.Text(await Bridge.Call(new FakeTalsavan(), "ixrevo_help", """{"topic":"quickstart","verbosity":"full"}"""));
        Assert.Contains("elements_get({ handles, mode })  — " + string.Join("|", modes.EnumerateArray().Select(m => m.GetString())) + "\n", text);
    }

    // ---------------- read_skill / instructions ----------------

    [Fact]
    public async Task Initialize_returns_SKILL_md_as_instructions()
    {
        // Only initialize is sent, so exactly one reply comes back, and its instructions are
        // SKILL.md word for word.
        var reply = Assert.Single(await Bridge.RunLines(new FakeTalsavan(), Bridge.Init));
        Assert.Equal(File.ReadAllText(Path.Combine(SkillsDir, "SKILL.md")),
            reply.GetProperty("result").GetProperty("instructions").GetString());
    }

    [Fact]
    public async Task Read_skill_returns_the_whole_document_or_the_chosen_sections()
    {
        var whole = await Bridge.Call(new FakeTalsavan(), "ixrevo_read_skill", """{"path":"SKILL.md"}""");
        Assert.Equal(File.ReadAllText(Path.Combine(SkillsDir, "SKILL.md")), Bridge.Text(whole));
        Assert.False(whole.GetProperty("result").TryGetProperty("warnings", out _));

        // A leading slash is accepted, and section names are trimmed and matched ignoring case.
        // Sections come back in the requested order, Workflow, then a blank line and Overview,
        // while the unrequested Help section stays out.
        var chosen = await Bridge.Call(new FakeTalsavan(), "ixrevo_read_skill", """{"path":"/SKILL.md","sections":["  workflow ","Overview"]}""");
        string text = Bridge.Text(chosen);
        Assert.StartsWith("## Workflow\n", text);
        Assert.Contains("\n\n## Overview\n", text);
        Assert.DoesNotContain("## Help", text);
    }

    [Fact]
    public async Task Read_skill_warns_of_a_missing_section_and_keeps_the_found_ones()
    {
        var reply = await Bridge.Call(new FakeTalsavan(), "ixrevo_read_skill", """{"path":"SKILL.md","sections":["overview","nope"]}""");
        var result = reply.GetProperty("result");
        string text = Bridge.Text(reply);

        Assert.StartsWith("## Overview\n", text);
        // The found section is still returned. The missing name is reported three ways: a closing
        // line of text, a missing_sections array and a single warning.
        Assert.EndsWith("Sections not found: nope. Available sections: Overview, Workflow, Help", text);
        Assert.Equal("nope", result.GetProperty("missing_sections")[0].GetString());
        Assert.Single(result.GetProperty("warnings").EnumerateArray());
    }

    /// <summary>
    /// A path climbing out of skills/, a file that isn't there and an absent path each give -32602,
    /// and Bridge.Invalid also checks that nothing reached IxreVo.
    /// </summary>
    [Theory]
    [InlineData("""{"path":"../SKILL.md"}""", "Path must be relative and within skills/.")]
    [InlineData("""{"path":"chapters/nope.md"}""", "Skill not found: chapters/nope.md")]
    [InlineData("""{"sections":["overview"]}""", "Missing 'path' argument.")]
    public async Task Read_skill_refuses_bad_paths(string args, string detail)
    {
        await Bridge.Invalid("ixrevo_read_skill", args, detail);
    }

    // ---------------- viewport_screenshot_capture ----------------

    private static (FakeTalsavan Fake, string Path) ScreenshotFake()
    {
        // Gives the fake a real three-byte temp file for its reply to point at, so a test can
        // check both the image data and whether the bridge keeps or deletes the file.
        string path = System.IO.Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
        var reply = JsonSerializer.Serialize(new
        {
            ok = true,
            result = new { tempFilePath = path, format = "png", mimeType = "image/png", width = 4, height = 3 },
        });
        return (new FakeTalsavan { Reply = reply }, path);
    }

    [Theory]
    [InlineData("image", true, false)]
    [InlineData("file", false, true)]
    [InlineData("both", true, true)]
    public async Task Screenshot_returns_an_image_a_file_or_both(string returnMode, bool image, bool file)
    {
        var (fake, path) = ScreenshotFake();
        var reply = await Bridge.Call(fake, "ixrevo_viewport_screenshot_capture", $$"""{"returnMode":"{{returnMode}}"}""");
        var result = reply.GetProperty("result");
        var content = result.GetProperty("content").EnumerateArray().ToList();

        // The image and file modes give one content item each and both gives two, with the image
        // first and the file metadata as the last item.
        Assert.Equal((image ? 1 : 0) + (file ? 1 : 0), content.Count);
        if (image)
        {
            Assert.Equal("image", content[0].GetProperty("type").GetString());
            Assert.Equal("image/png", content[0].GetProperty("mimeType").GetString());
            // The bytes 1, 2, 3 base64-encode to AQID, so the image data is the file's content as
            // read.
            Assert.Equal("AQID", content[0].GetProperty("data").GetString());
        }
        if (file)
        {
            using var meta = JsonDocument.Parse(content[^1].GetProperty("text").GetString()!);
            Assert.Equal(path, meta.RootElement.GetProperty("filePath").GetString());
            Assert.Equal(path, result.GetProperty("structuredContent").GetProperty("filePath").GetString());
        }
        // The temp file survives only when a file is returned; image-only mode removes it.
        Assert.Equal(file, File.Exists(path));
        Assert.Equal(returnMode, fake.Calls[0].Args.GetProperty("returnMode").GetString());
        File.Delete(path);
    }

    [Fact]
    public async Task Screenshot_forwards_jpeg_as_jpg_and_passes_a_failure_through_as_text()
    {
        var fake = new FakeTalsavan { Reply = """{"ok":false,"result":null,"error":{"code":"viewport_capture_failed","message":"x"}}""" };
        var reply = await Bridge.Call(fake, "ixrevo_viewport_screenshot_capture", """{"format":"jpeg","maxWidth":640}""");

        Assert.Equal(fake.Reply, Bridge.Text(reply));
        var call = Assert.Single(fake.Calls);
        Assert.Equal("viewport_screenshot_capture", call.Cmd);
        // jpeg goes out as jpg and returnMode defaults to image. The compact comparison also fixes
        // the key order.
        Assert.Equal("""{"maxWidth":640,"format":"jpg","returnMode":"image"}""", Bridge.Json(call.Args));
    }

    // ---------------- context_get ----------------

    [Fact]
    public async Task Context_get_adds_chapter_metadata_global_concepts_and_the_resolved_pid()
    {
        var fake = new FakeTalsavan
        {
            Reply = """{"ok":true,"result":{"chapters":[{"typeId":9},{"typeId":2}],"activeChapter":{"typeId":1},"pid":1}}""",
        };
        var reply = await Bridge.Call(fake, "ixrevo_context_get", """{"chaptersScope":"all","buildingSections":["levels","summary","levels"]}""");
        using var doc = JsonDocument.Parse(Bridge.Text(reply));
        var result = doc.RootElement.GetProperty("result");

        var known = result.GetProperty("chapters")[0];
        // typeId 9 maps to code HS4 with its chapter skill path, while the unknown typeId 2 gets
        // empty strings. Only the active chapter carries requiredConcepts and isNetwork.
        Assert.Equal("HS4", known.GetProperty("code").GetString());
        Assert.Equal("chapters/hs4-fontaneria.md", known.GetProperty("skillPath").GetString());
        Assert.False(known.TryGetProperty("requiredConcepts", out _));
        var unknown = result.GetProperty("chapters")[1];
        Assert.Equal("", unknown.GetProperty("code").GetString());
        Assert.Equal("", unknown.GetProperty("skillPath").GetString());

        var active = result.GetProperty("activeChapter");
        Assert.Equal("HE1", active.GetProperty("code").GetString());
        Assert.Equal("""["concepts/building-analysis-model.md"]""", Bridge.Json(active.GetProperty("requiredConcepts")));
        Assert.False(active.GetProperty("isNetwork").GetBoolean());
        Assert.Equal("""["concepts/viewport-state.md"]""", Bridge.Json(result.GetProperty("globalConcepts")));
        // The pid is the one the client resolved, 4242 from FakeTalsavan when no pid is given, not
        // the 1 in IxreVo's reply.
        Assert.Equal(4242, result.GetProperty("pid").GetInt32());

        var call = Assert.Single(fake.Calls);
        Assert.Equal("context_get", call.Cmd);
        // The duplicate levels entry is dropped before sending, and first-seen order is kept.
        Assert.Equal("""{"chaptersScope":"all","buildingSections":["levels","summary"]}""", Bridge.Json(call.Args));
    }

    /// <summary>
    /// activeChapterSections items are checked case-sensitively, so Base is refused while base in
    /// the same list is accepted.
    /// </summary>
    [Theory]
    [InlineData("""{"chaptersScope":"some"}""", "invalid chaptersScope")]
    [InlineData("""{"includeSelection":"true"}""", "includeSelection must be boolean")]
    [InlineData("""{"activeChapterSections":["base","Base"]}""", "invalid activeChapterSections item: Base")]
    public async Task Context_get_refuses_bad_options(string args, string detail)
    {
        await Bridge.Invalid("ixrevo_context_get", args, detail);
    }
}
