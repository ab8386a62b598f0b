using System.Text.Json;

namespace ElvoLio.Features.Database
{
    internal static class DatabaseToolResponseHelper
    {
        /// <summary>
        /// The name is trimmed and loses its directory and last extension, so " data/Pipes.v2.json
        /// " gives "databases/Pipes.v2.md".
        /// </summary>
        public static string BuildDatabaseSkillPath(string databaseFile)
        {
            string stem = Path.GetFileNameWithoutExtension((databaseFile ?? string.Empty).Trim());
            return "databases/" + stem + ".md";
        }

        public static string EnrichResultWithSkillPath(string talsavanResponseJson, string database, bool forceDatabase = false)
        {
            // The document is disposed when the method exits, so every value that is kept is first
            // turned into a standalone object by deserializing its raw text.
            using var doc = JsonDocument.Parse(talsavanResponseJson);
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
                return talsavanResponseJson;

            if (!root.TryGetProperty("result", out var resultEl) || resultEl.ValueKind != JsonValueKind.Object)
                return talsavanResponseJson;

            var rootDict = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.NameEquals("result"))
                    continue;

                rootDict[prop.Name] = JsonSerializer.Deserialize<object?>(prop.Value.GetRawText());
            }

            var resultDict = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var prop in resultEl.EnumerateObject())
                resultDict[prop.Name] = JsonSerializer.Deserialize<object?>(prop.Value.GetRawText());

            // Without forceDatabase, a database name already in the reply is kept, and the skill
            // path is derived from that kept name.
            if (forceDatabase || !resultDict.ContainsKey("database"))
                resultDict["database"] = database;
            else if (resultEl.GetProperty("database") is { ValueKind: JsonValueKind.String } keptEl)
                database = keptEl.GetString()!;

            // If result.database exists but is not a string, the skill path is built from the
            // database argument instead.
            resultDict["skillPath"] = BuildDatabaseSkillPath(database);
            rootDict["result"] = resultDict;
            return JsonSerializer.Serialize(rootDict);
        }

        /// <summary>
        /// Replaces the file names in result.availableDatabases with objects holding file and
        /// skillPath; any other properties of result are dropped.
        /// </summary>
        public static string EnrichAvailableDatabasesResponse(string talsavanResponseJson)
        {
            using var doc = JsonDocument.Parse(talsavanResponseJson);
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
                return talsavanResponseJson;

            if (!root.TryGetProperty("result", out var resultEl) || resultEl.ValueKind != JsonValueKind.Object)
                return talsavanResponseJson;

            if (!resultEl.TryGetProperty("availableDatabases", out var filesEl) || filesEl.ValueKind != JsonValueKind.Array)
                return talsavanResponseJson;

            var entries = new List<Dictionary<string, object?>>(filesEl.GetArrayLength());
            foreach (var fileEl in filesEl.EnumerateArray())
            {
                // Non-string and blank entries are skipped, so ["pipes.json", 5, " "] yields one
                // entry, {file: "pipes.json", skillPath: "databases/pipes.md"}.
                if (fileEl.ValueKind != JsonValueKind.String)
                    continue;

                string file = (fileEl.GetString() ?? string.Empty).Trim();
                if (file.Length == 0)
                    continue;

                entries.Add(new(StringComparer.Ordinal)
                {
                    ["file"] = file,
                    ["skillPath"] = BuildDatabaseSkillPath(file)
                });
            }

            var rootDict = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.NameEquals("result"))
                    continue;

                rootDict[prop.Name] = JsonSerializer.Deserialize<object?>(prop.Value.GetRawText());
            }

            rootDict["result"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["availableDatabases"] = entries
            };

            return JsonSerializer.Serialize(rootDict);
        }
    }
}
