/*
 * Exposes a screenshot of the active IxreVo viewport as an MCP tool by forwarding the request to
 * TalsaVan and reshaping its reply. HandleToolAsync reads pid, maxWidth, format and returnMode,
 * turning unknown values into the defaults, and passes them to WrapTalsavanScreenshotAsync. That
 * method sends the call through ctx.Talsavan and parses the reply into a ScreenshotPayload with
 * TryParseSuccessPayload. It then builds an inline base64 image item, a JSON summary text item, or
 * both. TalsaVan writes the image to a temporary file, which is deleted here in image mode and
 * left in place when the caller asked for its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Core {
    // IPC (NDJSON) — viewport_screenshot_capture
    // REQUEST:
    //   { "id":"uuid", "cmd":"viewport_screenshot_capture",
    //     "args":{
    //       "maxWidth":<int>,
    //       "format":"png|jpg",
    //       "returnMode":"image|file|both"
    //     } }
    // RESPONSE: { "id":"uuid","ok":true,"result":{ "tempFilePath":"<abs>", "format":"png|jpg"|"jpeg", "mimeType":"image/png"|"image/jpeg", "width":<int>, "height":<int> }, "error":null, ... }
    // ERROR ex: { "id":"uuid","ok":false,"result":null,"error":{ "code":"no_instance|ambiguous_pid|viewport_capture_failed","message":"..." },
    //             "context":{ "time_ms":<int> } }
    // NOTES:
    // - Captures the active IxreVo viewport.
    // - Height is computed preserving the viewport aspect ratio.
    // - format accepts 'png' or 'jpg'; returned mimeType reflects the real file format.
    // - The IPC layer returns tempFilePath plus output metadata; the MCP bridge decides whether the final tool response should include inline image content, a file path, or both.
    //
    // OPERATION
    // 1) Resolves exactly one IxreVo instance (optional pid).
    // 2) Calls TalsaVan capture screenshot.
    // 3) Returns metadata for the temporary screenshot file.
    internal static class ViewportScreenshotCaptureTools {
        public const string IpcToolName = "viewport_screenshot_capture";
        public const string McpToolName = "ixrevo_viewport_screenshot_capture";
        public const string McpToolTitle = "Capture viewport screenshot";

        public const string McpToolDesc =
            "Capture a screenshot of the current IxreVo viewport and return it as an MCP image, a file path, or both.";

        /// <summary>
        /// Values taken from a successful TalsaVan reply: the normalized format and mime type, the
        /// reported pixel size (0 when absent), and the temporary file path, which is never blank.
        /// </summary>
        private readonly record struct ScreenshotPayload(
                string Format,
                string MimeType,
                int Width,
                int Height,
                string FilePath);

        // ---------------- Handlers ----------------

        public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx) {
            // The pid is read from the raw arguments by ToolCallContext.ExtractPid and is passed
            // on to CallAsync unchanged.
            int? pid = ToolCallContext.ExtractPid(arguments);
            int maxWidth = 1280;
            string format = "png";
            string returnMode = "image";

            // Arguments that are not an object, such as null or an array, keep the defaults.
            if (arguments is JsonElement args && args.ValueKind == JsonValueKind.Object) {
                // Only a JSON number that fits in a 32-bit integer replaces the default, so 12.5
                // or 1e10 keep 1280. Zero and negative values are not filtered here; the schema's
                // minimum of 1 only describes the argument to clients.
                if (args.TryGetProperty("maxWidth", out var widthEl) &&
                        widthEl.ValueKind == JsonValueKind.Number &&
                        widthEl.TryGetInt32(out var parsedWidth)) {
                    maxWidth = parsedWidth;
                }

                if (args.TryGetProperty("format", out var formatEl) &&
                        formatEl.ValueKind == JsonValueKind.String) {
                    // Normalization means that an unrecognized format such as 'gif' becomes 'png'
                    // and an unrecognized returnMode becomes 'image', rather than producing an
                    // error.
                    format = NormalizeFormat(formatEl.GetString());
                }

                if (args.TryGetProperty("returnMode", out var returnModeEl) &&
                        returnModeEl.ValueKind == JsonValueKind.String) {
                    returnMode = NormalizeReturnMode(returnModeEl.GetString());
                }
            }

            // The same normalized returnMode is sent to TalsaVan and used locally to shape the
            // response.
            return await WrapTalsavanScreenshotAsync(
                idEl,
                ctx,
                pid,
                cmd: IpcToolName,
                args: new { maxWidth, format, returnMode },
                returnMode: returnMode,
                timeoutOverride: ctx.DefaultTimeoutMs)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Every argument is optional. pid is added by ToolCommon.WithPid, and the listed defaults
        /// match the ones set in HandleToolAsync.
        /// </summary>
        public static ToolSpec GetToolSpec()
            => ToolCommon.ReadOnlyTool(
                McpToolName,
                McpToolDesc,
                Schema.Obj(ToolCommon.WithPid(new Dictionary<string, object> {
                    ["maxWidth"] = new {
                        type = "integer",
                        description = "Maximum horizontal bitmap size in pixels. The output height is computed automatically preserving aspect ratio.",
                        minimum = 1,
                        @default = 1280
                    },
                    ["format"] = new {
                        type = "string",
                        description = "Output image format.",
                        @enum = new[] { "png", "jpg" },
                        @default = "png"
                    },
                    ["returnMode"] = new {
                        type = "string",
                        description = "How the screenshot should be exposed to the MCP client: inline MCP image, file path, or both.",
                        @enum = new[] { "image", "file", "both" },
                        @default = "image"
                    }
                }, null), required: Array.Empty<string>()),
                McpToolTitle);

        /// <summary>
        /// Compact and full help texts for this tool. They describe the MCP-side output shaped by
        /// WrapTalsavanScreenshotAsync, not the raw TalsaVan reply.
        /// </summary>
        public static readonly string HelpShort =
@"ixrevo_viewport_screenshot_capture
Input: pid?, maxWidth?, format?('png'|'jpg'), returnMode?('image'|'file'|'both')
Output:
- image mode: MCP image content item
- file mode: text/structured metadata with filePath
- both mode: inline MCP image plus filePath metadata
Errors: no_instance, ambiguous_pid, viewport_capture_failed.";

        public static readonly string HelpFull =
@"ixrevo_viewport_screenshot_capture (full)
Captures the current IxreVo viewport and exposes the screenshot as an inline MCP image, a file path, or both.

Input:
- pid? (int)
- maxWidth? (int, default 1280): maximum horizontal size in pixels
- format? ('png'|'jpg', default 'png')
- returnMode? ('image'|'file'|'both', default 'image')

Output:
- Common metadata:
  - format (string)
  - mimeType (string)
  - width (int)
  - height (int)
  - returnMode (string)
- image mode:
  - content[0] = { type:'image', mimeType:'image/png|image/jpeg', data:'<base64>' }
- file mode:
  - filePath (string) in structured metadata
  - text content item with compact JSON metadata
- both mode:
  - inline MCP image content item
  - filePath (string) in structured metadata
  - text content item with compact JSON metadata

Notes:
- Height is computed preserving the original aspect ratio.
- The IPC writes a temporary image file and the MCP bridge decides whether to inline it, keep the path, or both.
- Temporary files are deleted automatically when returnMode='image'. They are kept when returnMode='file' or 'both'.
- This tool is read-only from the MCP point of view.

Errors:
- no_instance
- ambiguous_pid
- no_main_window
- no_active_document
- viewport_capture_failed";

        // ---------------- Internal helpers ----------------

        private static async Task<object> WrapTalsavanScreenshotAsync(
                JsonElement idEl,
                ToolCallContext ctx,
                int? pid,
                string cmd,
                object args,
                string returnMode,
                int? timeoutOverride = null) {
            // When timeoutOverride is null the context default applies, which is also the value
            // HandleToolAsync passes explicitly.
            int effectiveTimeout = timeoutOverride ?? ctx.DefaultTimeoutMs;
            string talsavanResponseJson = await ctx.Talsavan.CallAsync(pid, cmd, args, effectiveTimeout).ConfigureAwait(false);
            // Any non-success or unparsable reply, including TalsaVan errors, is passed through
            // verbatim as text content instead of becoming an MCP error.
            if (!TryParseSuccessPayload(talsavanResponseJson, out var screenshot)) {
                return JSonHelper.MakeResult(idEl, new {
                        content = new object[] {
                            new { type = "text", text = talsavanResponseJson }
                        }
                    });
            }

            // returnMode is already normalized, so exactly one case holds: 'image' sets only the
            // inline flag, 'file' only the file flag, and 'both' sets both.
            var content = new List<object>();
            bool returnInline = returnMode is "image" or "both";
            bool returnFile = returnMode is "file" or "both";

            try {
                if (returnInline) {
                    // The whole file is read into memory and base64 encoded, which grows it by
                    // about a third: every 3 bytes become 4 characters, so a 300 KB PNG becomes
                    // roughly 400 KB of text. A read failure leaves this method as an exception
                    // after the finally block has run.
                    var data = Convert.ToBase64String(File.ReadAllBytes(screenshot.FilePath));
                    content.Add(new {
                        type = "image",
                        mimeType = screenshot.MimeType,
                        data
                    });
                }

                // The text item carries the same metadata as structuredContent, including the
                // path, serialized as compact JSON by BuildFileSummaryText.
                if (returnFile) {
                    content.Add(new {
                        type = "text",
                        text = BuildFileSummaryText(screenshot, returnMode)
                    });
                }

                // On this success path structuredContent is always present. filePath is null
                // unless the file was requested, and inlineImage records whether image data was
                // embedded.
                return JSonHelper.MakeResult(idEl, new {
                    content = content.ToArray(),
                    structuredContent = new {
                        format = screenshot.Format,
                        mimeType = screenshot.MimeType,
                        width = screenshot.Width,
                        height = screenshot.Height,
                        filePath = returnFile ? screenshot.FilePath : null,
                        returnMode,
                        inlineImage = returnInline
                    }
                });
            } finally {
                // Runs whether the result was built or an exception escaped, so in image mode the
                // temporary file is removed even after a failed read. In file and both modes the
                // file is kept, because the returned path must stay valid for the client.
                if (!returnFile) {
                    TryDeleteFile(screenshot.FilePath);
                }
            }
        }

        /// <summary>
        /// Accepts only a JSON object whose ok is the literal true, whose result is an object, and
        /// whose result.tempFilePath is a non-blank string; an ok of "true" as a string or a
        /// missing path fails. Other fields fall back: format to png, mimeType to the one derived
        /// from format, width and height to 0. Any exception, including malformed JSON, returns
        /// false and leaves screenshot at its default.
        /// </summary>
        private static bool TryParseSuccessPayload(string talsavanResponseJson, out ScreenshotPayload screenshot) {
            screenshot = default;

            try {
                using var doc = JsonDocument.Parse(talsavanResponseJson);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) {
                    return false;
                }

                if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True) {
                    return false;
                }

                if (!root.TryGetProperty("result", out var resultEl) || resultEl.ValueKind != JsonValueKind.Object) {
                    return false;
                }

                if (!resultEl.TryGetProperty("tempFilePath", out var filePathEl) || filePathEl.ValueKind != JsonValueKind.String) {
                    return false;
                }

                var filePath = filePathEl.GetString();
                if (string.IsNullOrWhiteSpace(filePath)) {
                    return false;
                }

                var format = resultEl.TryGetProperty("format", out var formatEl) && formatEl.ValueKind == JsonValueKind.String
                    ? NormalizeFormat(formatEl.GetString())
                    : "png";

                // The mime type reported by TalsaVan wins when it is png or jpeg, even if it
                // disagrees with format. Anything else is derived from the format.
                var mimeType = resultEl.TryGetProperty("mimeType", out var mimeEl) && mimeEl.ValueKind == JsonValueKind.String
                    ? NormalizeMimeType(mimeEl.GetString(), format)
                    : FormatToMimeType(format);

                int width = resultEl.TryGetProperty("width", out var widthEl) &&
                        widthEl.ValueKind == JsonValueKind.Number &&
                        widthEl.TryGetInt32(out var parsedWidth)
                    ? parsedWidth
                    : 0;

                int height = resultEl.TryGetProperty("height", out var heightEl) &&
                        heightEl.ValueKind == JsonValueKind.Number &&
                        heightEl.TryGetInt32(out var parsedHeight)
                    ? parsedHeight
                    : 0;

                screenshot = new ScreenshotPayload(format, mimeType, width, height, filePath);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Uses default JsonSerializer options, so the property names appear exactly as written and
        /// the output has no indentation.
        /// </summary>
        private static string BuildFileSummaryText(ScreenshotPayload screenshot, string returnMode) {
            return JsonSerializer.Serialize(new {
                format = screenshot.Format,
                mimeType = screenshot.MimeType,
                width = screenshot.Width,
                height = screenshot.Height,
                filePath = screenshot.FilePath,
                returnMode
            });
        }

        /// <summary>
        /// Best effort: a missing file is skipped, and any deletion error, such as the file still
        /// being locked, is swallowed, leaving the file on disk.
        /// </summary>
        private static void TryDeleteFile(string filePath) {
            try {
                if (File.Exists(filePath)) {
                    File.Delete(filePath);
                }
            } catch {
            }
        }

        /// <summary>
        /// Trimmed and case-insensitive: ' JPEG ' and 'jpg' both give 'jpg', while null, empty or
        /// any other value gives 'png'. Only these two values ever leave this method.
        /// </summary>
        private static string NormalizeFormat(string? format) {
            var normalized = (format ?? "png").Trim().ToLowerInvariant();
            if (normalized == "jpeg") normalized = "jpg";
            return normalized == "jpg" ? "jpg" : "png";
        }

        /// <summary>
        /// Null maps to 'image', ' BOTH ' becomes 'both', and anything outside image, file and both
        /// falls back to 'image'.
        /// </summary>
        private static string NormalizeReturnMode(string? returnMode) {
            var normalized = (returnMode ?? "image").Trim().ToLowerInvariant();
            return normalized is "image" or "file" or "both" ? normalized : "image";
        }

        /// <summary>
        /// Keeps image/png and image/jpeg and maps the nonstandard image/jpg to image/jpeg. Any
        /// other value, such as image/webp with format 'jpg', is replaced by the type derived from
        /// the format, here image/jpeg.
        /// </summary>
        private static string NormalizeMimeType(string? mimeType, string format) {
            var normalized = (mimeType ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "image/jpg") {
                return "image/jpeg";
            }

            return normalized is "image/png" or "image/jpeg"
                ? normalized
                : FormatToMimeType(format);
        }

        /// <summary>
        /// Any format other than 'jpg' maps to image/png.
        /// </summary>
        private static string FormatToMimeType(string format)
            => format == "jpg" ? "image/jpeg" : "image/png";
    }
}
