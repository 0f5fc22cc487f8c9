using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanmedor.Api.Wire;

/// <summary>API JSON vlna = camelCase.
/// Null pole neserializuj, cizí pole tiše ignoruj.</summary>
[JsonSerializable(typeof(OutboundEnvelope))]
[JsonSerializable(typeof(OutboundEnvelopeResponse))]
[JsonSerializable(typeof(EnvelopeTdd))]
[JsonSerializable(typeof(ChangesPage))]
[JsonSerializable(typeof(NoticesPage))]
[JsonSerializable(typeof(AckRequest))]
[JsonSerializable(typeof(HoldRequest))]
[JsonSerializable(typeof(QueueAnswer))]
[JsonSerializable(typeof(Capabilities))]
[JsonSerializable(typeof(AccountIdentity))]
[JsonSerializable(typeof(UpdateManifestAnswer))]
[JsonSerializable(typeof(HealthAnswer))]
[JsonSerializable(typeof(ErrorBody))]
[JsonSerializable(typeof(SubmitAnswer))]
[JsonSerializable(typeof(OutcomeAnswer))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class RpApiJsonContext : JsonSerializerContext;
