/*
 * Runs a line-based JSON request loop over the given reader and writer until input ends or the
 * dispatcher sets ShouldExit. Each non-blank line is parsed and handed to DispatchAsync, and a
 * non-null response is serialised with the dispatcher's options, written and flushed. Bad JSON,
 * dispatch failures and write failures are logged to stderr and the loop carries on.
 */
using ElvoLio.Rpc;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElvoLio.Rpc;

internal sealed class RpcServer
{
	private readonly IRpcDispatcher _dispatcher;

	public RpcServer(IRpcDispatcher dispatcher)
	{
		_dispatcher = dispatcher;
	}

	public async Task RunAsync(TextReader stdin, TextWriter stdout)
	{
		while (true)
		{
			var line = await stdin.ReadLineAsync();
			if (line is null)
				break;

			line = line.Trim();
			if (line.Length == 0)
				continue;

			JsonDocument doc;
			try
			{
				doc = JsonDocument.Parse(line);
			}
			catch (Exception e)
			{
				try
				{
					Console.Error.WriteLine($"[IxreVo.MCP.Bridge] Bad JSON: {e.Message}. Line: {line}");
				}
				catch
				{
				}

				// Unparseable lines get no reply at all, since no id can be read from them.
				continue;
			}

			try
			{
				object? response;

				try
				{
					response = await _dispatcher.DispatchAsync(doc.RootElement).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					try
					{
						Console.Error.WriteLine($"[IxreVo.MCP.Bridge] Fatal dispatch exception: {e}");
					}
					catch
					{
					}

					// An error reply is only possible when the request is an object with an id.
					// Otherwise, a null response means nothing is written.
					response = doc.RootElement.ValueKind == JsonValueKind.Object &&
					           doc.RootElement.TryGetProperty("id", out var idEl)
						? JSonHelper.MakeError(idEl, -32603, "Internal error", e.Message)
						: null;
				}

				if (response is null)
				{
					if (_dispatcher.ShouldExit)
						break;

					continue;
				}

				var payload = JsonSerializer.Serialize(response, _dispatcher.JsonOptions);
				await stdout.WriteLineAsync(payload).ConfigureAwait(false);
				await stdout.FlushAsync().ConfigureAwait(false);

				if (_dispatcher.ShouldExit)
					break;
			}
			catch (Exception e)
			{
				try
				{
					Console.Error.WriteLine($"[IxreVo.MCP.Bridge] Fatal response exception: {e}");
				}
				catch
				{
				}
			}
			finally
			{
				// Disposal waits until after serialisation, because the error reply built above
				// holds an id element that still points into this document.
				doc.Dispose();
			}
		}
	}
}
