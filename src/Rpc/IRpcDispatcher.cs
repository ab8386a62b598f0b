/*
 * Contract that turns a parsed JSON request root into a response object and exposes the serializer
 * options and an exit flag.
 */
using System.Text.Json;

namespace ElvoLio.Rpc;

internal interface IRpcDispatcher
{
    JsonSerializerOptions JsonOptions { get; }
    bool ShouldExit { get; }
    Task<object> DispatchAsync(JsonElement root);
}
