using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Lanmedor.Core;

namespace Lanmedor.Ipc;

/// <summary>The outer JSON of every pipe frame: <c>{kind, body}</c>, where kind is one of <see cref="IpcFrameKind"/>.</summary>
public sealed class IpcFrameEnvelope
{
    public required string Kind { get; init; }

    public required JsonElement Body { get; init; }
}

/// <summary>The body of a request frame: <c>{ipcVersion, requestId, message, payload?}</c>.</summary>
public sealed class IpcRequestFrame
{
    public required int IpcVersion { get; init; }

    public required string RequestId { get; init; }

    /// <summary>One of <see cref="IpcMessages"/>.</summary>
    public required string Message { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Payload { get; init; }
}

/// <summary>The body of a response frame: <c>{requestId, ok, result?, error?}</c>.</summary>
public sealed class IpcResponseFrame
{
    public required string RequestId { get; init; }

    public required bool Ok { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Result { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IpcErrorPayload? Error { get; init; }
}

/// <summary>The body of a notification frame: <c>{data}</c>, an <see cref="IpcNotification"/>.</summary>
public sealed class IpcNotificationFrame
{
    public required JsonElement Data { get; init; }
}

/// <summary>A refused or failed request: a closed code (<see cref="IpcErrorCodes"/>) and a plain message.</summary>
public sealed record IpcErrorPayload(string Code, string Message);

/// <summary>One pushed notification: an alert or a health change, for a company or the installation.</summary>
public sealed record IpcNotification(
    IpcNotificationKind Kind,
    string Code,
    string? CompanyId,
    AlertSeverity Severity,
    DateTimeOffset AtUtc);

/// <summary>Frame (de)serialization over <see cref="IpcJsonContext"/>.</summary>
public static class IpcJson
{
    /// <exception cref="JsonException">The bytes are not an envelope.</exception>
    public static IpcFrameEnvelope DeserializeEnvelope(byte[] bytes)
        => JsonSerializer.Deserialize(bytes, IpcJsonContext.Default.IpcFrameEnvelope)
            ?? throw new JsonException("A frame deserialized to null.");

    public static byte[] SerializeEnvelope(IpcFrameEnvelope envelope)
        => JsonSerializer.SerializeToUtf8Bytes(envelope, IpcJsonContext.Default.IpcFrameEnvelope);

    public static JsonElement Pack<T>(T value, JsonTypeInfo<T> typeInfo)
        => JsonSerializer.SerializeToElement(value, typeInfo);

    /// <exception cref="JsonException">The element does not match <typeparamref name="T"/>, or is null.</exception>
    public static T Unpack<T>(JsonElement element, JsonTypeInfo<T> typeInfo)
        => element.Deserialize(typeInfo) ?? throw new JsonException($"A {typeof(T).Name} deserialized to null.");
}
