/*
 * Checks the project, building and floor tools: how the caller's JSON is turned into the payload
 * sent to the backend, and which arguments are refused before sending. Forwarding rows compare
 * exact payload text through Bridge.Forwarded, and rejection tests expect Bridge.Invalid to
 * produce a specific detail. Building_get and building_set each get their own rejection theory
 * because they take only one tool name.
 */
namespace ElvoLio.Tests;

public class ProjectTests
{
    /// <summary>
    /// project_get forwards nothing, so pid is dropped. building_get fills the flags that were not
    /// given with false. building_set sends null for every section that was not given.
    /// building_floors_get keeps duplicate ids, trims mode and caps maxItems 9000 at 5000.
    /// building_floors_create trims setCurrent and raises maxItems 0 to 1. floors_set and
    /// floors_delete fill options with dryRun false, failFast true and maxItems 500 unless they are
    /// given.
    /// </summary>
    [Theory]
    [InlineData("ixrevo_project_get", """{"pid":7}""", "project_get", "{}")]
    [InlineData("ixrevo_building_get", """{"includeViewState":true,"currentViewCoordinates":"ifcLinked"}""", "building_get",
        """{"includeSolarDateTime":false,"includeViewState":true,"includeCurrentView":false,"currentViewCoordinates":"ifcLinked","includeClippingBox":false}""")]
    [InlineData("ixrevo_building_set", """{"northOrientationDeg":-90,"solarDateTime":"2026-06-21T12:00:00","options":{"dryRun":true}}""", "building_set",
        """{"northOrientationDeg":-90,"baseElevation":null,"solarDateTime":"2026-06-21T12:00:00","viewState":null,"currentView":null,"clippingBox":null,"options":{"dryRun":true}}""")]
    [InlineData("ixrevo_building_floors_get", """{"floorIds":[2,2,5],"mode":" summary ","maxItems":9000}""", "building_floors_get",
        """{"floorIds":[2,2,5],"mode":"summary","onlyExistingElements":false,"maxItems":5000}""")]
    [InlineData("ixrevo_building_floors_create",
        """{"floors":[{"name":"P0","elevation":0,"height":3},{"name":"P1","elevation":3,"height":2.8,"underlay":{"action":"link","filePath":"/d/p1.dwg"}}],"setCurrent":" last ","options":{"dryRun":true,"failFast":false,"maxItems":0}}""",
        "building_floors_create",
        """{"floors":[{"name":"P0","elevation":0,"height":3},{"name":"P1","elevation":3,"height":2.8,"underlay":{"action":"link","filePath":"/d/p1.dwg"}}],"setCurrent":"last","options":{"dryRun":true,"failFast":false,"maxItems":1}}""")]
    [InlineData("ixrevo_building_floors_set", """{"table":{"currentFloorId":3,"useScaling":true},"floors":[{"id":2,"name":"P1","alwaysVisible":false}]}""", "building_floors_set",
        """{"table":{"currentFloorId":3,"useScaling":true},"floors":[{"id":2,"name":"P1","alwaysVisible":false}],"options":{"dryRun":false,"failFast":true,"maxItems":500}}""")]
    [InlineData("ixrevo_building_floors_delete", """{"floorIds":[4,4],"deleteContainedElements":false,"options":{"failFast":false}}""", "building_floors_delete",
        """{"floorIds":[4,4],"deleteContainedElements":false,"options":{"dryRun":false,"failFast":false,"maxItems":500}}""")]
    public async Task Project_tools_forward_the_built_arguments(string tool, string args, string cmd, string sent)
    {
        // Defaults appear in the expected text, so a changed default or a change in key order
        // breaks a row.
        Assert.Equal(sent, Bridge.Json(await Bridge.Forwarded(tool, args, cmd)));
    }

    /// <summary>
    /// Options must be real booleans, and the coordinates enum is case-sensitive. Unknown keys are
    /// refused here rather than dropped.
    /// </summary>
    [Theory]
    [InlineData("""{"includeViewState":"true"}""", "includeViewState must be boolean")]
    [InlineData("""{"currentViewCoordinates":"IfcLinked"}""", "currentViewCoordinates must be one of: ixrevo, ifcLinked")]
    [InlineData("""{"includeSelection":true}""", "arguments contains unsupported property: includeSelection")]
    public async Task Building_get_checks_its_options(string args, string detail)
    {
        // Each row gives only the arguments and the expected detail, because the tool is fixed.
        await Bridge.Invalid("ixrevo_building_get", args, detail);
    }

    /// <summary>
    /// The rows cover each section of building_set. Options alone are not a change. 1e400 overflows
    /// a double and so counts as non-finite. The clipping box must be strictly lower on every axis,
    /// so z 5 against z 5 fails. Flags stop at 2147483647, so one more is refused. Camera and
    /// parallel view selectors cannot be combined. A colour may give rgb or colorref, but not both
    /// and not neither.
    /// </summary>
    [Theory]
    [InlineData("""{"options":{"dryRun":true}}""", "arguments must contain northOrientationDeg")]
    [InlineData("""{"north":1}""", "arguments contains unsupported property: north")]
    [InlineData("""{"baseElevation":"3"}""", "baseElevation must be a finite number")]
    [InlineData("""{"northOrientationDeg":0,"options":{"dryRun":1}}""", "options.dryRun must be boolean")]
    [InlineData("""{"solarDateTime":" "}""", "solarDateTime must be non-empty string")]
    [InlineData("""{"solarDateTime":{"day":1,"month":2,"year":2026,"hour":12,"minute":0}}""", "solarDateTime.second must be integer")]
    [InlineData("""{"solarDateTime":{"localSolarDateTime":"x","tz":1}}""", "solarDateTime contains unsupported property: tz")]
    [InlineData("""{"viewState":{"showGrid":"yes"}}""", "viewState.showGrid must be boolean")]
    [InlineData("""{"viewState":{"renderStyle":"Normal"}}""", "viewState.renderStyle must be one of: normal, edgesOnly, visibleEdgesOnly")]
    [InlineData("""{"viewState":{"ifc":{"walls":1}}}""", "viewState.ifc.walls must be boolean")]
    [InlineData("""{"currentView":{"projectionMode":"parallel","camera":{}}}""", "currentView.camera conflicts with another currentView mode selector")]
    [InlineData("""{"currentView":{"mode":-1}}""", "currentView.mode must be 0 (camera) or 1 (parallel)")]
    [InlineData("""{"currentView":{"parallel":{"target":[0,0]}}}""", "currentView.parallel.target must be an array of 3 numbers")]
    [InlineData("""{"currentView":{"camera":{"position":[0,0,1e400]}}}""", "currentView.camera.position must be an array of 3 finite numbers")]
    [InlineData("""{"clippingBox":{"min":[0,0,0],"max":null}}""", "clippingBox.min and clippingBox.max must be provided together")]
    [InlineData("""{"clippingBox":{"min":[0,0,5],"max":[1,1,5]}}""", "clippingBox.min must be lower than clippingBox.max in every axis")]
    [InlineData("""{"clippingBox":{"display":{"gripSize":"huge"}}}""", "clippingBox.display.gripSize must be one of: small, medium, large")]
    [InlineData("""{"clippingBox":{"sectionColor":{"rgb":[255,0,0],"colorref":16711680}}}""", "clippingBox.sectionColor.rgb conflicts with clippingBox.sectionColor.colorref")]
    [InlineData("""{"clippingBox":{"sectionColor":{"rgb":null}}}""", "clippingBox.sectionColor must contain rgb or colorref")]
    [InlineData("""{"clippingBox":{"flags":2147483648}}""", "clippingBox.flags must be integer between 0 and 2147483647")]
    public async Task Building_set_checks_every_change_before_sending(string args, string detail)
    {
        // The test name states that every change is validated before anything is sent. The rows
        // show each bad value producing its own detail.
        await Bridge.Invalid("ixrevo_building_set", args, detail);
    }

    /// <summary>
    /// Floor ids must be positive, so 0 and -2 are refused, with the index in the message. A height
    /// must be above 0. Underlay filePath is required for import and refused for clear. floors_set
    /// needs floors or table, each with at least one writable field, and table sort is refused as
    /// read-only. Null is refused wherever a string or boolean is expected.
    /// </summary>
    [Theory]
    [InlineData("ixrevo_building_floors_get", """{"floorIds":[0]}""", "floorIds[0] must be a positive integer")]
    [InlineData("ixrevo_building_floors_get", """{"maxItems":"10"}""", "maxItems must be an integer")]
    [InlineData("ixrevo_building_floors_get", """{"mode":"Full"}""", "mode must be one of: summary, full")]
    [InlineData("ixrevo_building_floors_create", """{"floors":[]}""", "floors must be non-empty array")]
    [InlineData("ixrevo_building_floors_create", """{"floors":[{"name":"P0","elevation":0,"height":0}]}""", "floors[0].height must be > 0")]
    [InlineData("ixrevo_building_floors_create", """{"floors":[{"name":"P0","elevation":0,"height":3}],"setCurrent":null}""", "setCurrent must be a string")]
    [InlineData("ixrevo_building_floors_create", """{"floors":[{"name":"P0","elevation":0,"height":3}],"options":{"maxItems":2.5}}""", "options.maxItems must be an integer")]
    [InlineData("ixrevo_building_floors_create", """{"floors":[{"name":"P0","elevation":0,"height":3,"underlay":{"action":"import"}}]}""", "floors[0].underlay.filePath must be a string")]
    [InlineData("ixrevo_building_floors_create", """{"floors":[{"name":"P0","elevation":0,"height":3,"underlay":{"action":"clear","filePath":""}}]}""", "floors[0].underlay.filePath is only valid for import/link")]
    [InlineData("ixrevo_building_floors_set", """{}""", "arguments must contain floors and/or table")]
    [InlineData("ixrevo_building_floors_set", """{"table":{"sort":"name"}}""", "table sorting is read-only for now")]
    [InlineData("ixrevo_building_floors_set", """{"table":{}}""", "table must contain at least one writable property")]
    [InlineData("ixrevo_building_floors_set", """{"floors":[{"id":1,"underlay":null}]}""", "floors[0] must contain at least one writable field")]
    [InlineData("ixrevo_building_floors_set", """{"floors":[{"id":1,"underlay":{"action":"move"}}]}""", "floors[0].underlay.action must be one of: import, link, clear")]
    [InlineData("ixrevo_building_floors_set", """{"floors":[{"id":1,"underlay":{"action":"link","filePath":"a.dwg","replaceExisting":null}}]}""", "floors[0].underlay.replaceExisting must be boolean")]
    [InlineData("ixrevo_building_floors_delete", """{"floorIds":[1,-2]}""", "floorIds[1] must be a positive integer")]
    [InlineData("ixrevo_building_floors_delete", """{"floorIds":[1],"deleteContainedElements":null}""", "deleteContainedElements must be boolean")]
    public async Task Floor_tools_check_their_arguments(string tool, string args, string detail)
    {
        // The third column is the exact detail text that the rejection must carry.
        await Bridge.Invalid(tool, args, detail);
    }
}
