/*
 * Table-driven tests for the seven element create tools. The first theory sends a valid two-item
 * batch and compares the exact compact JSON that goes over IPC, so key order, trimming, dropped
 * fields and added defaults all count. The second theory sends one flaw at a time and expects a
 * -32602 reply whose detail starts with the given text, with nothing sent. Error details name the
 * offending field by its path, such as walls[0].geometry.height.
 */
namespace ElvoLio.Tests;

/// <summary>The element create tools, two items each.</summary>
public class CreateTests
{
    /// <summary>
    /// The expected JSON shows the rewriting. Geometry (container for logicals) moves ahead of name
    /// and ifcGuid, except for objects, which keep their order. Null, empty or blank name and
    /// ifcGuid values are dropped, as is the unknown extra field. options.failFast is added as true
    /// unless given, and placed before other options such as splitOnDraw. Properties and pid pass
    /// through. Trimming differs by tool: flow segments, objects and logicals trim, spaces keep '
    /// Room 1' as sent, and a parentHandle of $00 goes out as $0.
    /// </summary>
    [Theory]
    [InlineData("ixrevo_elements_spaces_create",
        """{"spaces":[{"name":" Room 1","ifcGuid":"0123456789abcdefABCD_$","geometry":{"points2D":[0,0,4,0,4,3],"elevation":0,"height":3}},{"name":null,"geometry":{"points2D":[4,0,8,0,8,3],"elevation":-1,"height":3},"properties":{"use":"office"}}],"options":{"failFast":false}}""",
        "elements_spaces_create",
        """{"spaces":[{"geometry":{"points2D":[0,0,4,0,4,3],"elevation":0,"height":3},"name":" Room 1","ifcGuid":"0123456789abcdefABCD_$"},{"geometry":{"points2D":[4,0,8,0,8,3],"elevation":-1,"height":3},"properties":{"use":"office"}}],"options":{"failFast":false}}""")]
    [InlineData("ixrevo_elements_standard_walls_create",
        """{"walls":[{"name":"W1","geometry":{"points2D":[0,0,4,0],"elevation":0,"height":3}},{"name":"","ifcGuid":"  ","geometry":{"points2D":[4,0,4,3],"elevation":0,"height":3}}]}""",
        "elements_standard_walls_create",
        """{"walls":[{"geometry":{"points2D":[0,0,4,0],"elevation":0,"height":3},"name":"W1"},{"geometry":{"points2D":[4,0,4,3],"elevation":0,"height":3}}],"options":{"failFast":true}}""")]
    [InlineData("ixrevo_elements_standard_wall_openings_create",
        """{"openings":[{"openingType":"door","name":"D1","geometry":{"hostWallHandle":10,"startOffset":0.5,"openingLength":0.9,"baseOffset":0,"height":2.1}},{"openingType":"window","geometry":{"hostWallHandle":11,"startOffset":-1,"openingLength":1.2,"baseOffset":0.9,"height":1.1},"extra":1}]}""",
        "elements_standard_wall_openings_create",
        """{"openings":[{"openingType":"door","geometry":{"hostWallHandle":10,"startOffset":0.5,"openingLength":0.9,"baseOffset":0,"height":2.1},"name":"D1"},{"openingType":"window","geometry":{"hostWallHandle":11,"startOffset":-1,"openingLength":1.2,"baseOffset":0.9,"height":1.1}}],"options":{"failFast":true}}""")]
    [InlineData("ixrevo_elements_surfaces_create",
        """{"surfaceElements":[{"type":"slab","name":"S1","geometry":{"points3D":[0,0,0,4,0,0,4,3,0]}},{"type":"roof","geometry":{"points3D":[0,0,3,4,0,3,4,3,3,0,3,3],"openings":[{"points3D":[1,1,3,2,1,3,2,2,3]}]}}]}""",
        "elements_surfaces_create",
        """{"surfaceElements":[{"type":"slab","geometry":{"points3D":[0,0,0,4,0,0,4,3,0]},"name":"S1"},{"type":"roof","geometry":{"points3D":[0,0,3,4,0,3,4,3,3,0,3,3],"openings":[{"points3D":[1,1,3,2,1,3,2,2,3]}]}}],"options":{"failFast":true}}""")]
    [InlineData("ixrevo_elements_flow_segments_create",
        """{"flowSegments":[{"name":" P1 ","ifcGuid":" 0123456789abcdefABCD_$ ","geometry":[0,0,0,1,0,0]},{"ifcGuid":null,"geometry":[1,0,0,1,1,0],"properties":{"d":20}}],"options":{"splitOnDraw":true}}""",
        "elements_flow_segments_create",
        """{"flowSegments":[{"geometry":[0,0,0,1,0,0],"name":"P1","ifcGuid":"0123456789abcdefABCD_$"},{"geometry":[1,0,0,1,1,0],"properties":{"d":20}}],"options":{"failFast":true,"splitOnDraw":true}}""")]
    [InlineData("ixrevo_elements_objects_create",
        """{"objects":[{"name":" V1 ","ifcGuid":" abc ","geometry":{"typeObjectId":12,"connectorIndex":0,"insert":[1,2,0],"orientation":{"mode":"ypr","yawDeg":90}}},{"geometry":{"typeObjectId":13,"connectorIndex":1,"insert":[2,2,0],"orientation":{"mode":"twoAxis","primary":{"axis":"X","dir":[1,0,0]},"secondary":{"axis":"Z","dir":[0,0,1]}}}}],"pid":7}""",
        "elements_objects_create",
        """{"objects":[{"name":"V1","ifcGuid":"abc","geometry":{"typeObjectId":12,"connectorIndex":0,"insert":[1,2,0],"orientation":{"mode":"ypr","yawDeg":90}}},{"geometry":{"typeObjectId":13,"connectorIndex":1,"insert":[2,2,0],"orientation":{"mode":"twoAxis","primary":{"axis":"X","dir":[1,0,0]},"secondary":{"axis":"Z","dir":[0,0,1]}}}}],"options":{"failFast":true},"pid":7}""")]
    [InlineData("ixrevo_elements_logical_create",
        """{"logicals":[{"categoryId":3,"name":" Circuit ","container":{"scope":" chapter "}},{"categoryId":4,"container":{"hostHandle":55,"parentHandle":"$00"}}]}""",
        "elements_logical_create",
        """{"logicals":[{"categoryId":3,"container":{"scope":"chapter"},"name":"Circuit"},{"categoryId":4,"container":{"hostHandle":55,"parentHandle":"$0"}}],"options":{"failFast":true}}""")]
    public async Task Create_tools_forward_the_built_items_and_answer_as_content(string tool, string args, string cmd, string sent)
    {
        // Forwarded already asserts a single IPC command of the given name and that IxreVo's reply
        // came back as the text content. This line adds the exact-argument check, so one reordered
        // or extra key fails it.
        Assert.Equal(sent, Bridge.Json(await Bridge.Forwarded(tool, args, cmd)));
    }

    /// <summary>
    /// These are the smallest valid items for four tools. The name, properties and ifcGuid cases
    /// below splice one extra field after geometry, so only the field under test can fail. Each
    /// constant leaves its closing brace to the test string. Those cases show that ifcGuid must be
    /// a string of 22 characters from the allowed set: 20 characters, a hyphen or a number each
    /// fail.
    /// </summary>
    private const string Space = """{"geometry":{"points2D":[0,0,4,0,4,3],"elevation":0,"height":3}""";
    private const string Wall = """{"geometry":{"points2D":[0,0,4,0],"elevation":0,"height":3}""";
    private const string Surface = """{"type":"slab","geometry":{"points3D":[0,0,0,4,0,0,4,3,0]}""";
    private const string Segment = """{"geometry":[0,0,0,1,0,0]""";

    /// <summary>
    /// Geometry rules shown by these cases: spaces need an even count of at least 6 numbers, and a
    /// bad entry is named by its flat index, as in points2D[3]. Walls need exactly 4 numbers and a
    /// height above 0. Surfaces need at least 9 numbers in triples and one of five types.
    /// openingType is case-sensitive, openingLength must exceed 0 and hostWallHandle must be
    /// positive. A flow segment needs 6 numbers, and endpoints 0.0005 apart are refused. Objects
    /// need a 3-number insert, connectorIndex of at least 0, a case-sensitive mode, a non-zero
    /// align direction, distinct twoAxis axes and numeric ypr angles.
    /// </summary>
    [Theory]
    // geometry
    [InlineData("ixrevo_elements_spaces_create", """{"spaces":[{"geometry":{"points2D":[0,0,4,0],"elevation":0,"height":3}}]}""", "spaces[0].geometry.points2D must have >= 3 pairs [x,y]")]
    [InlineData("ixrevo_elements_spaces_create", """{"spaces":[{"geometry":{"points2D":[0,0,4,0,4,3,5],"elevation":0,"height":3}}]}""", "spaces[0].geometry.points2D must contain an even number of coordinates")]
    [InlineData("ixrevo_elements_spaces_create", """{"spaces":[{"geometry":{"points2D":[0,0,4,"0",4,3],"elevation":0,"height":3}}]}""", "spaces[0].geometry.points2D[3] must be number")]
    [InlineData("ixrevo_elements_spaces_create", """{"spaces":[{"geometry":{"points2D":[0,0,4,0,4,3],"elevation":"0","height":3}}]}""", "Missing/invalid spaces[0].geometry.elevation (number)")]
    [InlineData("ixrevo_elements_standard_walls_create", """{"walls":[{"geometry":{"points2D":[0,0,4,0],"elevation":0,"height":0}}]}""", "Missing/invalid walls[0].geometry.height (number > 0)")]
    [InlineData("ixrevo_elements_standard_walls_create", """{"walls":[{"geometry":{"points2D":[0,0,4],"elevation":0,"height":3}}]}""", "walls[0].geometry.points2D must contain exactly 4 numbers [x0,y0,x1,y1]")]
    [InlineData("ixrevo_elements_surfaces_create", """{"surfaceElements":[{"type":"slab","geometry":{"points3D":[0,0,0,4,0,0,4,3]}}]}""", "surfaceElements[0].geometry.points3D must have >= 9 numeric values")]
    [InlineData("ixrevo_elements_surfaces_create", """{"surfaceElements":[{"type":"slab","geometry":{"points3D":[0,0,0,4,0,0,4,3,0,1]}}]}""", "surfaceElements[0].geometry.points3D must contain triples")]
    [InlineData("ixrevo_elements_surfaces_create", """{"surfaceElements":[{"type":"wall","geometry":{"points3D":[0,0,0,4,0,0,4,3,0]}}]}""", "surfaceElements[0].type invalid (roof|slab|ground_slab|irregular_enclosure|shade)")]
    [InlineData("ixrevo_elements_standard_wall_openings_create", """{"openings":[{"openingType":"Door","geometry":{}}]}""", "Invalid openings[0].openingType (must be 'door' or 'window')")]
    [InlineData("ixrevo_elements_standard_wall_openings_create", """{"openings":[{"openingType":"door","geometry":{"hostWallHandle":1,"startOffset":0,"openingLength":0,"baseOffset":0,"height":2}}]}""", "Missing/invalid openings[0].geometry.openingLength (number > 0)")]
    [InlineData("ixrevo_elements_standard_wall_openings_create", """{"openings":[{"openingType":"door","geometry":{"hostWallHandle":0}}]}""", "Missing/invalid openings[0].geometry.hostWallHandle (positive integer)")]
    [InlineData("ixrevo_elements_flow_segments_create", """{"flowSegments":[{"geometry":[0,0,0,1,0]}]}""", "flowSegments[0].geometry must contain exactly 6 numbers")]
    [InlineData("ixrevo_elements_flow_segments_create", """{"flowSegments":[{"geometry":[0,0,0,0,0,0.0005]}]}""", "flowSegments[0]: geometry[0..2] and geometry[3..5] are too close (zero length)")]
    // objects: insertion and orientation modes
    [InlineData("ixrevo_elements_objects_create", """{"objects":[{"geometry":{"typeObjectId":1,"connectorIndex":0,"insert":[1,2],"orientation":{"mode":"ypr"}}}]}""", "objects[0].geometry.insert: must contain exactly 3 numbers")]
    [InlineData("ixrevo_elements_objects_create", """{"objects":[{"geometry":{"typeObjectId":1,"connectorIndex":-1,"insert":[1,2,3],"orientation":{"mode":"ypr"}}}]}""", "Missing/invalid objects[0].geometry.connectorIndex (>=0 integer)")]
    [InlineData("ixrevo_elements_objects_create", """{"objects":[{"geometry":{"typeObjectId":1,"connectorIndex":0,"insert":[1,2,3],"orientation":{"mode":"YPR"}}}]}""", "objects[0].geometry.orientation: mode must be 'align'|'twoAxis'|'ypr'")]
    [InlineData("ixrevo_elements_objects_create", """{"objects":[{"geometry":{"typeObjectId":1,"connectorIndex":0,"insert":[1,2,3],"orientation":{"mode":"align","direction":[0,0,0]}}}]}""", "objects[0].geometry.orientation: align.direction must be non-zero vec3")]
    [InlineData("ixrevo_elements_objects_create", """{"objects":[{"geometry":{"typeObjectId":1,"connectorIndex":0,"insert":[1,2,3],"orientation":{"mode":"twoAxis","primary":{"axis":"X","dir":[1,0,0]},"secondary":{"axis":"X","dir":[0,1,0]}}}}]}""", "objects[0].geometry.orientation: twoAxis axes must be different")]
    [InlineData("ixrevo_elements_objects_create", """{"objects":[{"geometry":{"typeObjectId":1,"connectorIndex":0,"insert":[1,2,3],"orientation":{"mode":"ypr","yawDeg":"90"}}}]}""", "objects[0].geometry.orientation: ypr.yawDeg must be number")]
    // logical containers
    [InlineData("ixrevo_elements_logical_create", """{"logicals":[{"categoryId":1,"container":{"scope":"chapter","hostHandle":2}}]}""", "logicals[0].container must contain exactly one of hostHandle or scope")]
    [InlineData("ixrevo_elements_logical_create", """{"logicals":[{"categoryId":1,"container":{"scope":"project"}}]}""", "logicals[0].container.scope must be \"chapter\"")]
    [InlineData("ixrevo_elements_logical_create", """{"logicals":[{"categoryId":1,"container":{"scope":"chapter","parentHandle":"$0"}}]}""", "logicals[0].container.parentHandle cannot reference itself")]
    [InlineData("ixrevo_elements_logical_create", """{"logicals":[{"categoryId":1,"container":{"scope":"chapter","parentHandle":"$2"}}]}""", "logicals[0].container.parentHandle batch reference out of range")]
    [InlineData("ixrevo_elements_logical_create", """{"logicals":[{"categoryId":1,"container":{"scope":"chapter","parentHandle":"$1"}},{"categoryId":1,"container":{"scope":"chapter","parentHandle":"$0"}}]}""", "logicals contains a cycle in container.parentHandle batch references")]
    [InlineData("ixrevo_elements_logical_create", """{"logicals":[],"chapterId":null}""", "chapterId is not accepted by elements_logical_create")]
    // name and ifcGuid readings
    [InlineData("ixrevo_elements_standard_walls_create", """{"walls":[""" + Wall + ""","name":5}]}""", "walls[0].name must be a string")]
    [InlineData("ixrevo_elements_standard_walls_create", """{"walls":[""" + Wall + ""","properties":[]}]}""", "walls[0].properties must be object")]
    [InlineData("ixrevo_elements_spaces_create", """{"spaces":[""" + Space + ""","ifcGuid":"0123456789abcdefABCD"}]}""", "spaces[0].ifcGuid must be a 22-character IFC GUID")]
    [InlineData("ixrevo_elements_surfaces_create", """{"surfaceElements":[""" + Surface + ""","ifcGuid":"0123456789abcdefABCD-$"}]}""", "surfaceElements[0].ifcGuid must be a 22-character IFC GUID")]
    [InlineData("ixrevo_elements_surfaces_create", """{"surfaceElements":[""" + Surface + ""","ifcGuid":7}]}""", "surfaceElements[0].ifcGuid must be a string")]
    [InlineData("ixrevo_elements_flow_segments_create", """{"flowSegments":[""" + Segment + ""","name":null}]}""", "flowSegments[0].name must be a string")]
    [InlineData("ixrevo_elements_logical_create", """{"logicals":[{"categoryId":1,"name":"  ","container":{"scope":"chapter"}}]}""", "logicals[0].name must be a non-empty string")]
    [InlineData("ixrevo_elements_objects_create", """{"objects":[{"name":["V"]}]}""", "objects[0].name must be a string")]
    public async Task Create_tools_check_their_arguments(string tool, string args, string detail)
    {
        // Logical containers take exactly one of hostHandle or scope, and scope only as chapter. A
        // parentHandle $n names item n of the same batch: it must be another item, must be in
        // range and must not form a cycle, so item 0 pointing at $1 and item 1 at $0 is refused.
        // chapterId is refused even as null. Readings differ by tool: a null name passes for
        // spaces but not for flow segments, an empty wall name is dropped but a blank logical name
        // fails, and an objects item fails on its name before any geometry check.
        await Bridge.Invalid(tool, args, detail);
    }
}
