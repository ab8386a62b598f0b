/*
 * Checks the element tools: the listing, grouping, reading, writing, relating, locating, deleting
 * and transform commands. Forwarding rows compare the exact payload built from the caller's JSON,
 * and rejection rows require an exact error detail. Two schema tests read the advertised input
 * schemas, and a final test reads the help text for elements_set. All calls go through Bridge
 * helpers, with a FakeTalsavan standing in for the backend.
 */
using System.Text.Json;

namespace ElvoLio.Tests;

/// <summary>Element read/write tools and the translate, rotate and mirror transforms.</summary>
public class ElementsTests
{
    /// <summary>
    /// The rows pin how arguments are filtered. In elements_list, a level is dropped when scope is
    /// category. In elements_group, the scope is trimmed and listId is dropped. In elements_get,
    /// non-integer and negative handles are removed, so [5,"x",-1,7] becomes [5,7], and maxItems 0
    /// becomes 1 while chapterId 0 is kept. In elements_set, entries with handle 0 and bare numbers
    /// are removed. In elements_rotate, " FREE " becomes "free", and count 5 becomes 1 because copy
    /// is false.
    /// </summary>
    [Theory]
    [InlineData("ixrevo_elements_list", """{"scope":"category","categoryId":12,"level":"P1","chapterId":3}""", "elements_list",
        """{"scope":"category","chapterId":3,"categoryId":12}""")]
    [InlineData("ixrevo_elements_group", """{"scope":" level ","level":"P1","groupBy":"space","listId":4}""", "elements_group",
        """{"scope":"level","groupBy":"space","level":"P1"}""")]
    [InlineData("ixrevo_elements_get", """{"handles":[5,"x",-1,7],"mode":"properties","chapterId":0,"maxItems":0}""", "elements_get",
        """{"chapterId":0,"handles":[5,7],"mode":"properties","maxItems":1}""")]
    [InlineData("ixrevo_elements_set", """{"elements":[{"handle":5,"properties":{"a":1}},{"handle":0},3],"mode":"properties","failFast":true}""", "elements_set",
        """{"chapterId":null,"mode":"properties","maxItems":500,"failFast":true,"dryRun":false,"elements":[{"handle":5,"properties":{"a":1}}]}""")]
    [InlineData("ixrevo_elements_relate", """{"relations":[{"handle":5,"set":{"host":7,"children":[8,9],"parent":null},"x":1}]}""", "elements_relate",
        """{"relations":[{"handle":5,"set":{"host":7,"children":[8,9],"parent":null}}],"options":{"failFast":true}}""")]
    [InlineData("ixrevo_elements_locate", """{"handles":[5],"select":true,"view":"frame"}""", "elements_locate",
        """{"chapterId":null,"handles":[5],"select":true,"view":"frame","visibility":"unchanged","clearSelection":false}""")]
    [InlineData("ixrevo_elements_delete", """{"handles":[5,5]}""", "elements_delete", """{"handles":[5,5]}""")]
    [InlineData("ixrevo_elements_translate", """{"handles":[5],"delta":[1,0,0.5],"copy":true,"count":3}""", "elements_translate",
        """{"handles":[5],"delta":[1,0,0.5],"copy":true,"count":3}""")]
    [InlineData("ixrevo_elements_rotate", """{"handles":[5],"mode":" FREE ","origin":[0,0,0],"angleDeg":90,"axis":[1,1,0],"count":5}""", "elements_rotate",
        """{"handles":[5],"mode":"free","origin":[0,0,0],"angleDeg":90,"copy":false,"count":1,"axis":[1,1,0]}""")]
    [InlineData("ixrevo_elements_mirror", """{"handles":[5],"mode":"free","origin":[1,2,3],"normal":[0,0,2],"copy":true}""", "elements_mirror",
        """{"handles":[5],"mode":"free","origin":[1,2,3],"copy":true,"normal":[0,0,2]}""")]
    // Rules that shape what is sent: no chapterId is not forwarded, a move sends count 1, the
    // mirror normal is only sent in free mode.
    [InlineData("ixrevo_elements_list", """{"scope":"all"}""", "elements_list", """{"scope":"all"}""")]
    [InlineData("ixrevo_elements_translate", """{"handles":[1],"delta":[0,0,1],"count":4}""", "elements_translate",
        """{"handles":[1],"delta":[0,0,1],"copy":false,"count":1}""")]
    [InlineData("ixrevo_elements_mirror", """{"handles":[1],"mode":"z","origin":[0,0,0],"normal":[0,0,0]}""", "elements_mirror",
        """{"handles":[1],"mode":"z","origin":[0,0,0],"copy":false}""")]
    public async Task Element_tools_forward_the_built_arguments(string tool, string args, string cmd, string sent)
    {
        // Key order and defaults such as chapterId null, dryRun false and visibility "unchanged"
        // are part of the expected text.
        Assert.Equal(sent, Bridge.Json(await Bridge.Forwarded(tool, args, cmd)));
    }

    /// <summary>
    /// Each scope needs its own companion, and a zero or blank companion counts as missing, as with
    /// categoryId 0 or space " ". For elements_locate, handles are filtered before the check, so
    /// ["x"] leaves none. For mirror, a normal of length 1e-13 is still treated as zero. Enum and
    /// mode checks are case-sensitive, so "All", "X" and " Frame" are refused.
    /// </summary>
    [Theory]
    [InlineData("ixrevo_elements_list", """{"scope":"level","level":3}""", "level is required when scope='level'")]
    [InlineData("ixrevo_elements_list", """{"scope":"space","space":" "}""", "space is required when scope='space'")]
    [InlineData("ixrevo_elements_list", """{"scope":"category","categoryId":0}""", "categoryId is required when scope='category'")]
    [InlineData("ixrevo_elements_list", """{"scope":"detail","detailId":0}""", "detailId is required when scope='detail'")]
    [InlineData("ixrevo_elements_list", """{"scope":"list"}""", "listId is required when scope='list'")]
    [InlineData("ixrevo_elements_list", """{"scope":"All"}""", "scope must be one of: all, selection, level, space, category, detail, list")]
    [InlineData("ixrevo_elements_list", """{"scope":"all","chapterId":"3"}""", "chapterId must be an integer")]
    [InlineData("ixrevo_elements_group", """{"scope":"category","categoryId":-1}""", "categoryId must be an unsigned integer")]
    [InlineData("ixrevo_elements_group", """{"scope":"list","listId":0}""", "listId is required when scope='list'")]
    [InlineData("ixrevo_elements_group", """{"groupBy":"name"}""", "groupBy must be one of: category, level, space")]
    [InlineData("ixrevo_elements_get", """{"handles":[1],"chapterId":1.5}""", "chapterId must be an integer")]
    [InlineData("ixrevo_elements_get", """{"handles":[1],"mode":"ids"}""", "mode must be one of: id, summary")]
    [InlineData("ixrevo_elements_set", """{"elements":[],"maxItems":"5"}""", "maxItems must be an integer")]
    [InlineData("ixrevo_elements_set", """{"elements":[],"dryRun":"no"}""", "dryRun must be boolean")]
    [InlineData("ixrevo_elements_relate", """{"relations":[{"handle":1,"set":{}}],"chapterId":0}""", "chapterId is not accepted by elements_relate")]
    [InlineData("ixrevo_elements_relate", """{"relations":[{"handle":1,"set":{"host":[2,0]}}]}""", "relations[0].set.host must be positive integer, null or array of positive integers")]
    [InlineData("ixrevo_elements_locate", """{"handles":[1],"visibility":"isolate","chapterId":3}""", "visibility=isolate only works with the current chapter")]
    [InlineData("ixrevo_elements_locate", """{"handles":["x"],"select":true}""", "handles is required unless clearSelection=true or visibility=showAll")]
    [InlineData("ixrevo_elements_locate", """{"clearSelection":true,"view":" Frame"}""", "view must be one of: none, frame, zoom")]
    [InlineData("ixrevo_elements_delete", """{"handles":[1.5]}""", "handles must contain only integers")]
    [InlineData("ixrevo_elements_translate", """{"handles":[1],"delta":[1,2]}""", "delta must be [number, number, number]")]
    [InlineData("ixrevo_elements_translate", """{"handles":[1],"delta":[1,2,3],"copy":true,"count":0}""", "count must be >= 1")]
    [InlineData("ixrevo_elements_rotate", """{"handles":[1],"mode":"z","origin":[0,0,0,0],"angleDeg":1}""", "origin must be [x:number,y:number,z:number]")]
    [InlineData("ixrevo_elements_rotate", """{"handles":[1],"mode":"free","origin":[0,0,0],"angleDeg":1,"axis":[0,0,0]}""", "axis must be non-zero for free mode")]
    [InlineData("ixrevo_elements_rotate", """{"handles":[1],"mode":"z","origin":[0,0,0]}""", "Missing angleDeg (number)")]
    [InlineData("ixrevo_elements_mirror", """{"handles":[1],"mode":"X","origin":[0,0,0]}""", "mode must be x, y, z or free")]
    [InlineData("ixrevo_elements_mirror", """{"handles":[1],"mode":"free","origin":["a",0,0]}""", "origin must be [number, number, number]")]
    [InlineData("ixrevo_elements_mirror", """{"handles":[1],"mode":"free","origin":[0,0,0],"normal":[0,0,1e-13]}""", "normal must be non-zero")]
    public async Task Element_tools_check_their_arguments(string tool, string args, string detail)
    {
        // The third column is the exact detail text that the rejection must carry.
        await Bridge.Invalid(tool, args, detail);
    }

    [Theory]
    [InlineData("ixrevo_elements_list")]
    [InlineData("ixrevo_elements_group")]
    public async Task Scope_schema_ties_each_scope_to_its_companion(string tool)
    {
        // ListedSchemas maps each tool name to its advertised input schema.
        var schema = (await Bridge.ListedSchemas())[tool];
        var props = schema.GetProperty("properties");

        // The top-level scope enum must list all seven scopes in this order.
        Assert.Equal("""["all","selection","level","space","category","detail","list"]""", Bridge.Json(props.GetProperty("scope").GetProperty("enum")));
        // Each oneOf branch is keyed by its scope enum as JSON text and mapped to the first name
        // in its required list, or to null when the branch has no required list.
        var companions = schema.GetProperty("oneOf").EnumerateArray().ToDictionary(
            b => Bridge.Json(b.GetProperty("properties").GetProperty("scope").GetProperty("enum")),
            b => b.TryGetProperty("required", out var r) ? r[0].GetString() : null);
        // "all" and "selection" share one branch with no companion. Every other scope has its own
        // branch requiring exactly the companion field named here.
        Assert.Equal(new Dictionary<string, string?>
        {
            ["""["all","selection"]"""] = null,
            ["""["level"]"""] = "level",
            ["""["space"]"""] = "space",
            ["""["category"]"""] = "categoryId",
            ["""["detail"]"""] = "detailId",
            ["""["list"]"""] = "listId",
        }, companions);
        // Each companion named by a branch must also be declared as a property, so a branch cannot
        // require a field the schema never describes.
        foreach (var companion in companions.Values.OfType<string>())
            Assert.True(props.TryGetProperty(companion, out _), companion);
        // groupBy is advertised only by elements_group and must be absent from elements_list.
        Assert.Equal(tool == "ixrevo_elements_group", props.TryGetProperty("groupBy", out _));
    }

    [Fact]
    public async Task Translate_advertises_copy_and_count_defaults()
    {
        // These are the same defaults the forwarding rows show being sent when copy and count are
        // omitted: false and 1.
        var props = (await Bridge.ListedSchemas())["ixrevo_elements_translate"].GetProperty("properties");
        Assert.False(props.GetProperty("copy").GetProperty("default").GetBoolean());
        Assert.Equal(1, props.GetProperty("count").GetProperty("default").GetInt32());
    }

    [Fact]
    public async Task Elements_set_short_help_names_the_top_level_failFast_the_handler_reads()
    {
        // Help is answered by a call to the ixrevo_help tool with cmd elements_set, and the reply
        // text is searched.
        string text = Bridge.Text(await Bridge.Call(new FakeTalsavan(), "ixrevo_help", """{"cmd":"elements_set"}"""));
        // The help must present failFast as a top-level optional field, listed after the elements
        // array.
        Assert.Contains("], failFast?.", text);
        // The word options must not appear at all, so the help cannot point callers to an options
        // object for this command.
        Assert.DoesNotContain("options", text);
    }
}
