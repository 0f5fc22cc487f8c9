using System.Text.Json.Serialization;

namespace Lanmedor.Api.Wire;

/// <summary>
/// The source-generated serializer for every `/rp/v1` wire DTO: ONE STJ context shared by every
/// endpoint, with camelCase property names. Nulls are omitted (`WhenWritingNull`) — an absent
/// optional is the contract's "omitted, never `null`" wire shape.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(SubmitAnswer))]
[JsonSerializable(typeof(ErrorBody))]
[JsonSerializable(typeof(OutcomeAnswer))]
[JsonSerializable(typeof(OutboundEnvelope))]
[JsonSerializable(typeof(OutboundEnvelopeResponse))]
[JsonSerializable(typeof(EnvelopeTdd))]
[JsonSerializable(typeof(ChangesPage))]
[JsonSerializable(typeof(NoticesPage))]
[JsonSerializable(typeof(QueueAnswer))]
[JsonSerializable(typeof(Capabilities))]
[JsonSerializable(typeof(AccountIdentity))]
[JsonSerializable(typeof(UpdateManifestAnswer))]
[JsonSerializable(typeof(HealthAnswer))]
[JsonSerializable(typeof(AckRequest))]
[JsonSerializable(typeof(HoldRequest))]
internal sealed partial class RpApiJsonContext : JsonSerializerContext
{
}
