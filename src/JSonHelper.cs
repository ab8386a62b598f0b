using System.Text.Json;

namespace ElvoLio;

/// <summary>
/// Respuestas JSON-RPC 2.0 y lectores de argumentos compartidos por los handlers.
/// </summary>
internal static class JSonHelper
{
    // ---------------- Replies ----------------

    /// <summary>The id is echoed exactly as the request sent it.</summary>
    public static object MakeResult(JsonElement idEl, object result) =>
        new { jsonrpc = "2.0", id = idEl, result };

    public static object MakeError(JsonElement idEl, int code, string message, object? data) =>
        new { jsonrpc = "2.0", id = idEl, error = new { code, message, data } };

    public static object MakeErrorInvalidParams(JsonElement idEl, string detail) =>
        MakeError(idEl, -32602, "Invalid params", detail);

    public static object MakeErrorInternal(JsonElement idEl, string detail) =>
        MakeError(idEl, -32603, "Internal error", detail);

    /// <summary>
    /// A tool error is a normal result with isError=true, so the assistant can read what failed.
    /// </summary>
    public static object MakeToolError(JsonElement idEl, string code, string message, string? detail) =>
        MakeResult(idEl, new
        {
            content = new object[] { new { type = "text", text = $"{code}: {message} {detail}".TrimEnd() } },
            isError = true,
        });

    // ---------------- Argument readers ----------------

    /// <summary>
    /// True only for a present whole number in Int32 range; absent and invalid both give false.
    /// </summary>
    public static bool TryGetInt32(JsonElement obj, string name, out int value)
    {
        value = 0;
        return obj.ValueKind == JsonValueKind.Object &&
               obj.TryGetProperty(name, out var el) &&
               el.ValueKind == JsonValueKind.Number &&
               el.TryGetInt32(out value);
    }

    /// <summary>True only for an array of exactly three numbers.</summary>
    public static bool TryReadVec3Array(JsonElement el, out double x, out double y, out double z)
    {
        x = y = z = 0;
        if (el.ValueKind != JsonValueKind.Array || el.GetArrayLength() != 3)
            return false;
        return TryNumber(el[0], out x) && TryNumber(el[1], out y) && TryNumber(el[2], out z);
    }

    private static bool TryNumber(JsonElement el, out double v)
    {
        v = 0;
        return el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out v);
    }

    /// <summary>
    /// Absent or null gives null (current chapter); 0 is a valid id; anything but an integer fails
    /// with a ready -32602 reply.
    /// </summary>
    public static bool TryReadOptionalChapterId(JsonElement args, JsonElement idEl, out int? chapterId, out object? error)
    {
        chapterId = null;
        error = null;
        if (!args.TryGetProperty("chapterId", out var el) || el.ValueKind == JsonValueKind.Null)
            return true;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int v))
        {
            chapterId = v;
            return true;
        }
        error = MakeErrorInvalidParams(idEl, "chapterId must be an integer");
        return false;
    }

    /// <summary>
    /// Reads an optional string property. Absent gives null; null gives null when
    /// treatNullAsMissing or allowNull, else it fails as a non-string. trim/trimWhitespace trim the
    /// value; an empty value fails when !allowEmpty or treatEmptyAsError. The error starts with the
    /// property name so callers can prefix it.
    /// </summary>
    public static bool TryGetOptionalString(in JsonElement el, string name, out string? value, out string error,
        bool allowEmpty = true, bool allowNull = false, bool trim = false, bool trimWhitespace = false,
        bool treatNullAsMissing = true, bool treatEmptyAsError = false)
    {
        value = null;
        error = string.Empty;
        if (!el.TryGetProperty(name, out var p))
            return true;
        if (p.ValueKind == JsonValueKind.Null && (treatNullAsMissing || allowNull))
            return true;
        if (p.ValueKind != JsonValueKind.String)
        {
            error = $"{name} must be a string";
            return false;
        }
        var s = p.GetString() ?? string.Empty;
        if (trim || trimWhitespace)
            s = s.Trim();
        if (s.Length == 0 && (!allowEmpty || treatEmptyAsError))
        {
            error = $"{name} must be a non-empty string";
            return false;
        }
        value = s;
        return true;
    }

    /// <summary>
    /// Reads an optional IFC GUID: 22 characters of 0-9 A-Z a-z _ $. Blank counts as absent.
    /// </summary>
    public static bool TryGetOptionalIfcGuid22(in JsonElement el, string name, out string? value, out string error,
        bool trimWhitespace = false, bool allowEmpty = true, bool treatNullAsMissing = true)
    {
        if (!TryGetOptionalString(el, name, out value, out error, allowEmpty: allowEmpty,
                trimWhitespace: trimWhitespace, treatNullAsMissing: treatNullAsMissing))
            return false;
        if (string.IsNullOrWhiteSpace(value))
        {
            value = null;
            return true;
        }
        if (value.Length != 22 || !value.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '$'))
        {
            value = null;
            error = $"{name} must be a 22-character IFC GUID (0-9 A-Z a-z _ $)";
            return false;
        }
        return true;
    }
}
