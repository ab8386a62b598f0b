/*
 * Exposes a read-only tool that returns building metadata. HandleToolAsync checks the JSON
 * arguments against a fixed set of optional flags, then passes them with the pid through
 * WrapTalsavanTextAsync to ctx.Talsavan.CallAsync, using the command name in IpcToolName. The
 * reply is wrapped unchanged as one text content item in a result tied to the request id.
 * GetToolSpec describes the same inputs as a schema under McpToolName, and HelpShort and HelpFull
 * hold the matching help text. The class keeps no state beyond constants, so its methods can be
 * called in any order.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Project;

internal static class BuildingGetTools
{
    /// <summary>
    /// Command name sent through ctx.Talsavan.CallAsync. It differs from McpToolName, which is the
    /// name published in the tool spec and the help text.
    /// </summary>
    public const string IpcToolName = "building_get";
    public const string McpToolName = "ixrevo_building_get";
    public const string McpToolTitle = "Get building info";
    public const string McpToolDesc =
        "[READ] Returns building metadata: base elevation, floor levels " +
        "(elevation, height), north orientation angle, and location data. " +
        "Essential before creating spaces — elevations must match defined " +
        "levels.";

    /// <summary>
    /// Every validation failure returns an already-completed task holding an invalid-params error,
    /// and no call is made. Only well-formed arguments reach WrapTalsavanTextAsync. Absent
    /// arguments skip all checks and send every option with its default.
    /// </summary>
    public static Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        // The pid is read before the arguments are checked. Here its value is not validated; the
        // name check below only admits it.
        int? pid = ToolCallContext.ExtractPid(arguments);
        // Defaults sent when an option is absent: all flags are false and the coordinates are
        // ixrevo.
        var includeSolarDateTime = false;
        var includeViewState = false;
        var includeCurrentView = false;
        var currentViewCoordinates = "ixrevo";
        var includeClippingBox = false;
        if (arguments.HasValue)
        {
            if (arguments.Value.ValueKind != JsonValueKind.Object)
                return Task.FromResult(JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object"));
            // Unknown names are rejected before any type check, so
            // {"includeViewState":"yes","extra":1} fails on extra, not on the string value. Only
            // the first unsupported property in the object's order is reported.
            foreach (var p in arguments.Value.EnumerateObject())
                if (p.Name is not ("pid" or "includeSolarDateTime" or "includeViewState" or "includeCurrentView" or "currentViewCoordinates" or "includeClippingBox"))
                    return Task.FromResult(JSonHelper.MakeErrorInvalidParams(idEl, $"arguments contains unsupported property: {p.Name}"));
            if (arguments.Value.TryGetProperty("includeSolarDateTime", out var includeSolarEl))
            {
                // Only JSON true or false passes, so a null, 1 or "true" is rejected and no
                // coercion happens.
                if (includeSolarEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return Task.FromResult(JSonHelper.MakeErrorInvalidParams(idEl, "includeSolarDateTime must be boolean"));
                includeSolarDateTime = includeSolarEl.GetBoolean();
            }
            if (arguments.Value.TryGetProperty("includeViewState", out var includeViewEl))
            {
                if (includeViewEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return Task.FromResult(JSonHelper.MakeErrorInvalidParams(idEl, "includeViewState must be boolean"));
                includeViewState = includeViewEl.GetBoolean();
            }
            if (arguments.Value.TryGetProperty("includeCurrentView", out var includeCurrentViewEl))
            {
                if (includeCurrentViewEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return Task.FromResult(JSonHelper.MakeErrorInvalidParams(idEl, "includeCurrentView must be boolean"));
                includeCurrentView = includeCurrentViewEl.GetBoolean();
            }
            if (arguments.Value.TryGetProperty("includeClippingBox", out var includeClippingBoxEl))
            {
                if (includeClippingBoxEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return Task.FromResult(JSonHelper.MakeErrorInvalidParams(idEl, "includeClippingBox must be boolean"));
                includeClippingBox = includeClippingBoxEl.GetBoolean();
            }
            // An explicit JSON null for currentViewCoordinates is treated like an absent property
            // and keeps the "ixrevo" default, unlike the boolean options, where null is
            // rejected.
            if (arguments.Value.TryGetProperty("currentViewCoordinates", out var currentViewCoordinatesEl) &&
                currentViewCoordinatesEl.ValueKind != JsonValueKind.Null)
            {
                if (currentViewCoordinatesEl.ValueKind != JsonValueKind.String)
                    return Task.FromResult(JSonHelper.MakeErrorInvalidParams(idEl, "currentViewCoordinates must be string"));
                // A String-kind element yields a string here, and the empty fallback would fail
                // the check below anyway.
                currentViewCoordinates = currentViewCoordinatesEl.GetString() ?? "";
                // The match is exact and case-sensitive, so "IfcLinked" or "ixRevo" is rejected.
                if (currentViewCoordinates is not ("ixrevo" or "ifcLinked"))
                    return Task.FromResult(JSonHelper.MakeErrorInvalidParams(idEl, "currentViewCoordinates must be one of: ixrevo, ifcLinked"));
            }
        }
        // All five options are sent every time, defaults included, so the receiver gets the same
        // shape whatever the caller left out. The pid travels as its own parameter, not inside
        // this object.
        return WrapTalsavanTextAsync(idEl, ctx, pid, IpcToolName, new
        {
            includeSolarDateTime,
            includeViewState,
            includeCurrentView,
            currentViewCoordinates,
            includeClippingBox
        }, timeoutOverride: ctx.DefaultTimeoutMs);
    }

    /// <summary>
    /// Schema counterpart of the checks in HandleToolAsync. WithPid adds the pid property, and the
    /// listed values for currentViewCoordinates match those accepted at runtime. No default is
    /// declared for that property here; the handler supplies ixrevo.
    /// </summary>
    public static ToolSpec GetToolSpec() => ToolCommon.ReadOnlyTool(
        name: McpToolName,
        description: McpToolDesc,
        inputSchema: Schema.Obj(ToolCommon.WithPid(new()
        {
            ["includeSolarDateTime"] = Schema.Bool("Include local solar date/time used by the graphical/solar context.", @default: false),
            ["includeViewState"] = Schema.Bool("Include pan-chapter visualization state.", @default: false),
            ["includeCurrentView"] = Schema.Bool("Include active viewport camera/projection state.", @default: false),
            ["currentViewCoordinates"] = Schema.Str(
                "Coordinate system for currentView.",
                new[] { "ixrevo", "ifcLinked" }),
            ["includeClippingBox"] = Schema.Bool("Include active viewport clipping box state.", @default: false)
        })),
        title: McpToolTitle);

    private static async Task<object> WrapTalsavanTextAsync(
        JsonElement idEl, ToolCallContext ctx, int? pid, string cmd, object? args, int? timeoutOverride = null)
    {
        // HandleToolAsync passes ctx.DefaultTimeoutMs explicitly, so the fallback yields the same
        // value.
        var timeout = timeoutOverride ?? ctx.DefaultTimeoutMs;
        var inner = await ctx.Talsavan.CallAsync(pid, cmd, args, timeout).ConfigureAwait(false);
        // The reply from CallAsync is not parsed or checked here. It goes as-is into the text
        // field of one content entry, giving {content:[{type:"text",text:inner}]}.
        return JSonHelper.MakeResult(idEl, new { content = new object[] { new { type = "text", text = inner } } });
    }

    /// <summary>
    /// Short help text. Its output list marks with ? the sections that appear only when the
    /// matching include flag is true.
    /// </summary>
    public static readonly string HelpShort =
        """
        ixrevo_building_get
        Gets building metadata for the active project.
        Input: includeSolarDateTime?, includeViewState?, includeCurrentView?, currentViewCoordinates?, includeClippingBox?, pid?.
        Output: { description, use, activity, baseElevation, location, geo, floorsTable, solarDateTime?, viewState?, currentView?, clippingBox? }.
        """;

    /// <summary>
    /// Full help text. It documents the ixrevo default that HandleToolAsync applies and lists two
    /// error names, which are not raised anywhere in this class.
    /// </summary>
    public static readonly string HelpFull =
        """
        ixrevo_building_get (full)
        Returns building-level metadata for the active project. Read-only.

        Input:
        - includeSolarDateTime: optional bool. If true, includes local solar date/time from the graphical/solar context.
        - includeViewState: optional bool. If true, includes pan-chapter visualization state.
        - includeCurrentView: optional bool. If true, includes active viewport camera/projection state.
        - currentViewCoordinates: optional string. One of ixrevo or ifcLinked. Default: ixrevo.
        - includeClippingBox: optional bool. If true, includes active viewport clipping box state.
        - pid: optional process id.

        Output:
        - description, use, activity, cadastralReference, yearOfConstruction: general building information.
        - baseElevation: Building base elevation in meters. Same stored value as floorsTable.baseElevation.
        - location: administrative/location data.
        - geo: geographic and orientation data.
        - floorsTable: building levels, currentReferenceElevation, and wholeBuilding selector.
        - solarDateTime: optional local solar date/time when includeSolarDateTime=true.
        - viewState: optional pan-chapter visualization state when includeViewState=true, including solar views, Building filters, viewport flags, render style, and IFC view filters.
        - currentView: optional active viewport state when includeCurrentView=true, including raw BCF/torbeNor fields and semantic aliases:
          - projectionMode: parallel or camera.
          - mode: raw numeric compatibility value; projectionMode is the public mode selector.
          - aspectRatio: optional viewport width/height ratio. Needed to interpret parallel.viewToWorldScale, which is the orthographic volume width; height is viewToWorldScale / aspectRatio.
          - viewPoint, direction, upVector, fieldOfView: raw BCF/torbeNor fields.
          - camera: present in camera mode; position is the camera position and fieldOfView is the vertical perspective FOV in degrees.
          - parallel: present in parallel mode; target is the view center, viewToWorldScale is the orthographic volume width, and viewHeight is optionally returned as viewToWorldScale / aspectRatio.
        - clippingBox: optional active viewport clipping box state when includeClippingBox=true, including enabled, min, max, rotationDeg, planes, display, sectionColor and raw flags.

        Notes:
        - No geometry is returned.
        - currentViewCoordinates=ifcLinked uses the same IFC-linked viewpoint transform as the BCF panel.
        - Output structure may vary depending on project data.

        Errors:
        - no_instance
        - no_active_project.
        """;
}
