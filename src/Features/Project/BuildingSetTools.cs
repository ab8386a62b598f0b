// BuildingSetTools.cs — IxreVo.MCP.Bridge v1.2.1
// Updated Building scalar write operations.
// Supports north orientation, Building base elevation and local solar date/time.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Talsavan;
using ElvoLio.Tools;

namespace ElvoLio.Features.Project
{
    /// <summary>
    /// Implements the building_set mutation tool: it checks the JSON arguments of a call, then
    /// forwards the accepted sections to the host process and returns the host's reply text as the
    /// tool result. HandleToolAsync first rejects unknown top-level names, then gives each supplied
    /// section to its own Validate method, which returns either an error message or null; the first
    /// message becomes an invalid-params error and nothing is sent. The validators only read the
    /// input, so the payload is built from the cloned sub-objects, the two scalar numbers and the
    /// dryRun flag. GetToolSpec and the Build*Schema methods describe the same input as a JSON
    /// schema, and HelpShort and HelpFull hold matching plain-text help. The class keeps no mutable
    /// state, so calls do not depend on one another.
    /// </summary>
    internal static class BuildingSetTools
    {
        /// <summary>
        /// Sent as the tool name in the CallAsync forward. McpToolName is the public name that
        /// GetToolSpec puts into the spec, and the two strings are independent of each other.
        /// </summary>
        public const string IpcToolName = "building_set";
        public const string McpToolName = "ixrevo_building_set";
        public const string McpToolTitle = "Set building info";

        /// <summary>
        /// Passed to ToolCommon.MutatingTool as the tool description, so clients see the bracketed
        /// tag together with the rest of this text.
        /// </summary>
        public const string McpToolDesc =
            "[MUTATION — no transaction needed] Updates Building scalar properties and pan-chapter state " +
            "such as local solar date/time and visualization flags.";

        /// <summary>
        /// Short plain-text help. Its input list names the same eight top-level properties that
        /// HandleToolAsync accepts, so adding a property there means updating this text, HelpFull
        /// and BuildSchema as well.
        /// </summary>
        public static readonly string HelpShort =
            "ixrevo_building_set\n" +
            "Updates Building chapter scalar properties. Mutation tool; no transaction needed.\n" +
            "Input: northOrientationDeg?, baseElevation?, solarDateTime?, viewState?, currentView?, clippingBox?, options?, pid?.\n" +
            "Output: { dryRun, updated, building, viewState, currentView, clippingBox? }.";

        /// <summary>
        /// Full plain-text help. This class enforces only the shape rules listed here. The chapter
        /// requirement, the shifting of floors, north normalization and the not_building_chapter
        /// and no_active_project errors are not produced by any code in this class.
        /// </summary>
        public static readonly string HelpFull =
            "ixrevo_building_set (full)\n" +
            "Updates Building scalar properties and pan-chapter state. Currently supports north orientation, " +
            "base elevation, local solar date/time, visualization state, active viewport state and clipping box state.\n\n" +
            "Input:\n" +
            "- northOrientationDeg: optional number in degrees, measured from global +Y to geographic north.\n" +
            "  - Positive values rotate counterclockwise in plan view.\n" +
            "  - Negative values rotate clockwise in plan view.\n" +
            "  - Uses the same signed convention returned by building_get.\n" +
            "  - Equivalent normalized values are accepted.\n" +
            "  - Cardinal equivalences:\n" +
            "    - global +Y: 0.\n" +
            "    - global -X: 90.\n" +
            "    - global -Y: 180 or -180.\n" +
            "    - global +X: -90 or normalized 270.\n" +
            "- baseElevation: optional Building base elevation in meters. Existing floors " +
            "are shifted by the same delta to preserve their relative elevations.\n" +
            "- solarDateTime: optional string \"YYYY-MM-DDTHH:MM:SS\" or object:\n" +
            "  - localSolarDateTime: optional ISO-like string, or\n" +
            "  - day, month, year, hour, minute, second: integer fields.\n" +
            "- viewState: optional object. Pan-chapter visualization patch; only provided fields change.\n" +
            "  - Solar views: showShadows, showSolarLocationCroquis, showSunPathDiagram, showTimeInfo.\n" +
            "  - Building filters: showSpaces, showHorizontalEnclosures, showVerticalEnclosures, showReferencePlanes, showObstacles.\n" +
            "  - View flags: showFloorLevels, showGrid, showConnectionPoints, showGlobalAxes, showLocalAxes, showDimensions, showTextures, showNodeLabels, fastDrawBlockrefs.\n" +
            "  - renderStyle: normal, edgesOnly, or visibleEdgesOnly.\n" +
            "  - ifc: optional IFC filter patch with showAll, site, spaces, shadingDevices, openings, walls, slabs, coverings, beamsColumns, footings, stairs, furnitures, flowElements, elementProxies.\n" +
            "- currentView: optional object. Pan-chapter active viewport patch; only provided fields change.\n" +
            "  - coordinates: ixrevo or ifcLinked. Default: ixrevo.\n" +
            "  - projectionMode: parallel or camera.\n" +
            "  - mode: optional raw torbeNor/BCF compatibility mode. Prefer projectionMode: parallel or camera.\n" +
            "  - camera: first-person camera view; position, direction, upVector, fieldOfView.\n" +
            "  - parallel: parallel view; target, direction, upVector, viewToWorldScale. The target is the view center; no camera position is used. The echoed currentView may include aspectRatio and parallel.viewHeight.\n" +
            "  - Raw compatibility fields remain accepted: viewPoint, direction, upVector, fieldOfView. In parallel mode, fieldOfView means viewToWorldScale; viewToWorldScale is preferred.\n" +
            "- clippingBox: optional object. Active viewport clipping box patch; only provided fields change.\n" +
            "  - enabled: bool.\n" +
            "  - min, max: arrays [x,y,z] in meters. If one is provided, the other is required.\n" +
            "  - rotationDeg: clipping box rotation in degrees.\n" +
            "  - planes: lower, upper, front, right, rear, left.\n" +
            "  - display: box, grips, sections, sectionsFillPattern, sectionsDrawEdges, gripSize.\n" +
            "  - sectionColor: rgb [r,g,b] or COLORREF colorref (0x00BBGGRR).\n" +
            "  - flags: optional raw compatibility integer. Prefer semantic fields.\n" +
            "- options.dryRun: optional bool. Default: false.\n" +
            "- pid: optional process id.\n\n" +
            "Notes:\n" +
            "- No transaction_begin / transaction_end is required.\n" +
            "- North orientation is backed by the Building north symbol.\n" +
            "- building_get returns northOrientationDeg using the same signed convention.\n" +
            "- baseElevation is the Building chapter base elevation stored by the floors table; setting it follows the Building general-data semantics.\n" +
            "- solarDateTime is the local solar date/time used by the graphical/solar context, not the operating-system clock.\n" +
            "- solarDateTime, viewState, currentView and clippingBox are pan-chapter and can be written regardless of the active chapter.\n" +
            "- currentView.coordinates=ifcLinked uses the same IFC-linked viewpoint transform as the BCF panel.\n" +
            "- currentView rejects contradictory mode selectors, for example projectionMode=parallel with mode=0 or camera/parallel together.\n" +
            "- northOrientationDeg and baseElevation require the Building chapter to be active.\n\n" +
            "Errors:\n" +
            "- invalid_args\n" +
            "- not_building_chapter\n" +
            "- no_active_project.";

        /// <summary>
        /// Validates in a fixed order: unknown names, then northOrientationDeg, baseElevation,
        /// solarDateTime, viewState, currentView and clippingBox, then the at-least-one rule, and
        /// options last. It returns at the first failure. Only a fully valid call reaches
        /// CallAsync, so a rejected call never changes anything in the host.
        /// </summary>
        public static async Task<object> HandleToolAsync(
            JsonElement idEl,
            JsonElement? arguments,
            ToolCallContext ctx)
        {
            // Read before the arguments are checked to be an object. The value, null when absent,
            // is handed unchanged to CallAsync.
            int? pid = ToolCallContext.ExtractPid(arguments);

            // A missing arguments value, or one that is an array or a scalar, is rejected here, so
            // even an empty call must send {}.
            if (!arguments.HasValue || arguments.Value.ValueKind != JsonValueKind.Object)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");
            }

            var args = arguments.Value;

            // These flags record that a field was supplied with a non-null value. A property given
            // as JSON null counts as not supplied anywhere in this method.
            bool hasNorth = false;
            bool hasElevation = false;
            bool hasSolar = false;
            bool hasViewState = false;
            bool hasCurrentView = false;
            bool hasClippingBox = false;
            double? baseElevation = null;
            JsonElement? solar = null;
            JsonElement? viewState = null;
            JsonElement? currentView = null;
            JsonElement? clippingBox = null;

            // This pass runs before any value is checked, so an unknown name always wins over a
            // type error. For example, {foo:1, northOrientationDeg:"x"} reports "unsupported
            // property: foo". Names are matched case-sensitively.
            foreach (var prop in args.EnumerateObject())
            {
                switch (prop.Name)
                {
                    case "pid":
                    case "northOrientationDeg":
                    case "baseElevation":
                    case "solarDateTime":
                    case "viewState":
                    case "currentView":
                    case "clippingBox":
                    case "options":
                        break;

                    default:
                        return JSonHelper.MakeErrorInvalidParams(
                            idEl,
                            "arguments contains unsupported property: " + prop.Name);
                }
            }

            // The number is only checked here and is not kept. It is read again with
            // northEl.GetDouble() when the payload is built, which is safe because args is still
            // alive at that point.
            if (args.TryGetProperty("northOrientationDeg", out var northEl) &&
                northEl.ValueKind != JsonValueKind.Null)
            {
                // No range check and no normalization happen here, so 270, -90 and 450 are all
                // forwarded exactly as given. NaN and infinities cannot reach this point as JSON
                // numbers, but the IsFinite guard also rejects any parse that yields a non-finite
                // double.
                if (northEl.ValueKind != JsonValueKind.Number ||
                    !northEl.TryGetDouble(out double north) ||
                    !double.IsFinite(north))
                {
                    return JSonHelper.MakeErrorInvalidParams(
                        idEl,
                        "northOrientationDeg must be a finite number");
                }

                hasNorth = true;
            }

            // Same number rules as the north angle. The parsed value is stored in baseElevation,
            // and that nullable goes into the payload directly.
            if (args.TryGetProperty("baseElevation", out var baseElevationEl) &&
                baseElevationEl.ValueKind != JsonValueKind.Null)
            {
                if (baseElevationEl.ValueKind != JsonValueKind.Number ||
                    !baseElevationEl.TryGetDouble(out double parsedBaseElevation) ||
                    !double.IsFinite(parsedBaseElevation))
                {
                    return JSonHelper.MakeErrorInvalidParams(
                        idEl,
                        "baseElevation must be a finite number");
                }

                baseElevation = parsedBaseElevation;
                hasElevation = true;
            }

            if (args.TryGetProperty("solarDateTime", out var solarEl) &&
                solarEl.ValueKind != JsonValueKind.Null)
            {
                // The validator returns null when the value is acceptable and an error message
                // otherwise. The message is returned to the caller verbatim.
                var validation = ValidateSolarDateTime(solarEl);

                if (validation != null)
                {
                    return JSonHelper.MakeErrorInvalidParams(idEl, validation);
                }

                // Validated sub-objects are cloned. The forwarded payload then holds elements that
                // do not depend on the arguments document.
                solar = solarEl.Clone();
                hasSolar = true;
            }

            if (args.TryGetProperty("viewState", out var viewStateEl) &&
                viewStateEl.ValueKind != JsonValueKind.Null)
            {
                // Each field may be null or absent. The cloned object is forwarded as given, so
                // the host receives only the keys the client sent.
                var validation = ValidateViewState(viewStateEl);

                if (validation != null)
                {
                    return JSonHelper.MakeErrorInvalidParams(idEl, validation);
                }

                viewState = viewStateEl.Clone();
                hasViewState = true;
            }

            if (args.TryGetProperty("currentView", out var currentViewEl) &&
                currentViewEl.ValueKind != JsonValueKind.Null)
            {
                // Also checks the mode selectors against each other. A contradiction such as
                // projectionMode parallel together with a camera object stops the call here.
                var validation = ValidateCurrentView(currentViewEl);

                if (validation != null)
                {
                    return JSonHelper.MakeErrorInvalidParams(idEl, validation);
                }

                currentView = currentViewEl.Clone();
                hasCurrentView = true;
            }

            if (args.TryGetProperty("clippingBox", out var clippingBoxEl) &&
                clippingBoxEl.ValueKind != JsonValueKind.Null)
            {
                // Checks the pairing and ordering of min and max and the sectionColor consistency
                // before the object is cloned.
                var validation = ValidateClippingBox(clippingBoxEl);

                if (validation != null)
                {
                    return JSonHelper.MakeErrorInvalidParams(idEl, validation);
                }

                clippingBox = clippingBoxEl.Clone();
                hasClippingBox = true;
            }

            // Reached only when every section is absent or null. For example,
            // {options:{dryRun:true}} or {baseElevation:null} ends here. Because options is
            // checked after this point, a malformed options object alone also reports this error
            // rather than its own.
            if (!hasNorth && !hasElevation && !hasSolar && !hasViewState && !hasCurrentView && !hasClippingBox)
            {
                return JSonHelper.MakeErrorInvalidParams(
                    idEl,
                    "arguments must contain northOrientationDeg, baseElevation, solarDateTime, viewState, currentView and/or clippingBox");
            }

            // Defaults to false, and is always sent in the payload whether or not the client
            // supplied options.
            bool dryRun = false;

            // options: null is treated like a missing options object, so dryRun stays false.
            if (args.TryGetProperty("options", out var optionsEl) &&
                optionsEl.ValueKind != JsonValueKind.Null)
            {
                if (optionsEl.ValueKind != JsonValueKind.Object)
                {
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options must be an object");
                }

                // dryRun is the only key allowed inside options. Any other key, even one with a
                // null value, rejects the call.
                foreach (var prop in optionsEl.EnumerateObject())
                {
                    if (prop.Name != "dryRun")
                    {
                        return JSonHelper.MakeErrorInvalidParams(
                            idEl,
                            "options contains unsupported property: " + prop.Name);
                    }
                }

                if (optionsEl.TryGetProperty("dryRun", out var dryRunEl) &&
                    dryRunEl.ValueKind != JsonValueKind.Null)
                {
                    // Only the JSON literals true and false are accepted. The string "true" or the
                    // number 1 is rejected.
                    if (dryRunEl.ValueKind != JsonValueKind.True &&
                        dryRunEl.ValueKind != JsonValueKind.False)
                    {
                        return JSonHelper.MakeErrorInvalidParams(
                            idEl,
                            "options.dryRun must be boolean");
                    }

                    dryRun = dryRunEl.GetBoolean();
                }
            }

            // Forwards one anonymous payload to the host under IpcToolName, using the context's
            // default timeout. Sections that were not supplied stay null in the payload. Any
            // exception thrown by CallAsync is not caught in this method and reaches the caller.
            var text = await ctx.Talsavan.CallAsync(
                pid,
                IpcToolName,
                new
                {
                    northOrientationDeg =
                        hasNorth ?
                            (double?)northEl.GetDouble() :
                            null,
                    baseElevation =
                        hasElevation ?
                            baseElevation :
                            null,
                    solarDateTime = solar,
                    viewState,
                    currentView,
                    clippingBox,
                    options = new
                    {
                        dryRun
                    }
                },
                ctx.DefaultTimeoutMs).ConfigureAwait(false);

            // The host's reply is not parsed or inspected. It is wrapped as the single text item
            // of the content array in a normal result for the same request id.
            return JSonHelper.MakeResult(
                idEl,
                new
                {
                    content = new object[]
                    {
                        new
                        {
                            type = "text",
                            text
                        }
                    }
                });
        }

        /// <summary>
        /// Returns null when the value is acceptable and an error message otherwise. Strings are
        /// checked only for being non-blank and are not parsed, so the format is not verified here.
        /// </summary>
        private static string ValidateSolarDateTime(JsonElement solarEl)
        {
            if (solarEl.ValueKind == JsonValueKind.String)
            {
                return string.IsNullOrWhiteSpace(solarEl.GetString()) ?
                    "solarDateTime must be non-empty string" :
                    null;
            }

            // Numbers, arrays and booleans all fail here with the same message.
            if (solarEl.ValueKind != JsonValueKind.Object)
            {
                return "solarDateTime must be string or object";
            }

            // Every key is checked against the seven allowed names before any value is looked at,
            // so an unknown key is reported before a bad value.
            foreach (var prop in solarEl.EnumerateObject())
            {
                if (prop.Name != "localSolarDateTime" &&
                    prop.Name != "day" &&
                    prop.Name != "month" &&
                    prop.Name != "year" &&
                    prop.Name != "hour" &&
                    prop.Name != "minute" &&
                    prop.Name != "second")
                {
                    return "solarDateTime contains unsupported property: " + prop.Name;
                }
            }

            // When localSolarDateTime is present, its check alone decides the result. The six
            // numeric fields are then neither required nor examined, so an object holding the
            // string plus some of those fields passes.
            if (solarEl.TryGetProperty("localSolarDateTime", out var localEl))
            {
                return (localEl.ValueKind != JsonValueKind.String ||
                        string.IsNullOrWhiteSpace(localEl.GetString())) ?
                    "solarDateTime.localSolarDateTime must be non-empty string" :
                    null;
            }

            // Without the string form, all six fields are required. TryGetInt32 rejects fractions
            // such as 12.5 and values outside the Int32 range. The calendar ranges that the schema
            // declares, such as 1 to 31 for day, are not checked here.
            foreach (var name in new[] { "day", "month", "year", "hour", "minute", "second" })
            {
                if (!solarEl.TryGetProperty(name, out var field) ||
                    field.ValueKind != JsonValueKind.Number ||
                    !field.TryGetInt32(out _))
                {
                    return "solarDateTime." + name + " must be integer";
                }
            }

            return null;
        }

        /// <summary>
        /// Treats viewState as a patch: every key is optional, and a null value is accepted for
        /// every key and forwarded as null.
        /// </summary>
        private static string ValidateViewState(JsonElement viewStateEl)
        {
            if (viewStateEl.ValueKind != JsonValueKind.Object)
            {
                return "viewState must be an object";
            }

            // The switch allows the 18 flags plus renderStyle and ifc. A new flag has to be added
            // here, to the flag list below and to BuildViewStateSchema, or it is rejected here or
            // left unchecked.
            foreach (var prop in viewStateEl.EnumerateObject())
            {
                switch (prop.Name)
                {
                    case "showShadows":
                    case "renderStyle":
                    case "showSolarLocationCroquis":
                    case "showHorizontalEnclosures":
                    case "showSunPathDiagram":
                    case "showTimeInfo":
                    case "showTextures":
                    case "showSpaces":
                    case "showVerticalEnclosures":
                    case "showReferencePlanes":
                    case "showObstacles":
                    case "showLocalAxes":
                    case "showFloorLevels":
                    case "showGrid":
                    case "showConnectionPoints":
                    case "showGlobalAxes":
                    case "showDimensions":
                    case "showNodeLabels":
                    case "fastDrawBlockrefs":
                    case "ifc":
                        break;
                    default:
                        return "viewState contains unsupported property: " + prop.Name;
                }
            }

            foreach (var name in new[]
            {
                "showShadows",
                "showSolarLocationCroquis",
                "showSunPathDiagram",
                "showTimeInfo",
                "showSpaces",
                "showHorizontalEnclosures",
                "showVerticalEnclosures",
                "showReferencePlanes",
                "showObstacles",
                "showFloorLevels",
                "showGrid",
                "showConnectionPoints",
                "showGlobalAxes",
                "showLocalAxes",
                "showDimensions",
                "showTextures",
                "showNodeLabels",
                "fastDrawBlockrefs"
            })
            {
                // Only null, true or false is accepted for each flag. A missing flag is simply
                // skipped.
                if (viewStateEl.TryGetProperty(name, out var flag) &&
                    flag.ValueKind != JsonValueKind.Null &&
                    flag.ValueKind != JsonValueKind.True &&
                    flag.ValueKind != JsonValueKind.False)
                {
                    return "viewState." + name + " must be boolean";
                }
            }

            // The match is exact and case-sensitive, so "Normal" or "edges-only" is rejected.
            if (viewStateEl.TryGetProperty("renderStyle", out var renderStyleEl) &&
                renderStyleEl.ValueKind != JsonValueKind.Null)
            {
                if (renderStyleEl.ValueKind != JsonValueKind.String)
                {
                    return "viewState.renderStyle must be string";
                }

                var value = renderStyleEl.GetString();

                var valid =
                    value == "normal" ||
                    value == "edgesOnly" ||
                    value == "visibleEdgesOnly";

                if (!valid)
                {
                    return "viewState.renderStyle must be one of: normal, edgesOnly, visibleEdgesOnly";
                }
            }

            // ifc is checked key by key in document order. Each name and its value are tested in
            // the same pass, so the first offending key is the one reported.
            if (viewStateEl.TryGetProperty("ifc", out var ifcEl) &&
                ifcEl.ValueKind != JsonValueKind.Null)
            {
                if (ifcEl.ValueKind != JsonValueKind.Object)
                {
                    return "viewState.ifc must be an object";
                }

                foreach (var prop in ifcEl.EnumerateObject())
                {
                    switch (prop.Name)
                    {
                        case "showAll":
                        case "site":
                        case "spaces":
                        case "stairs":
                        case "shadingDevices":
                        case "elementProxies":
                        case "openings":
                        case "footings":
                        case "walls":
                        case "slabs":
                        case "coverings":
                        case "beamsColumns":
                        case "flowElements":
                        case "furnitures":
                            break;
                        default:
                            return "viewState.ifc contains unsupported property: " + prop.Name;
                    }

                    // Like the top-level flags, each IFC filter accepts null, true or false.
                    if (prop.Value.ValueKind != JsonValueKind.Null &&
                        prop.Value.ValueKind != JsonValueKind.True &&
                        prop.Value.ValueKind != JsonValueKind.False)
                    {
                        return "viewState.ifc." + prop.Name + " must be boolean";
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Simple type checks run first and the cross-field checks run last. That order matters
        /// because ValidateCurrentViewModeConsistency calls GetString and GetInt64, which would
        /// throw on values these checks have not already confirmed.
        /// </summary>
        private static string ValidateCurrentView(JsonElement currentViewEl)
        {
            if (currentViewEl.ValueKind != JsonValueKind.Object)
            {
                return "currentView must be an object";
            }

            // Top-level keys are the raw fields plus the camera and parallel sub-objects. position
            // and target are accepted only inside those sub-objects.
            foreach (var prop in currentViewEl.EnumerateObject())
            {
                switch (prop.Name)
                {
                    case "coordinates":
                    case "fieldOfView":
                    case "projectionMode":
                    case "viewPoint":
                    case "direction":
                    case "upVector":
                    case "parallel":
                    case "viewToWorldScale":
                    case "mode":
                    case "camera":
                        break;
                    default:
                        return "currentView contains unsupported property: " + prop.Name;
                }
            }

            // Only the value is checked here. No coordinate transformation happens in this class.
            if (currentViewEl.TryGetProperty("coordinates", out var coordinatesEl) &&
                coordinatesEl.ValueKind != JsonValueKind.Null)
            {
                if (coordinatesEl.ValueKind != JsonValueKind.String)
                {
                    return "currentView.coordinates must be string";
                }

                var value = coordinatesEl.GetString();
                var valid = value == "ixrevo" || value == "ifcLinked";
                if (!valid)
                {
                    return "currentView.coordinates must be one of: ixrevo, ifcLinked";
                }
            }

            // Validated here so that the consistency check can map any non-camera value to
            // parallel without checking it again.
            if (currentViewEl.TryGetProperty("projectionMode", out var projectionModeEl) &&
                projectionModeEl.ValueKind != JsonValueKind.Null)
            {
                if (projectionModeEl.ValueKind != JsonValueKind.String)
                {
                    return "currentView.projectionMode must be string";
                }

                var value = projectionModeEl.GetString();
                var valid = value == "parallel" || value == "camera";
                if (!valid)
                {
                    return "currentView.projectionMode must be one of: parallel, camera";
                }
            }

            // The raw vectors share ValidateVector3, which puts the dotted field name into its
            // message, for example "currentView.direction must be an array of 3 numbers".
            foreach (var name in new[] { "viewPoint", "direction", "upVector" })
            {
                if (currentViewEl.TryGetProperty(name, out var pointEl) &&
                    pointEl.ValueKind != JsonValueKind.Null)
                {
                    var validation = ValidateVector3(pointEl, "currentView." + name);

                    if (validation != null)
                    {
                        return validation;
                    }
                }
            }

            // Only finiteness is checked. The same raw number is read as a field of view or as a
            // view width depending on the mode, and that interpretation is left to the host.
            if (currentViewEl.TryGetProperty("fieldOfView", out var fieldOfViewEl) &&
                fieldOfViewEl.ValueKind != JsonValueKind.Null)
            {
                if (fieldOfViewEl.ValueKind != JsonValueKind.Number ||
                    !fieldOfViewEl.TryGetDouble(out double fieldOfView) ||
                    !double.IsFinite(fieldOfView))
                {
                    return "currentView.fieldOfView must be a finite number";
                }
            }

            if (currentViewEl.TryGetProperty("viewToWorldScale", out var scaleEl) &&
                scaleEl.ValueKind != JsonValueKind.Null)
            {
                if (scaleEl.ValueKind != JsonValueKind.Number ||
                    !scaleEl.TryGetDouble(out double viewToWorldScale) ||
                    !double.IsFinite(viewToWorldScale))
                {
                    return "currentView.viewToWorldScale must be a finite number";
                }
            }

            // Only integer-ness is checked here, so 1.5 fails now while 2 passes and is rejected
            // later by the consistency check.
            if (currentViewEl.TryGetProperty("mode", out var modeEl) &&
                modeEl.ValueKind != JsonValueKind.Null)
            {
                if (modeEl.ValueKind != JsonValueKind.Number ||
                    !modeEl.TryGetInt64(out _))
                {
                    return "currentView.mode must be integer";
                }
            }

            // Safe to call only at this point, after projectionMode is known to be a string and
            // mode a valid Int64.
            var modeValidation = ValidateCurrentViewModeConsistency(currentViewEl);
            if (modeValidation != null)
            {
                return modeValidation;
            }

            var cameraValidation = ValidateCameraView(currentViewEl);
            if (cameraValidation != null)
            {
                return cameraValidation;
            }

            // ValidateParallelView takes the key name as an argument. It is called here with
            // "parallel", which is also the prefix of its error messages.
            var parallelValidation = ValidateParallelView(currentViewEl, "parallel");
            if (parallelValidation != null)
            {
                return parallelValidation;
            }

            return null;
        }

        /// <summary>
        /// Returns the first problem found in the clippingBox patch, or null. The computed values
        /// are used only for checks and are not returned.
        /// </summary>
        private static string ValidateClippingBox(JsonElement clippingBoxEl)
        {
            if (clippingBoxEl.ValueKind != JsonValueKind.Object)
            {
                return "clippingBox must be an object";
            }

            foreach (var prop in clippingBoxEl.EnumerateObject())
            {
                switch (prop.Name)
                {
                    case "enabled":
                    case "display":
                    case "min":
                    case "max":
                    case "rotationDeg":
                    case "planes":
                    case "sectionColor":
                    case "flags":
                        break;
                    default:
                        return "clippingBox contains unsupported property: " + prop.Name;
                }
            }

            // Null counts as not supplied. Any value other than true or false is rejected.
            if (clippingBoxEl.TryGetProperty("enabled", out var enabledEl) &&
                enabledEl.ValueKind != JsonValueKind.Null &&
                enabledEl.ValueKind != JsonValueKind.True &&
                enabledEl.ValueKind != JsonValueKind.False)
            {
                return "clippingBox.enabled must be boolean";
            }

            // A null min or max counts as missing, so {min:[0,0,0], max:null} fails the pairing
            // rule below.
            bool hasMin = clippingBoxEl.TryGetProperty("min", out var minEl) &&
                          minEl.ValueKind != JsonValueKind.Null;
            bool hasMax = clippingBoxEl.TryGetProperty("max", out var maxEl) &&
                          maxEl.ValueKind != JsonValueKind.Null;

            // Exactly one corner given, for example min without max, is rejected before either
            // vector is examined.
            if (hasMin != hasMax)
            {
                return "clippingBox.min and clippingBox.max must be provided together";
            }

            if (hasMin && hasMax)
            {
                var minValidation = ValidateVector3(minEl, "clippingBox.min");
                if (minValidation != null)
                {
                    return minValidation;
                }

                var maxValidation = ValidateVector3(maxEl, "clippingBox.max");
                if (maxValidation != null)
                {
                    return maxValidation;
                }

                // GetDouble cannot throw here, because ValidateVector3 has already confirmed three
                // finite numbers in each array.
                var min = minEl.EnumerateArray().Select(v => v.GetDouble()).ToArray();
                var max = maxEl.EnumerateArray().Select(v => v.GetDouble()).ToArray();

                // Strict on every axis. For example, min [0,0,0] with max [10,5,0] fails because z
                // is 0 in both, and equal corners fail as well.
                if (min[0] >= max[0] || min[1] >= max[1] || min[2] >= max[2])
                {
                    return "clippingBox.min must be lower than clippingBox.max in every axis";
                }
            }

            // Any finite number of degrees passes. There is no range limit and no normalization,
            // so 450 is forwarded as given.
            if (clippingBoxEl.TryGetProperty("rotationDeg", out var rotationEl) &&
                rotationEl.ValueKind != JsonValueKind.Null)
            {
                if (rotationEl.ValueKind != JsonValueKind.Number ||
                    !rotationEl.TryGetDouble(out double rotationDeg) ||
                    !double.IsFinite(rotationDeg))
                {
                    return "clippingBox.rotationDeg must be a finite number";
                }
            }

            // TryGetInt64 followed by the 0 to int.MaxValue bounds keeps the value within a
            // non-negative Int32. For example, -1 and 2147483648 are both rejected.
            if (clippingBoxEl.TryGetProperty("flags", out var flagsEl) &&
                flagsEl.ValueKind != JsonValueKind.Null)
            {
                if (flagsEl.ValueKind != JsonValueKind.Number ||
                    !flagsEl.TryGetInt64(out long flags) ||
                    flags < 0L ||
                    flags > int.MaxValue)
                {
                    return "clippingBox.flags must be integer between 0 and 2147483647";
                }
            }

            // Each of the six plane names accepts null, true or false. Any other name or value
            // type is reported with its dotted path.
            if (clippingBoxEl.TryGetProperty("planes", out var planesEl) &&
                planesEl.ValueKind != JsonValueKind.Null)
            {
                if (planesEl.ValueKind != JsonValueKind.Object)
                {
                    return "clippingBox.planes must be an object";
                }

                foreach (var prop in planesEl.EnumerateObject())
                {
                    switch (prop.Name)
                    {
                        case "lower":
                        case "upper":
                        case "front":
                        case "right":
                        case "rear":
                        case "left":
                            break;
                        default:
                            return "clippingBox.planes contains unsupported property: " + prop.Name;
                    }

                    if (prop.Value.ValueKind != JsonValueKind.Null &&
                        prop.Value.ValueKind != JsonValueKind.True &&
                        prop.Value.ValueKind != JsonValueKind.False)
                    {
                        return "clippingBox.planes." + prop.Name + " must be boolean";
                    }
                }
            }

            // display mixes one enumerated string, gripSize, with five booleans. Each key is
            // tested in document order, and the first bad one is reported.
            if (clippingBoxEl.TryGetProperty("display", out var displayEl) &&
                displayEl.ValueKind != JsonValueKind.Null)
            {
                if (displayEl.ValueKind != JsonValueKind.Object)
                {
                    return "clippingBox.display must be an object";
                }

                foreach (var prop in displayEl.EnumerateObject())
                {
                    switch (prop.Name)
                    {
                        case "box":
                        case "grips":
                        case "sections":
                        case "sectionsFillPattern":
                        case "sectionsDrawEdges":
                        case "gripSize":
                            break;
                        default:
                            return "clippingBox.display contains unsupported property: " + prop.Name;
                    }

                    // A null gripSize is skipped by continue. Otherwise only the exact lowercase
                    // names small, medium and large pass.
                    if (prop.Name == "gripSize")
                    {
                        if (prop.Value.ValueKind == JsonValueKind.Null)
                        {
                            continue;
                        }

                        if (prop.Value.ValueKind != JsonValueKind.String)
                        {
                            return "clippingBox.display.gripSize must be string";
                        }

                        var value = prop.Value.GetString();
                        var valid = value == "small" || value == "medium" || value == "large";
                        if (!valid)
                        {
                            return "clippingBox.display.gripSize must be one of: small, medium, large";
                        }
                    }
                    else if (prop.Value.ValueKind != JsonValueKind.Null &&
                             prop.Value.ValueKind != JsonValueKind.True &&
                             prop.Value.ValueKind != JsonValueKind.False)
                    {
                        return "clippingBox.display." + prop.Name + " must be boolean";
                    }
                }
            }

            // sectionColor is checked last. Its own validator also enforces that at least one form
            // is given and that the two forms agree.
            if (clippingBoxEl.TryGetProperty("sectionColor", out var colorEl) &&
                colorEl.ValueKind != JsonValueKind.Null)
            {
                var colorValidation = ValidateClippingBoxColor(colorEl);
                if (colorValidation != null)
                {
                    return colorValidation;
                }
            }

            return null;
        }

        /// <summary>
        /// Both color forms are converted to a COLORREF integer only so they can be compared. The
        /// cloned element, not these numbers, is what gets forwarded.
        /// </summary>
        private static string ValidateClippingBoxColor(JsonElement colorEl)
        {
            if (colorEl.ValueKind != JsonValueKind.Object)
            {
                return "clippingBox.sectionColor must be an object";
            }

            foreach (var prop in colorEl.EnumerateObject())
            {
                switch (prop.Name)
                {
                    case "rgb":
                    case "colorref":
                        break;
                    default:
                        return "clippingBox.sectionColor contains unsupported property: " + prop.Name;
                }
            }

            int? colorrefFromRgb = null;
            int? colorrefFromColorref = null;

            if (colorEl.TryGetProperty("rgb", out var rgbEl) &&
                rgbEl.ValueKind != JsonValueKind.Null)
            {
                // The array must have exactly three items before any item is read, so values[i]
                // below is always in range.
                if (rgbEl.ValueKind != JsonValueKind.Array || rgbEl.GetArrayLength() != 3)
                {
                    return "clippingBox.sectionColor.rgb must be an array of 3 integers";
                }

                var values = rgbEl.EnumerateArray().ToArray();
                // Each channel must be an Int32 between 0 and 255. A fraction such as 12.5 or a
                // string fails TryGetInt32.
                for (int i = 0; i < 3; i++)
                {
                    if (values[i].ValueKind != JsonValueKind.Number ||
                        !values[i].TryGetInt32(out int channel) ||
                        channel < 0 ||
                        channel > 255)
                    {
                        return "clippingBox.sectionColor.rgb must contain integers between 0 and 255";
                    }
                }

                // GetInt32 cannot throw here, because the loop above has already confirmed each
                // item.
                int red = values[0].GetInt32();
                int green = values[1].GetInt32();
                int blue = values[2].GetInt32();
                // Packs the channels as 0x00BBGGRR. For example, [255,128,0] gives 255 | 128<<8 =
                // 255 + 32768 = 33023, which is 0x0080FF.
                colorrefFromRgb = red | (green << 8) | (blue << 16);
            }

            if (colorEl.TryGetProperty("colorref", out var colorrefEl) &&
                colorrefEl.ValueKind != JsonValueKind.Null)
            {
                // Limited to 0 to 16777215 (0xFFFFFF), which keeps the top byte of the COLORREF at
                // zero.
                if (colorrefEl.ValueKind != JsonValueKind.Number ||
                    !colorrefEl.TryGetInt32(out int colorref) ||
                    colorref < 0 ||
                    colorref > 16777215)
                {
                    return "clippingBox.sectionColor.colorref must be integer between 0 and 16777215";
                }

                colorrefFromColorref = colorref;
            }

            // An empty object, or one with only null fields such as {rgb:null}, has no color and
            // is rejected.
            if (colorrefFromRgb == null && colorrefFromColorref == null)
            {
                return "clippingBox.sectionColor must contain rgb or colorref";
            }

            // When both forms are present they must encode the same color. For example, rgb
            // [255,0,0] packs to 255, which matches colorref 255, while colorref 16711680
            // (0xFF0000) means blue in this layout and is reported as a conflict.
            if (colorrefFromRgb != null &&
                colorrefFromColorref != null &&
                colorrefFromRgb.Value != colorrefFromColorref.Value)
            {
                return "clippingBox.sectionColor.rgb conflicts with clippingBox.sectionColor.colorref";
            }

            return null;
        }

        /// <summary>
        /// Maps every mode selector to 0 for camera or 1 for parallel, in the order projectionMode,
        /// mode, camera, parallel. The first selector sets the mode and each later one must agree
        /// with it. Supplying none is allowed.
        /// </summary>
        private static string ValidateCurrentViewModeConsistency(JsonElement currentViewEl)
        {
            long? requestedMode = null;

            if (currentViewEl.TryGetProperty("projectionMode", out var projectionModeEl) &&
                projectionModeEl.ValueKind != JsonValueKind.Null)
            {
                // projectionMode has already been limited to camera or parallel, so any value
                // other than camera maps to 1.
                long requestedByProjection = projectionModeEl.GetString() == "camera" ? 0L : 1L;
                var validation = RecordRequestedCurrentViewMode(
                    requestedByProjection,
                    "projectionMode",
                    ref requestedMode);

                if (validation != null)
                {
                    return validation;
                }
            }

            if (currentViewEl.TryGetProperty("mode", out var modeEl) &&
                modeEl.ValueKind != JsonValueKind.Null)
            {
                long rawMode = modeEl.GetInt64();
                // The unsigned cast rejects negatives and values above 1 with one comparison. For
                // example, -1 becomes 18446744073709551615 and 2 stays 2, so both fail.
                if ((ulong)rawMode > 1UL)
                {
                    return "currentView.mode must be 0 (camera) or 1 (parallel)";
                }

                var validation = RecordRequestedCurrentViewMode(
                    rawMode,
                    "mode",
                    ref requestedMode);

                if (validation != null)
                {
                    return validation;
                }
            }

            if (currentViewEl.TryGetProperty("camera", out var cameraEl) &&
                cameraEl.ValueKind != JsonValueKind.Null)
            {
                // The mere presence of a non-null camera object selects mode 0, even if it is
                // empty, as in camera: {}.
                var validation = RecordRequestedCurrentViewMode(0L, "camera", ref requestedMode);
                if (validation != null)
                {
                    return validation;
                }
            }

            if (currentViewEl.TryGetProperty("parallel", out var parallelEl) &&
                parallelEl.ValueKind != JsonValueKind.Null)
            {
                // Likewise, any non-null parallel object selects mode 1. So camera and parallel
                // supplied together always conflict, and the error names parallel.
                var validation = RecordRequestedCurrentViewMode(1L, "parallel", ref requestedMode);
                if (validation != null)
                {
                    return validation;
                }
            }

            return null;
        }

        /// <summary>
        /// Updates the shared requestedMode through ref. Agreeing selectors are allowed, such as
        /// projectionMode camera with mode 0. The error names the later selector that disagrees,
        /// not the one that set the mode.
        /// </summary>
        private static string RecordRequestedCurrentViewMode(
            long value,
            string source,
            ref long? requestedMode)
        {
            if (requestedMode.HasValue && requestedMode.Value != value)
            {
                return "currentView." + source +
                       " conflicts with another currentView mode selector";
            }

            requestedMode = value;
            return null;
        }

        /// <summary>
        /// Returns null when camera is absent or null. Otherwise it checks the camera sub-object
        /// independently of the top-level raw fields of the same names.
        /// </summary>
        private static string ValidateCameraView(JsonElement currentViewEl)
        {
            if (!currentViewEl.TryGetProperty("camera", out var cameraEl) ||
                cameraEl.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            if (cameraEl.ValueKind != JsonValueKind.Object)
            {
                return "currentView.camera must be an object";
            }

            // camera uses position, while parallel uses target. Sending target inside camera fails
            // here.
            foreach (var prop in cameraEl.EnumerateObject())
            {
                switch (prop.Name)
                {
                    case "position":
                    case "direction":
                    case "upVector":
                    case "fieldOfView":
                        break;
                    default:
                        return "currentView.camera contains unsupported property: " + prop.Name;
                }
            }

            foreach (var name in new[] { "position", "direction", "upVector" })
            {
                if (cameraEl.TryGetProperty(name, out var vectorEl) &&
                    vectorEl.ValueKind != JsonValueKind.Null)
                {
                    var validation = ValidateVector3(vectorEl, "currentView.camera." + name);
                    if (validation != null)
                    {
                        return validation;
                    }
                }
            }

            // Only finiteness is checked. No angle range is applied here.
            if (cameraEl.TryGetProperty("fieldOfView", out var fieldOfViewEl) &&
                fieldOfViewEl.ValueKind != JsonValueKind.Null)
            {
                if (fieldOfViewEl.ValueKind != JsonValueKind.Number ||
                    !fieldOfViewEl.TryGetDouble(out double fieldOfView) ||
                    !double.IsFinite(fieldOfView))
                {
                    return "currentView.camera.fieldOfView must be a finite number";
                }
            }

            return null;
        }

        /// <summary>
        /// objectName serves both as the property looked up and as the prefix of every message, so
        /// the messages always match the key that was checked.
        /// </summary>
        private static string ValidateParallelView(JsonElement currentViewEl, string objectName)
        {
            if (!currentViewEl.TryGetProperty(objectName, out var objectEl) ||
                objectEl.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            if (objectEl.ValueKind != JsonValueKind.Object)
            {
                return "currentView." + objectName + " must be an object";
            }

            // The four allowed keys: target, direction, upVector and viewToWorldScale. A
            // camera-only key such as position or fieldOfView fails here.
            foreach (var prop in objectEl.EnumerateObject())
            {
                switch (prop.Name)
                {
                    case "target":
                    case "direction":
                    case "upVector":
                    case "viewToWorldScale":
                        break;
                    default:
                        return "currentView." + objectName + " contains unsupported property: " + prop.Name;
                }
            }

            foreach (var name in new[] { "target", "direction", "upVector" })
            {
                if (objectEl.TryGetProperty(name, out var vectorEl) &&
                    vectorEl.ValueKind != JsonValueKind.Null)
                {
                    var validation = ValidateVector3(vectorEl, "currentView." + objectName + "." + name);
                    if (validation != null)
                    {
                        return validation;
                    }
                }
            }

            // Any finite number passes here, including zero and negative values.
            if (objectEl.TryGetProperty("viewToWorldScale", out var scaleEl) &&
                scaleEl.ValueKind != JsonValueKind.Null)
            {
                if (scaleEl.ValueKind != JsonValueKind.Number ||
                    !scaleEl.TryGetDouble(out double viewToWorldScale) ||
                    !double.IsFinite(viewToWorldScale))
                {
                    return "currentView." + objectName + ".viewToWorldScale must be a finite number";
                }
            }

            return null;
        }

        /// <summary>
        /// The shape is checked before the items, and the two failures give different messages.
        /// [1,2] reports "array of 3 numbers", while [1,"2",3] or [1,null,3] reports "array of 3
        /// finite numbers".
        /// </summary>
        private static string ValidateVector3(JsonElement vectorEl, string name)
        {
            if (vectorEl.ValueKind != JsonValueKind.Array || vectorEl.GetArrayLength() != 3)
            {
                return name + " must be an array of 3 numbers";
            }

            foreach (var item in vectorEl.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Number ||
                    !item.TryGetDouble(out double value) ||
                    !double.IsFinite(value))
                {
                    return name + " must be an array of 3 finite numbers";
                }
            }

            return null;
        }

        /// <summary>
        /// Combines the public name, description, title and the schema built below through
        /// ToolCommon.MutatingTool. That is the only place those three constants are used in this
        /// class.
        /// </summary>
        public static ToolSpec GetToolSpec()
        {
            return ToolCommon.MutatingTool(
                McpToolName,
                McpToolDesc,
                BuildSchema(),
                McpToolTitle);
        }

        /// <summary>
        /// The required list is empty, so the schema alone accepts {}. The rule that at least one
        /// section must be given is enforced only in HandleToolAsync. props holds every accepted
        /// top-level name except pid, and the dictionary passes through ToolCommon.WithPid.
        /// </summary>
        private static JsonSchema BuildSchema()
        {
            // The schema declares calendar ranges for the solar date fields, but
            // ValidateSolarDateTime checks only that they are Int32 integers. Clients reading the
            // schema see stricter limits than the server checks.
            var props = new Dictionary<string, object>
            {
                ["northOrientationDeg"] = Schema.Num(
                    "Optional north orientation angle in degrees, measured from global +Y to geographic north. " +
                    "Uses the same signed convention as building_get: positive values rotate " +
                    "counterclockwise in plan view and negative values rotate clockwise. Equivalent " +
                    "normalized values are accepted; for example, -90 and 270 represent geographic north " +
                    "pointing toward global +X."
                ),
                ["baseElevation"] = Schema.Num(
                    "Optional Building base elevation in meters. Floors are shifted by the same delta, " +
                    "preserving their relative elevations."
                ),
                ["solarDateTime"] = new
                {
                    description =
                        "Optional local solar date/time. Use string 'YYYY-MM-DDTHH:MM:SS' or object with " +
                        "localSolarDateTime or day/month/year/hour/minute/second.",
                    oneOf = new object[]
                    {
                        Schema.Str(
                            "Local solar date/time string 'YYYY-MM-DDTHH:MM:SS'."
                        ),
                        new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["localSolarDateTime"] = Schema.Str(
                                    "Local solar date/time string 'YYYY-MM-DDTHH:MM:SS'."
                                ),
                                ["day"] = new { type = "integer", minimum = 1, maximum = 31 },
                                ["month"] = new { type = "integer", minimum = 1, maximum = 12 },
                                ["year"] = new { type = "integer", minimum = 1 },
                                ["hour"] = new { type = "integer", minimum = 0, maximum = 23 },
                                ["minute"] = new { type = "integer", minimum = 0, maximum = 59 },
                                ["second"] = new { type = "integer", minimum = 0, maximum = 59 }
                            },
                            additionalProperties = false
                        }
                    }
                },
                ["viewState"] = BuildViewStateSchema(),
                ["currentView"] = BuildCurrentViewSchema(),
                ["clippingBox"] = BuildClippingBoxSchema(),
                ["options"] = new
                {
                    type = "object",
                    additionalProperties = false,
                    properties = new Dictionary<string, object>
                    {
                        ["dryRun"] = Schema.Bool(
                            "Validate without applying changes.",
                            false
                        )
                    }
                }
            };

            return Schema.Obj(
                ToolCommon.WithPid(props),
                Array.Empty<string>());
        }

        private static object BuildViewStateSchema()
        {
            // The 14 IFC filter names must stay identical to the switch in ValidateViewState,
            // which accepts exactly these keys.
            var ifcProps = new Dictionary<string, object>
            {
                ["showAll"] = Schema.Bool("Show all IFC links."),
                ["site"] = Schema.Bool("Show IFC site elements."),
                ["spaces"] = Schema.Bool("Show IFC spaces."),
                ["shadingDevices"] = Schema.Bool("Show IFC shading devices."),
                ["openings"] = Schema.Bool("Show IFC openings."),
                ["walls"] = Schema.Bool("Show IFC walls."),
                ["slabs"] = Schema.Bool("Show IFC slabs."),
                ["coverings"] = Schema.Bool("Show IFC coverings."),
                ["beamsColumns"] = Schema.Bool("Show IFC beams and columns."),
                ["footings"] = Schema.Bool("Show IFC footings."),
                ["stairs"] = Schema.Bool("Show IFC stairs."),
                ["furnitures"] = Schema.Bool("Show IFC furnitures."),
                ["flowElements"] = Schema.Bool("Show IFC flow elements."),
                ["elementProxies"] = Schema.Bool("Show IFC element proxies.")
            };

            // additionalProperties false mirrors the name whitelist in ValidateViewState. Each
            // flag appears both there and here.
            return new
            {
                type = "object",
                additionalProperties = false,
                description = "Optional pan-chapter visualization state patch. Only provided fields change.",
                properties = new Dictionary<string, object>
                {
                    ["showShadows"] = Schema.Bool("Show shadows."),
                    ["showSolarLocationCroquis"] = Schema.Bool("Show solar location croquis."),
                    ["showSunPathDiagram"] = Schema.Bool("Show solar path diagram."),
                    ["showTimeInfo"] = Schema.Bool("Show time information."),
                    ["showSpaces"] = Schema.Bool("Show Building spaces."),
                    ["showHorizontalEnclosures"] = Schema.Bool("Show horizontal enclosures."),
                    ["showVerticalEnclosures"] = Schema.Bool("Show vertical enclosures."),
                    ["showReferencePlanes"] = Schema.Bool("Show reference planes."),
                    ["showObstacles"] = Schema.Bool("Show shading obstacles."),
                    ["showFloorLevels"] = Schema.Bool("Show floor level mesh."),
                    ["showGrid"] = Schema.Bool("Show grid points."),
                    ["showConnectionPoints"] = Schema.Bool("Show connection points."),
                    ["showGlobalAxes"] = Schema.Bool("Show global axes."),
                    ["showLocalAxes"] = Schema.Bool("Show local axes."),
                    ["showDimensions"] = Schema.Bool("Show dimensions."),
                    ["showTextures"] = Schema.Bool("Show textures."),
                    ["showNodeLabels"] = Schema.Bool("Show node labels."),
                    ["fastDrawBlockrefs"] = Schema.Bool("Use fast drawing for block references."),
                    ["renderStyle"] = Schema.Str(
                        "Render style.",
                        new[]
                        {
                            "normal",
                            "edgesOnly",
                            "visibleEdgesOnly"
                        }
                    ),
                    ["ifc"] = new
                    {
                        type = "object",
                        additionalProperties = false,
                        description = "Optional IFC view filter patch.",
                        properties = ifcProps
                    }
                }
            };
        }

        /// <summary>
        /// mode is declared only as an integer. The 0 or 1 limit and the conflicts between
        /// selectors are enforced by ValidateCurrentViewModeConsistency and are not expressed in
        /// the schema.
        /// </summary>
        private static object BuildCurrentViewSchema()
        {
            return new
            {
                type = "object",
                additionalProperties = false,
                description = "Optional pan-chapter active viewport patch. Only provided fields change.",
                properties = new Dictionary<string, object>
                {
                    ["coordinates"] = Schema.Str(
                        "Coordinate system for camera fields. Default: ixrevo.",
                        new[]
                        {
                            "ixrevo",
                            "ifcLinked"
                        }
                    ),
                    ["projectionMode"] = Schema.Str(
                        "Projection mode for the active viewport.",
                        new[]
                        {
                            "parallel",
                            "camera"
                        }
                    ),
                    ["viewPoint"] = Vector3Schema("Camera/view point."),
                    ["direction"] = Vector3Schema("View direction vector."),
                    ["upVector"] = Vector3Schema("Up vector."),
                    ["fieldOfView"] = Schema.Num(
                        "Raw BCF/torbeNor value. In camera mode this is FieldOfView; in parallel mode prefer viewToWorldScale."
                    ),
                    ["viewToWorldScale"] = Schema.Num(
                        "Parallel view width in world units. Alias for raw fieldOfView in parallel mode."
                    ),
                    ["mode"] = new
                    {
                        type = "integer",
                        description = "Raw torbeNor/BCF compatibility mode. Prefer projectionMode: parallel or camera."
                    },
                    ["camera"] = new
                    {
                        type = "object",
                        additionalProperties = false,
                        description = "First-person camera view. The position is the camera position.",
                        properties = new Dictionary<string, object>
                        {
                            ["position"] = Vector3Schema("Camera position."),
                            ["direction"] = Vector3Schema("Camera direction vector."),
                            ["upVector"] = Vector3Schema("Camera up vector."),
                            ["fieldOfView"] = Schema.Num("Perspective camera field of view.")
                        }
                    },
                    ["parallel"] = BuildParallelViewSchema(
                        "Parallel view. The target is the view center; no camera position is used."
                    )
                }
            };
        }

        /// <summary>
        /// The pairing of min and max, the strict min-below-max ordering and the need for rgb or
        /// colorref inside sectionColor are not expressed in this schema. They appear only in the
        /// descriptions and are enforced by ValidateClippingBox and ValidateClippingBoxColor.
        /// </summary>
        private static object BuildClippingBoxSchema()
        {
            return new
            {
                type = "object",
                additionalProperties = false,
                description = "Optional active viewport clipping box patch. Only provided fields change.",
                properties = new Dictionary<string, object>
                {
                    ["enabled"] = Schema.Bool("Enable clipping box."),
                    ["min"] = Vector3Schema("Minimum clipping box corner [x,y,z]. Must be provided with max."),
                    ["max"] = Vector3Schema("Maximum clipping box corner [x,y,z]. Must be provided with min."),
                    ["rotationDeg"] = Schema.Num("Clipping box rotation in degrees."),
                    ["planes"] = new
                    {
                        type = "object",
                        additionalProperties = false,
                        description = "Active clipping planes patch.",
                        properties = new Dictionary<string, object>
                        {
                            ["lower"] = Schema.Bool("Enable lower clipping plane."),
                            ["upper"] = Schema.Bool("Enable upper clipping plane."),
                            ["front"] = Schema.Bool("Enable front clipping plane."),
                            ["right"] = Schema.Bool("Enable right clipping plane."),
                            ["rear"] = Schema.Bool("Enable rear clipping plane."),
                            ["left"] = Schema.Bool("Enable left clipping plane.")
                        }
                    },
                    ["display"] = new
                    {
                        type = "object",
                        additionalProperties = false,
                        description = "Clipping box display options patch.",
                        properties = new Dictionary<string, object>
                        {
                            ["box"] = Schema.Bool("Draw clipping box."),
                            ["grips"] = Schema.Bool("Draw clipping box grips."),
                            ["sections"] = Schema.Bool("Draw clipping sections."),
                            ["sectionsFillPattern"] = Schema.Bool("Draw clipping section fill pattern."),
                            ["sectionsDrawEdges"] = Schema.Bool("Draw clipping section edges."),
                            ["gripSize"] = Schema.Str(
                                "Clipping box grip size.",
                                new[]
                                {
                                    "small",
                                    "medium",
                                    "large"
                                }
                            )
                        }
                    },
                    ["sectionColor"] = new
                    {
                        type = "object",
                        additionalProperties = false,
                        description = "Clipping section color. COLORREF uses 0x00BBGGRR.",
                        properties = new Dictionary<string, object>
                        {
                            ["rgb"] = new
                            {
                                type = "array",
                                minItems = 3,
                                maxItems = 3,
                                items = new { type = "integer", minimum = 0, maximum = 255 }
                            },
                            ["colorref"] = new
                            {
                                type = "integer",
                                minimum = 0,
                                maximum = 0xFFFFFF
                            }
                        }
                    },
                    ["flags"] = new
                    {
                        type = "integer",
                        minimum = 0,
                        maximum = int.MaxValue,
                        description = "Raw clipping box flags. Prefer semantic fields."
                    }
                }
            };
        }

        /// <summary>
        /// The caller supplies the description. The property set matches the whitelist in
        /// ValidateParallelView.
        /// </summary>
        private static object BuildParallelViewSchema(string description)
        {
            return new
            {
                type = "object",
                additionalProperties = false,
                description,
                properties = new Dictionary<string, object>
                {
                    ["target"] = Vector3Schema("View center/target point."),
                    ["direction"] = Vector3Schema("View direction vector."),
                    ["upVector"] = Vector3Schema("Up vector."),
                    ["viewToWorldScale"] = Schema.Num("Parallel view width in world units.")
                }
            };
        }

        /// <summary>
        /// The schema declares plain numbers. Finiteness and the three-item length are enforced
        /// again at call time by ValidateVector3.
        /// </summary>
        private static object Vector3Schema(string description)
        {
            return new
            {
                type = "array",
                description,
                minItems = 3,
                maxItems = 3,
                items = new { type = "number" }
            };
        }
    }
}
