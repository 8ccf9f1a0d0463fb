/*
 * Tests of the pipe protocol. It checks a JSON round trip of a PipeResponse with a typed payload,
 * and a PipeSession pair over a real named pipe carrying command, response and event envelopes
 * tied by correlation id. It also checks CommandDispatcher routing, including failed responses for
 * a command with no handler or a handler that throws.
 */
using System.IO.Pipes;
using System.Text.Json;
using PelraNia.Communication.Commands;
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;
using PelraNia.Communication.Models;

namespace PelraNia.Tests;

public sealed class CommunicationTests
{
    [Fact]
    public void ResponsePayloadIsReadBackWithItsType()
    {
        var state = new ProjectState("shop", ServiceState.Running, "8.4.18", [new AliasEntry("/shop", "", Actions.Add)]);
        var json = JsonSerializer.Serialize(PipeResponse.Ok(state, "done"), PipeJsonOptions.Options);

        // Shows the shared options write enums as names and properties in camelCase.
        Assert.Contains("\"status\":\"Running\"", json);
        var back = JsonSerializer.Deserialize<PipeResponse>(json, PipeJsonOptions.Options)!.GetPayload<ProjectState>()!;
        // Tuples compare three fields in one assert; Aliases is checked separately with
        // Assert.Equal, which compares collections item by item.
        Assert.Equal((state.AppName, state.Status, state.PhpVersion), (back.AppName, back.Status, back.PhpVersion));
        Assert.Equal(state.Aliases, back.Aliases);
    }

    [Fact]
    public async Task SessionCarriesEnvelopesAcrossARealPipe()
    {
        // A unique name keeps parallel or repeated runs from meeting an existing pipe.
        var name = "pelrania-test-" + Guid.NewGuid().ToString("N");
        await using var serverStream = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var clientStream = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Connection and wait must run together; awaiting either alone would wait for a peer that
        // never arrives.
        await Task.WhenAll(serverStream.WaitForConnectionAsync(), clientStream.ConnectAsync());
        await using var server = new PipeSession(serverStream);
        // Not in a using, because it is disposed by hand later to test end of stream.
        var client = new PipeSession(clientStream);

        // The id returned here must come back on both the received command and the response.
        var id = await client.SendCommandAsync(new PipeCommand(CommandType.RemoveProject, "shop"));
        var command = (await server.ReadAsync(CancellationToken.None))!;
        Assert.Equal((MessageKind.Command, id), (command.Kind, command.CorrelationId));
        Assert.Equal(new PipeCommand(CommandType.RemoveProject, "shop"), command.GetPayload<PipeCommand>());

        await server.SendResponseAsync(PipeResponse.Fail("no"), id, CancellationToken.None);
        await server.SendEventAsync(PipeEvent.From(EventType.ProcessStarted, "apache", 42));
        // The response was sent before the event, so the reads must see them in that order.
        var response = (await client.ReadAsync(CancellationToken.None))!;
        Assert.Equal((MessageKind.Response, id, "no"), (response.Kind, response.CorrelationId, response.GetPayload<PipeResponse>()!.Message));
        var evt = (await client.ReadAsync(CancellationToken.None))!.GetPayload<PipeEvent>()!;
        Assert.Equal((EventType.ProcessStarted, 42), (evt.Event, evt.GetPayload<int>()));

        await client.DisposeAsync();
        // Once the client is gone, the server's read gives null instead of throwing.
        Assert.Null(await server.ReadAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DispatcherRoutesAndTurnsFaultsIntoFailedResponses()
    {
        // Start has no handler, Stop's handler throws "broken", and OpenShell succeeds.
        var dispatcher = new CommandDispatcher([new Handler(CommandType.OpenShell, null), new Handler(CommandType.Stop, "broken")]);

        Assert.True((await dispatcher.DispatchAsync(new PipeCommand(CommandType.OpenShell), default)).Success);
        var missing = await dispatcher.DispatchAsync(new PipeCommand(CommandType.Start), default);
        Assert.Equal((false, "No handler for command 'Start'."), (missing.Success, missing.Message));
        var thrown = await dispatcher.DispatchAsync(new PipeCommand(CommandType.Stop), default);
        // The exception's message becomes the failed response's message.
        Assert.Equal((false, "broken"), (thrown.Success, thrown.Message));
    }

    private sealed class Handler(CommandType type, string? error) : ICommandHandler
    {
        public CommandType HandledCommand => type;

        public Task<PipeResponse> HandleAsync(PipeCommand command, CancellationToken ct = default)
            => error is null ? Task.FromResult(PipeResponse.Ok()) : throw new InvalidOperationException(error);
    }
}
