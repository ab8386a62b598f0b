/*
 * Serves the read_skill tool: it resolves a relative path under the skills folder next to the
 * executable, reads that markdown file as UTF-8, and returns either the whole text or only the
 * requested '##' sections. HandleToolAsync checks the path, then, when sections are requested,
 * lists the headings once with GetAvailableSections and calls TryReadSection for each name. Both
 * methods split lines the same way, so they agree on which lines are headings. Unknown sections do
 * not fail the call: they are reported through missing_sections, warnings and a message appended
 * to the text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Core {

    // IPC (NDJSON) — spec v1.1.0
    // -------------------------------------------------------
    // REQUEST
    //   { "id":"uuid", "cmd":"read_skill", "args":{ "path":"chapters/hs4-fontaneria.md" } }
    //   { "id":"uuid", "cmd":"read_skill", "args":{ "path":"chapters/hs4-fontaneria.md", "sections":["categories","workflow"] } }
    //
    // SUCCESS RESPONSE
    //   { "available_sections":[...]|null, "missing_sections":[...]|null, "warnings":[...]|null,
    //     "content":[ { "type":"text", "text":"<texto>" } ] }
    //
    // ERROR RESPONSE
    //   -32602 "Invalid params" (missing path, path outside skills/, skill not found)
    //   -32603 "Internal error" (read failure)
    //
    // PREREQ: know the skill path — get it from the chapter index
    //         in the system prompt or from chapters_get.
    //
    // OPERATION
    //   1) Normalizes the requested section name.
    //   2) Scans the '##' headings and locates each requested section.
    //   3) Returns one or more requested '##' sections, or full document.
    // -------------------------------------------------------

    internal static class ReadSkillTools {

        // ---------------- Names ----------------
        public const string IpcToolName = "read_skill";
        public const string McpToolName = "ixrevo_read_skill";
        public const string McpToolTitle = "Read skill";
        public const string McpToolDesc =
            "Reads a skill document (.md) or specific '##' sections. " +
            "Chapter skill sections: overview, prerequisites, categories, chapter_props, element_props, geometry, design_rules, sync, regulatory, workflow, results. " +
            "Concepts skill sections: overview, reference, examplesPREREQ: know the skill path — get it from the chapter index in the system prompt or from chapters_get.";

        /// <summary>
        /// Trims, collapses every run of whitespace to a single space and lowercases with the
        /// invariant culture, so '  Design   Rules ' and 'design rules' compare equal. Other
        /// characters such as underscores are kept, so 'design_rules' only matches a heading that
        /// itself reads design_rules.
        /// </summary>
        private static string NormalizeSectionName(string value) {
            return string.Join(
                ' ',
                value.Trim()
                    .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                .ToLowerInvariant();
        }

        /// <summary>
        /// Collects the heading text of every line that starts with exactly '## ', in document
        /// order and not normalized, for use in the not-found messages. CRLF and lone CR are first
        /// turned into LF, so files with any line ending split the same way. A '### ' line is not
        /// listed because its third character is '#', not a space.
        /// </summary>
        private static List<string> GetAvailableSections(string markdown) {
            var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var available = new List<string>();
            for (int i = 0; i < lines.Length; i++) {
                // The line is not trimmed: a heading with leading spaces is not recognized.
                var line = lines[i];
                if (line.StartsWith("## ", StringComparison.Ordinal)) {
                    available.Add(line.Substring(3).Trim());
                }
            }
            return available;
        }

        /// <summary>
        /// Returns the first heading whose normalized text equals the normalized request, plus
        /// every line up to but not including the next '## ' heading or the end of the file. Deeper
        /// '### ' headings stay inside the section, and later headings with the same name are never
        /// reached. Example: for lines ['## A','x','## B','y'], asking for 'a' gives start 0 and
        /// end 2, so the result is '## A\nx'.
        /// </summary>
        private static bool TryReadSection(
                string markdown,
                string sectionName,
                List<string> availableSections,
                out string? sectionContent,
                out string? error) {
            sectionContent = null;
            error = null;

            if (string.IsNullOrWhiteSpace(sectionName)) {
                error = "Missing 'section' argument.";
                return false;
            }

            var normalized = NormalizeSectionName(sectionName);
            var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int start = -1;
            int end = lines.Length;

            for (int i = 0; i < lines.Length; i++) {
                var line = lines[i];
                if (line.StartsWith("## ", StringComparison.Ordinal)) {
                    var headingText = NormalizeSectionName(line.Substring(3).Trim());
                    if (start < 0) {
                        if (headingText == normalized) {
                            start = i;
                        }
                        continue;
                    }
                    end = i;
                    break;
                }
            }

            if (start < 0) {
                var available = availableSections.Count == 0
                    ? "No '##' sections found in skill."
                    : $"Available sections: {string.Join(", ", availableSections)}";
                error = $"Section not found: {sectionName}. {available}";
                return false;
            }

            // The range end is exclusive. Trailing empty lines become trailing newlines after the
            // join and are trimmed off, while the heading line stays at the top.
            sectionContent = string.Join("\n", lines[start..end]).TrimEnd('\n');
            return true;
        }

        private static string BuildMissingSectionsMessage(
                List<string> missingSections,
                List<string> availableSections) {
            var available = availableSections.Count == 0
                ? "No '##' sections found in skill."
                : $"Available sections: {string.Join(", ", availableSections)}";
            return $"Sections not found: {string.Join(", ", missingSections)}. {available}";
        }

        // ---------------- Handlers ----------------
        public static Task<object> HandleToolAsync(
                JsonElement idEl,
                JsonElement? arguments,
                ToolCallContext ctx) {
            // Runs synchronously and wraps every outcome in a completed task. Non-string entries
            // in sections are dropped, and a JSON null string becomes an empty name that is
            // skipped later.
            string? path = null;
            List<string>? sections = null;

            if (arguments is JsonElement args && args.ValueKind == JsonValueKind.Object) {
                if (args.TryGetProperty("path", out var pathEl) &&
                    pathEl.ValueKind == JsonValueKind.String)
                    path = pathEl.GetString();

                if (args.TryGetProperty("sections", out var sectionsEl) &&
                    sectionsEl.ValueKind == JsonValueKind.Array) {
                    sections = new List<string>();
                    foreach (var item in sectionsEl.EnumerateArray()) {
                        if (item.ValueKind == JsonValueKind.String)
                            sections.Add(item.GetString() ?? string.Empty);
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(path))
                return Task.FromResult<object>(JSonHelper.MakeErrorInvalidParams(idEl, "Missing 'path' argument."));

            // Backslashes become forward slashes and outer slashes are removed, so
            // '\chapters\a.md' becomes 'chapters/a.md'. Any '..' in the result, even inside a file
            // name, and any rooted path are rejected before the file system is touched.
            var normalized = path.Replace('\\', '/').Trim('/');
            if (normalized.Contains("..") || Path.IsPathRooted(normalized))
                return Task.FromResult<object>(JSonHelper.MakeError(idEl, -32602,
                                  "Invalid params", "Path must be relative and within skills/."));

            // The skills folder is resolved against the application's base directory, not the
            // current working directory.
            var skillPath = Path.Combine(AppContext.BaseDirectory, "skills", normalized);
            if (!File.Exists(skillPath))
                return Task.FromResult<object>(JSonHelper.MakeError(idEl, -32602,
                                  "Invalid params", "Skill not found: " + normalized));

            try {
                var content = File.ReadAllText(skillPath, Encoding.UTF8);
                List<string>? available = null;
                List<string>? missing = null;

                // An absent or empty sections list returns the whole file, with available_sections
                // and missing_sections left null. A list made only of blank names also returns the
                // whole file, but with an empty missing list. A name that is listed twice yields
                // its section twice.
                if (sections != null && sections.Count > 0) {
                    available = GetAvailableSections(content);
                    var found = new List<string>();
                    missing = new List<string>();
                    foreach (var section in sections) {
                        if (string.IsNullOrWhiteSpace(section))
                            continue;
                        if (!TryReadSection(content, section, available, out var sectionContent, out _)) {
                            missing.Add(section);
                            continue;
                        }
                        found.Add(sectionContent!);
                    }

                    // Found sections are joined with a blank line in request order. The
                    // missing-sections message is appended after them, or replaces the text
                    // entirely when none matched, so a call with only unknown names still
                    // succeeds.
                    if (found.Count > 0) {
                        content = string.Join("\n\n", found);
                    }

                    if (missing.Count > 0) {
                        var warning = BuildMissingSectionsMessage(missing, available);
                        content = found.Count > 0
                            ? $"{content}\n\n{warning}"
                            : warning;
                    }
                }

                return Task.FromResult<object>(JSonHelper.MakeResult(idEl, new {
                    available_sections = available,
                    missing_sections = missing,
                    warnings = missing is { Count: > 0 }
                        ? new[] { BuildMissingSectionsMessage(missing, available ?? new List<string>()) }
                        : null,
                    content = new object[] {
                        new { type = "text", text = content }
                    }
                }));
            } catch (Exception ex) {
                // Read failures, such as a locked file or denied access, come back as -32603 with
                // the exception message.
                return Task.FromResult<object>(JSonHelper.MakeError(idEl, -32603,
                                  "Internal error", ex.Message));
            }
        }

        public static ToolSpec GetToolSpec()
            => ToolCommon.ReadOnlyTool(
                McpToolName,
                McpToolDesc,
                Schema.Obj(new Dictionary<string, object>() {
                    ["path"] = Schema.Str("Ruta relativa al skill. Ejemplos: 'chapters/hs4-fontaneria.md', 'concepts/node-model.md'"),
                    ["sections"] = Schema.Arr(Schema.Str("Nombre de una seccion '##' a devolver."), "Lista de secciones '##' a devolver. Si se omite, devuelve el skill completo.")
                }, required: new[] { "path" }),
                McpToolTitle);
    }
}
