/*
 * Answers help requests for an IPC tool API by returning fixed text, either for a named command or
 * for a named topic. Each command is registered once in a table pairing its name with deferred
 * getters for short and full help text, and a case-insensitive dictionary over that table answers
 * command lookups. Render is the single entry point: it normalizes verbosity, returns the
 * generated index when neither cmd nor topic is given, tries the command before the topic, and
 * otherwise returns a not-found message. Topic text comes either from guide strings in this class
 * or from constants on the tool classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElvoLio.Features.Chapters;
using ElvoLio.Features.Context;
using ElvoLio.Features.Core;
using ElvoLio.Features.Database;
using ElvoLio.Features.Create;
using ElvoLio.Features.Elements;
using ElvoLio.Features.Outputs;
using ElvoLio.Features.Project;
using ElvoLio.Features.Transactions;
using ElvoLio.Features.Transform;

namespace ElvoLio;

/// <summary>
/// Holds only static, read-only state built during type initialization, so every call to Render
/// reads the same tables and strings.
/// </summary>
internal static class HelpRepo
{
    // Short/Full are lazy: the help text is only read when a command is looked up.
    private sealed record ToolHelpEntry(string Name, Func<string> Short, Func<string> Full);

    /// <summary>
    /// Shorthand that keeps each row of CommandEntries to one call. It stores the delegates as
    /// given, so no help text is read while the table is built.
    /// </summary>
    private static ToolHelpEntry Entry(string name, Func<string> sh, Func<string> full)
        => new(name, sh, full);

    /// <summary>
    /// Holds one row per command, and it is the single source for both the index and the name
    /// lookup, so a command missing here can be found by neither. Row order does not matter because
    /// the index sorts the names. A few tools expose their text under other member names, such as
    /// BeginTransactionShort or DeleteElementsShort, so each row names the exact members to read.
    /// </summary>
    private static readonly ToolHelpEntry[] CommandEntries = new[]
    {
        Entry(ViewportScreenshotCaptureTools.IpcToolName, () => ViewportScreenshotCaptureTools.HelpShort, () => ViewportScreenshotCaptureTools.HelpFull),

        Entry(ContextGetTools.IpcToolName, () => ContextGetTools.HelpShort, () => ContextGetTools.HelpFull),
        Entry(ProjectGetTools.IpcToolName, () => ProjectGetTools.HelpShort, () => ProjectGetTools.HelpFull),
        Entry(BuildingGetTools.IpcToolName, () => BuildingGetTools.HelpShort, () => BuildingGetTools.HelpFull),
        Entry(BuildingSetTools.IpcToolName, () => BuildingSetTools.HelpShort, () => BuildingSetTools.HelpFull),
        Entry(ChaptersListTools.IpcToolName, () => ChaptersListTools.HelpShort, () => ChaptersListTools.HelpFull),
        Entry(ChaptersGetTools.IpcToolName, () => ChaptersGetTools.HelpShort, () => ChaptersGetTools.HelpFull),
        Entry(ChaptersSetTools.IpcToolName, () => ChaptersSetTools.HelpShort, () => ChaptersSetTools.HelpFull),

        Entry(BuildingFloorsGetTools.IpcToolName, () => BuildingFloorsGetTools.HelpShort, () => BuildingFloorsGetTools.HelpFull),
        Entry(BuildingFloorsCreateTools.IpcToolName, () => BuildingFloorsCreateTools.HelpShort, () => BuildingFloorsCreateTools.HelpFull),
        Entry(BuildingFloorsSetTools.IpcToolName, () => BuildingFloorsSetTools.HelpShort, () => BuildingFloorsSetTools.HelpFull),
        Entry(BuildingFloorsDeleteTools.IpcToolName, () => BuildingFloorsDeleteTools.HelpShort, () => BuildingFloorsDeleteTools.HelpFull),

        Entry(DatabaseListTools.IpcToolName, () => DatabaseListTools.HelpShort, () => DatabaseListTools.HelpFull),
        Entry(DatabaseGetTools.IpcToolName, () => DatabaseGetTools.HelpShort, () => DatabaseGetTools.HelpFull),
        Entry(DatabaseSetTools.IpcToolName, () => DatabaseSetTools.HelpShort, () => DatabaseSetTools.HelpFull),
        Entry(DatabaseDeleteTools.IpcToolName, () => DatabaseDeleteTools.HelpShort, () => DatabaseDeleteTools.HelpFull),

        Entry(TransactionBeginTools.IpcToolName, () => TransactionBeginTools.BeginTransactionShort, () => TransactionBeginTools.BeginTransactionFull),
        Entry(TransactionEndTools.IpcToolName, () => TransactionEndTools.EndTransactionShort, () => TransactionEndTools.EndTransactionFull),

        Entry(ElementsListTools.IpcToolName, () => ElementsListTools.HelpShort, () => ElementsListTools.HelpFull),
        Entry(ElementsGroupTools.IpcToolName, () => ElementsGroupTools.HelpShort, () => ElementsGroupTools.HelpFull),
        Entry(ElementsGetTools.IpcToolName, () => ElementsGetTools.HelpShort, () => ElementsGetTools.HelpFull),
        Entry(ElementsSetTools.IpcToolName, () => ElementsSetTools.HelpShort, () => ElementsSetTools.HelpFull),
        Entry(ElementsRelateTools.IpcToolName, () => ElementsRelateTools.HelpShort, () => ElementsRelateTools.HelpFull),
        Entry(ElementsLocateTools.IpcToolName, () => ElementsLocateTools.HelpShort, () => ElementsLocateTools.HelpFull),
        Entry(ElementsDeleteTools.IpcToolName, () => ElementsDeleteTools.DeleteElementsShort, () => ElementsDeleteTools.DeleteElementsFull),

        Entry(ElementsSpacesCreateTools.IpcToolName, () => ElementsSpacesCreateTools.HelpShort, () => ElementsSpacesCreateTools.HelpFull),
        Entry(ElementsStandardWallsCreateTools.IpcToolName, () => ElementsStandardWallsCreateTools.HelpShort, () => ElementsStandardWallsCreateTools.HelpFull),
        Entry(ElementsStandardWallOpeningsCreateTools.IpcToolName, () => ElementsStandardWallOpeningsCreateTools.HelpShort, () => ElementsStandardWallOpeningsCreateTools.HelpFull),
        Entry(ElementsSurfacesCreateTools.IpcToolName, () => ElementsSurfacesCreateTools.HelpShort, () => ElementsSurfacesCreateTools.HelpFull),
        Entry(ElementsFlowSegmentsCreateTools.IpcToolName, () => ElementsFlowSegmentsCreateTools.HelpShort, () => ElementsFlowSegmentsCreateTools.HelpFull),
        Entry(ElementsObjectsCreateTools.IpcToolName, () => ElementsObjectsCreateTools.HelpShort, () => ElementsObjectsCreateTools.HelpFull),
        Entry(ElementsLogicalCreateTools.IpcToolName, () => ElementsLogicalCreateTools.HelpShort, () => ElementsLogicalCreateTools.HelpFull),

        Entry(ElementsTranslateTools.IpcToolName, () => ElementsTranslateTools.HelpShort, () => ElementsTranslateTools.HelpFull),
        Entry(ElementsRotateTools.IpcToolName, () => ElementsRotateTools.HelpShort, () => ElementsRotateTools.HelpFull),
        Entry(ElementsMirrorTools.IpcToolName, () => ElementsMirrorTools.HelpShort, () => ElementsMirrorTools.HelpFull),

        Entry(OutputsListTools.IpcToolName, () => OutputsListTools.HelpShort, () => OutputsListTools.HelpFull),
        Entry(OutputsGetTools.IpcToolName, () => OutputsGetTools.HelpShort, () => OutputsGetTools.HelpFull),
        Entry(OutputsSetTools.IpcToolName, () => OutputsSetTools.HelpShort, () => OutputsSetTools.HelpFull),
        Entry(OutputsDeleteTools.IpcToolName, () => OutputsDeleteTools.HelpShort, () => OutputsDeleteTools.HelpFull),
    };

    /// <summary>
    /// Must stay declared after CommandEntries, because static field initializers run in textual
    /// order and the array would still be null here otherwise. ToDictionary throws on a duplicate
    /// key, and with OrdinalIgnoreCase two names differing only in case also count as duplicates.
    /// Such a throw would fail type initialization, so every later call into this class would fail
    /// too.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ToolHelpEntry> CommandsByName =
        CommandEntries.ToDictionary(e => e.Name, e => e, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilt on each call rather than cached. The topic list here is typed by hand, so it stays
    /// in step with Render only through manual edits.
    /// </summary>
    private static string BuildIndexText()
    {
        // Names are sorted case-insensitively and joined with a newline plus bullet, and the
        // template supplies the first bullet. For example, names "b" and "A" give "A\n- b", which
        // renders as "- A" and "- b" on separate lines.
        var commands = string.Join("\n- ", CommandEntries.Select(e => e.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

        // The $$ raw string uses double braces for interpolation, so single braces such as { cmd:
        // "<command>" } stay literal text. The closing delimiter sits at column zero, so no
        // indentation is stripped from the lines.
        return
$$"""
IxreVo IPC API help (MCP-Bridge).
Use:
- {{ToolNames.Help}}({ cmd: "<command>", verbosity: "short|full" })
- {{ToolNames.Help}}({ topic: "<topic>", verbosity: "short|full" })

Commands:
- {{commands}}

Topics:
- quickstart
- coords
- scope.elements
- modes.elements
- view.locate
- transactions
- thermal.model

More details via read_skills (canonical docs live in .md):
- ./SKILL.md
- ./chapters/*.md
- ./concepts/*.md
- ./databases/*.md
""";
    }

    /// <summary>
    /// Each argument may be null or whitespace. Every path returns a string and none throws for
    /// unknown input, so callers always get text back.
    /// </summary>
    public static string Render(string? cmd, string? topic, string? verbosity)
    {
        // After trimming and lowercasing, only "full" selects full text, so "FULL " gives full,
        // while null, blank or any other word such as "medium" falls back to short.
        verbosity = string.IsNullOrWhiteSpace(verbosity) ? "short" : verbosity.Trim().ToLowerInvariant();

        // The index appears only when both selectors are blank. If just one is given, its lookup
        // runs, and a miss ends at the not-found message rather than the index.
        if (string.IsNullOrWhiteSpace(cmd) && string.IsNullOrWhiteSpace(topic))
            return BuildIndexText();

        // The command is tried first, so when both are supplied and cmd matches, topic is ignored.
        // An unknown cmd does not stop here: control falls through to the topic lookup.
        if (!string.IsNullOrWhiteSpace(cmd))
        {
            // Trimmed only and not lowercased, because the dictionary comparer already ignores
            // case.
            var c = cmd.Trim();
            // The delegate runs only now, so just the requested command's text is read.
            if (CommandsByName.TryGetValue(c, out var entry))
                return verbosity == "full" ? entry.Full() : entry.Short();
        }

        // Unlike commands, topics are compared after lowercasing, so "QuickStart" matches
        // "quickstart".
        if (!string.IsNullOrWhiteSpace(topic))
        {
            // Each branch below accepts several spellings, and some of them, such as the
            // chapters_get and chapters_set mode topics, are accepted though they do not appear in
            // the index text.
            var t = topic.Trim().ToLowerInvariant();
            // Guide text for this topic lives in this class. For other topics the text comes from
            // the tool classes.
            if (t == "quickstart")
                return verbosity == "full" ? QuickStartFull : QuickStartShort;
            // Both "coords" and "coordinates" reach the same pair of strings.
            if (t == "coords" || t == "coordinates")
                return verbosity == "full" ? CoordsFull : CoordsShort;
            // Chapter mode help is kept on the chapter tool classes, next to the commands it
            // describes.
            if (t == "modes.chapters_get" || t == "chapters_get.modes")
                return verbosity == "full" ? ChaptersGetTools.ChaptersGetModesFull : ChaptersGetTools.ChaptersGetModesShort;
            if (t == "modes.chapters_set" || t == "chapters_set.modes")
                return verbosity == "full" ? ChaptersSetTools.ChaptersSetModesFull : ChaptersSetTools.ChaptersSetModesShort;
            // Three spellings map to the element scope text from ElementsListTools.
            if (t == "scope.elements" || t == "scope_elements" || t == "elements.scope")
                return verbosity == "full" ? ElementsListTools.ScopeElementsFull : ElementsListTools.ScopeElementsShort;
            // Three spellings map to the element mode text, which lives on ElementsGetTools rather
            // than on the list tool.
            if (t == "modes.elements" || t == "elements.modes" || t == "elements_get.modes")
                return verbosity == "full" ? ElementsGetTools.ModesElementsFull : ElementsGetTools.ModesElementsShort;
            // Three spellings map to the viewport locate text from ElementsLocateTools.
            if (t == "view.locate" || t == "locate.view" || t == "view_locate")
                return verbosity == "full" ? ElementsLocateTools.ViewLocateFull : ElementsLocateTools.ViewLocateShort;
            // "undo" is also routed to the transaction text, since it is kept on
            // TransactionBeginTools.
            if (t == "transactions" || t == "transaction" || t == "undo")
                return verbosity == "full" ? TransactionBeginTools.TransactionsFull : TransactionBeginTools.TransactionsShort;
            // The last topic branch, so any unmatched topic falls through to the message below.
            if (t == "thermal.model" || t == "model.thermal")
                return verbosity == "full" ? ThermalModelFull : ThermalModelShort;
        }

        // The message shows the raw, untrimmed arguments, and a null argument shows as empty
        // quotes, for example cmd='' topic='x'.
        return $"No help found for cmd='{cmd}' topic='{topic}'. Call {ToolNames.Help}() for command index.";
    }

    /// <summary>
    /// These guide texts are returned exactly as written. The tool names inside them are plain text
    /// and do not follow the IpcToolName constants used in CommandEntries, so renaming a tool means
    /// editing these strings by hand.
    /// </summary>
    private static readonly string QuickStartShort =
    """
Common tool sequences. All names omit 'ixrevo_' prefix.

1. BOOTSTRAP (always first):
   context_get → read_skill(activeChapter.skillPath, sections:['overview']) → read_skill(requiredConcepts[])

2. QUERY ELEMENTS:
   elements_group(scope,groupBy) → elements_list(scope) → elements_get(handles,mode) → elements_locate(view=frame)

3. CREATE (network or building):
   context_get → read_skill → [chapters_get(typeObjectCatalog) if objects]
   → transaction_begin → create calls → transaction_end → elements_locate(view=frame)

4. MODIFY PROPERTIES:
   elements_get(mode=properties) → transaction_begin → elements_set(mode=properties) → transaction_end

Rules: always context_get first, always read_skill before operating, always wrap mutations in transaction, always locate after create/modify.
Use help(topic='quickstart', verbosity='full') for expanded sequences.
""";

    /// <summary>
    /// Returned for topic "quickstart" with verbosity "full". Because the closing delimiter is at
    /// column zero, the leading spaces inside the text are kept in the output.
    /// </summary>
    private static readonly string QuickStartFull =
    """
Common tool sequences. Names omit 'ixrevo_' prefix.
Details on parameters, geometry, and constraints live in chapter/concept skills — not repeated here.

━━ 1. BOOTSTRAP (always first) ━━
  context_get()
  read_skill(activeChapter.skillPath, sections:['overview'])
  read_skill(activeChapter.skillPath, sections:[specific sections needed for the task])
  read_skill(requiredConcepts[i])  — for each concept listed

Typical chapter sections:
  overview, prerequisites, categories, chapter_props, element_props,
  geometry, design_rules, sync, regulatory, workflow

━━ 2. QUERY ELEMENTS ━━
  elements_group({ scope, groupBy: 'category' })  — understand distribution first
  elements_list({ scope: 'category', categoryId })  — targeted fetch
  elements_get({ handles, mode })  — id|summary|location|properties|labels|bbox|connectors|relations|geometry|results|full
  elements_locate({ handles, select: true, view: 'frame' })

━━ 3. CREATE MEP NETWORK (isNetwork chapters: HS4, HS5, BT, DAC, ICA, etc.) ━━
  context_get()  — confirm activeChapter.isNetwork
  read_skill(chapter + concepts)
  chapters_get({ chapterIds, mode: 'typeObjectCatalog' })  — if inserting objects
  [optional] elements_list/get on chapterId=1 for HE1 room geometry as routing reference
  transaction_begin({ name: 'LLM: ...' })
  elements_flow_segments_create({ flowSegments })  — nodes auto-created, never create fittings manually
  elements_objects_create({ objects })  — fixtures, valves (split pipe at valve location)
  transaction_end({ name: 'LLM: ...', commit: true })
  elements_locate({ handles, view: 'frame' })

━━ 4. CREATE BUILDING MODEL (HE1) ━━
  context_get()  — building.levels for elevations
  read_skill('chapters/he1-edificio.md')
  transaction_begin({ name: 'LLM: ...' })
  elements_spaces_create  — contiguous polygons, elevation = floor level
  elements_standard_walls_create  — axis on space boundary, split at transitions
  elements_standard_wall_openings_create  — doors/windows on wall handles
  elements_surfaces_create  — slabs, roofs, ground_slabs, shading
  transaction_end({ name: 'LLM: ...', commit: true })
  elements_set(mode=properties)  — thermalRole, acousticRole (in its own transaction)
  elements_locate({ view: 'frame' })

━━ 5. MODIFY PROPERTIES ━━
  elements_get({ handles, mode: 'properties' })  — read current values
  transaction_begin → elements_set({ mode: 'properties' }) → transaction_end

━━ RULES ━━
  - Always context_get first — never guess chapter or skillPath.
  - Always read_skill before operating — never guess categoryId or property names.
  - All element mutations require transaction_begin / transaction_end.
  - chapters_set and database_set do NOT require transactions.
  - On error between begin/end: transaction_end(commit=false) to rollback.
  - Coordinates: X=width, Y=depth, Z=height. Meters. Right-handed.
""";

    /// <summary>
    /// The short text for topic "coords" or "coordinates". It holds only the axis convention and
    /// the north angle, so it stays short.
    /// </summary>
    private static readonly string CoordsShort =
    """
GLOBAL model frame: X=width, Y=depth, Z=height. Meters. Right-handed.
North angle (building_get → northOrientationDeg) rotates from +Y to geographic north.
""";

    /// <summary>
    /// The full text for the coordinates topic. Its table of tools and input formats is plain text,
    /// so a change to a tool's geometry parameters does not update it.
    /// </summary>
    private static readonly string CoordsFull =
    """
Coordinate system used by all geometry parameters in the API.

GLOBAL frame:
  - X = width (left–right)
  - Y = depth (front–back)
  - Z = height (up)
  - Units: meters
  - Right-handed (X × Y = Z)

North orientation:
  - building_get → northOrientationDeg
  - Degrees from GLOBAL +Y to geographic north (clockwise in plan).
  - 0° means +Y = north. 90° means +X = north.
  - Used by IxreVo to compute facade solar orientations automatically.

Geometry inputs by tool:
  tool                             | format
  ---------------------------------|----------------------------------------------
  elements_spaces_create           | points2D: [x0,y0, x1,y1, ...] + elevation + height
  elements_standard_walls_create   | points2D: [x0,y0, x1,y1] + elevation + height
  elements_surfaces_create         | points3D: [x0,y0,z0, x1,y1,z1, ...]
  elements_flow_segments_create    | geometry: [x0,y0,z0, x1,y1,z1]
  elements_objects_create          | insert: [x, y, z]
  elements_translate               | delta: [dx, dy, dz]
  elements_rotate                  | origin: [x, y, z]

All values in meters. 2D inputs (points2D) are XY pairs at a given elevation Z.
3D inputs (points3D, insert, delta) are XYZ triples.
""";

    /// <summary>
    /// The short text for topic "thermal.model" or "model.thermal". It only points to other
    /// documents and adds no detail of its own.
    /// </summary>
    private static readonly string ThermalModelShort =
    """
Building analytical model for thermal/acoustic calculations.
Canonical docs: chapters/he1-edificio.md, concepts/building-analysis-model.md, concepts/space-sync.md.
""";

    /// <summary>
    /// The full text for the thermal model topic. It names the role values and document paths as
    /// literal text, and this class never checks them.
    /// </summary>
    private static readonly string ThermalModelFull =
    """
Building analytical model — thermal and acoustic properties on Building (HE1) elements.

Canonical docs (use read_skill):
  - chapters/he1-edificio.md           → categories, geometry rules, creation tools
  - concepts/building-analysis-model.md → thermal roles, acoustic roles, adjacency, regulatory context
  - concepts/space-sync.md             → how MEP chapters consume HE1 spaces

Key concepts:
  - thermalRole ('envelope' | 'interior') on every surface enclosure.
  - acousticRole ('separating' | 'internal') on elements between dwelling units.
  - Spaces need: conditioned, habitable, activity, useUnit.
  - Adjacency is auto-derived from geometry — surfaces must match space faces exactly.
  - MEP chapters sync spaces from HE1 automatically (read-only geometry).

These docs are extensive. Read the chapter skill first, then building-analysis-model only when
working with thermal/acoustic properties or regulatory compliance (CTE DB HE, CTE DB HR, RITE).
""";
}
