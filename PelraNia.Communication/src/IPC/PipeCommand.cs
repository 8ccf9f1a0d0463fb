/*
 * A pipe request: a command kind plus an optional target and JSON payload.
 */
using System.Text.Json;
using PelraNia.Communication.Enums;

namespace PelraNia.Communication.IPC;

public sealed record PipeCommand(
    CommandType  Command,
    string?      Target  = null,
    JsonElement? Payload = null
);
