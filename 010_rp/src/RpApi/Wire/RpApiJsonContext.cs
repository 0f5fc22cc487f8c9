/*
 * Supplies JSON metadata and direct writers for the wire types OutboundEnvelopeResponse,
 * OutcomeAnswer and QueueAnswer, and exposes a cached type-info accessor for SubmitAnswer. Each
 * public accessor asks Options.GetTypeInfo once and keeps the cast result in a backing field. Each
 * Create_ method builds object metadata from three parts: property metadata used when reading and
 * writing through the metadata path, constructor-parameter metadata that maps JSON members to
 * positions in an argument array, and a serialize handler that writes the object straight to a
 * Utf8JsonWriter. On reading, objects are built with a parameterless constructor plus member
 * initializers fed from that argument array. On writing, null members are skipped, and nested
 * objects are passed to OutboundEnvelopeSerializeHandler and WithheldSerializeHandler.
 */
#nullable enable annotations
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable IDE0059 // Unnecessary assignment of a value

namespace Lanmedor.Api.Wire
{
	internal sealed partial class RpApiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
	{
		/// <summary>
		/// Describes the five init-only members that an envelope creator receives as positional
		/// arguments. Position is the index into the argument array that a creator reads, so
		/// Invoice arrives as args[0] and RetryHint as args[4]. If entries are reordered or removed
		/// without changing that creator, values are cast from the wrong slots. IsMemberInitializer
		/// marks each entry as a member set through an object initializer rather than a real
		/// constructor parameter. For such members, a JSON input that omits the member leaves the
		/// default value in its slot.
		/// </summary>
		private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] OutboundEnvelopeCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
		{
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				// A reference-typed member, so IsNullable is true and a JSON null or a missing
				// member leaves null in slot 0.
				Name = "Invoice",
				ParameterType = typeof(global::Lanmedor.Api.Wire.MachineDocumentStatus),
				Position = 0,
				IsNullable = true,
				IsMemberInitializer = true,
			},
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				// JsonElement is a struct, so IsNullable is false here. A missing member yields a
				// default JsonElement rather than null.
				Name = "TddRaw",
				ParameterType = typeof(global::System.Text.Json.JsonElement),
				Position = 1,
				IsNullable = false,
				IsMemberInitializer = true,
			},
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				// Reference-typed, so it may be absent or null, and the creator receives null in
				// slot 2.
				Name = "Errors",
				ParameterType = typeof(global::Lanmedor.Api.Wire.EnvelopeErrors),
				Position = 2,
				IsNullable = true,
				IsMemberInitializer = true,
			},
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				// bool? is a nullable struct, so IsNullable is true and absence gives null rather
				// than false.
				Name = "Retryable",
				ParameterType = typeof(bool?),
				Position = 3,
				IsNullable = true,
				IsMemberInitializer = true,
			},
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				// Last slot of the five, index 4, so any array built from this description has
				// length 5.
				Name = "RetryHint",
				ParameterType = typeof(string),
				Position = 4,
				IsNullable = true,
				IsMemberInitializer = true,
			}
		};

		/// <summary>
		/// Looks up the type info once through Options and caches it in _OutboundEnvelopeResponse,
		/// so later reads skip the lookup. The cast succeeds because the lookup key is the same
		/// type as the generic argument.
		/// </summary>
		public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.OutboundEnvelopeResponse> OutboundEnvelopeResponse
		{
			// ??= assigns only while the field is null. Once set, the value stays for the life of
			// this context instance.
			get => _OutboundEnvelopeResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.OutboundEnvelopeResponse>)Options.GetTypeInfo(typeof(global::Lanmedor.Api.Wire.OutboundEnvelopeResponse));
		}

		private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.OutboundEnvelopeResponse> Create_OutboundEnvelopeResponse(global::System.Text.Json.JsonSerializerOptions options)
		{
			// If the options supply a converter for this type at run time, that converter's type
			// info is used and none of the metadata below is built. Either way, the result then
			// gets this context as its resolver.
			if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Api.Wire.OutboundEnvelopeResponse>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.OutboundEnvelopeResponse> jsonTypeInfo))
			{
				// ObjectCreator is null, so instances can only be made through the parameterized
				// creator. That creator builds an OutboundEnvelopeResponse and sets Data from
				// args[0], which is the only slot described by
				// OutboundEnvelopeResponseCtorParamInit. For example, reading {"data":{...}} under
				// a naming policy that maps Data to data puts the read envelope in args[0].
				// Reading {} leaves args[0] null, so Data stays null. Property metadata is built
				// lazily from the same options captured here.
				global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Api.Wire.OutboundEnvelopeResponse> objectInfo = new()
				{
					ObjectCreator = null,
					ObjectWithParameterizedConstructorCreator = static args => new global::Lanmedor.Api.Wire.OutboundEnvelopeResponse() { Data = (global::Lanmedor.Api.Wire.OutboundEnvelope?)args[0] },
					PropertyMetadataInitializer = _ => OutboundEnvelopeResponsePropInit(options),
					ConstructorParameterMetadataInitializer = OutboundEnvelopeResponseCtorParamInit,
					ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.OutboundEnvelopeResponse).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
					SerializeHandler = OutboundEnvelopeResponseSerializeHandler
				};

				// Combines creator, property, parameter and handler settings into one JsonTypeInfo
				// bound to these options.
				jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
				// No number-handling override at the type level; any number handling comes from
				// the options.
				jsonTypeInfo.NumberHandling = default;
			}

			// Set on both branches, so type infos from a runtime converter are also attributed to
			// this context.
			jsonTypeInfo.OriginatingResolver = this;
			return jsonTypeInfo;
		}

		/// <summary>
		/// Builds the single property entry for Data. The array length of 1 must match the number
		/// of entries filled in, or a slot stays null.
		/// </summary>
		private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] OutboundEnvelopeResponsePropInit(global::System.Text.Json.JsonSerializerOptions options)
		{
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

			// Converter is null, so the converter for OutboundEnvelope is resolved from the
			// options. IgnoreCondition default defers to the options' ignore settings.
			var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Lanmedor.Api.Wire.OutboundEnvelope?>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::Lanmedor.Api.Wire.OutboundEnvelopeResponse),
				Converter = null,
				Getter = static obj => ((global::Lanmedor.Api.Wire.OutboundEnvelopeResponse)obj).Data,
				Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
				IgnoreCondition = default,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default,
				PropertyName = "Data",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.OutboundEnvelopeResponse).GetProperty("Data", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Lanmedor.Api.Wire.OutboundEnvelope), global::System.Array.Empty<global::System.Type>(), null),

			};

			// CreatePropertyInfo binds the values to the options, and the result is stored in slot
			// 0 of the returned array.
			properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

			return properties;
		}

		/// <summary>
		/// Writes an OutboundEnvelopeResponse directly without consulting property metadata. A null
		/// response becomes the JSON literal null.
		/// </summary>
		private void OutboundEnvelopeResponseSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lanmedor.Api.Wire.OutboundEnvelopeResponse? value)
		{
			if (value == null)
			{
				writer.WriteNullValue();
				return;
			}

			// Data is written only when non-null; a null Data produces an empty object {} rather
			// than a member holding null. The property name comes from PropName_data, and the
			// nested value is written by OutboundEnvelopeSerializeHandler, which must write
			// exactly one complete JSON value for the object to stay well formed.
			writer.WriteStartObject();

			global::Lanmedor.Api.Wire.OutboundEnvelope? valueDataValue = value.Data;
			if (valueDataValue != null)
			{
				writer.WritePropertyName(PropName_data);
				OutboundEnvelopeSerializeHandler(writer, valueDataValue);
			}

			writer.WriteEndObject();
		}

		/// <summary>
		/// One entry at position 0 for Data, matching the args[0] read by the creator in
		/// Create_OutboundEnvelopeResponse.
		/// </summary>
		private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] OutboundEnvelopeResponseCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
		{
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				Name = "Data",
				ParameterType = typeof(global::Lanmedor.Api.Wire.OutboundEnvelope),
				Position = 0,
				IsNullable = true,
				IsMemberInitializer = true,
			}
		};

		/// <summary>
		/// Caches OutcomeAnswer type info in _OutcomeAnswer after the first lookup through Options.
		/// </summary>
		public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.OutcomeAnswer> OutcomeAnswer
		{
			get => _OutcomeAnswer ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.OutcomeAnswer>)Options.GetTypeInfo(typeof(global::Lanmedor.Api.Wire.OutcomeAnswer));
		}

		/// <summary>
		/// Same construction as for OutboundEnvelopeResponse. A runtime converter takes precedence;
		/// otherwise the object is built by setting Outcome from args[0], cast to string?. There is
		/// no parameterless creator, so every read goes through the argument array.
		/// </summary>
		private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.OutcomeAnswer> Create_OutcomeAnswer(global::System.Text.Json.JsonSerializerOptions options)
		{
			if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Api.Wire.OutcomeAnswer>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.OutcomeAnswer> jsonTypeInfo))
			{
				global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Api.Wire.OutcomeAnswer> objectInfo = new()
				{
					ObjectCreator = null,
					ObjectWithParameterizedConstructorCreator = static args => new global::Lanmedor.Api.Wire.OutcomeAnswer() { Outcome = (string?)args[0] },
					PropertyMetadataInitializer = _ => OutcomeAnswerPropInit(options),
					ConstructorParameterMetadataInitializer = OutcomeAnswerCtorParamInit,
					ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.OutcomeAnswer).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
					SerializeHandler = OutcomeAnswerSerializeHandler
				};

				// Binds the OutcomeAnswer metadata to the given options.
				jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
				jsonTypeInfo.NumberHandling = default;
			}

			// Marks the result as coming from this context on either branch.
			jsonTypeInfo.OriginatingResolver = this;
			return jsonTypeInfo;
		}

		/// <summary>
		/// Builds the single property entry for Outcome.
		/// </summary>
		private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] OutcomeAnswerPropInit(global::System.Text.Json.JsonSerializerOptions options)
		{
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

			// The getter serves writes through the metadata path, and the throwing setter reflects
			// that Outcome is init-only. On reads the value comes through the creator instead.
			var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::Lanmedor.Api.Wire.OutcomeAnswer),
				Converter = null,
				Getter = static obj => ((global::Lanmedor.Api.Wire.OutcomeAnswer)obj).Outcome,
				Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
				IgnoreCondition = default,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default,
				PropertyName = "Outcome",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.OutcomeAnswer).GetProperty("Outcome", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),

			};

			// The only slot, index 0, of a length-1 array.
			properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

			return properties;
		}

		/// <summary>
		/// Writes an OutcomeAnswer straight to the writer. Null input writes JSON null. For
		/// example, an answer whose Outcome is "done" writes one string member named by
		/// PropName_outcome with value "done". A null Outcome writes {}.
		/// </summary>
		private void OutcomeAnswerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lanmedor.Api.Wire.OutcomeAnswer? value)
		{
			if (value == null)
			{
				writer.WriteNullValue();
				return;
			}

			writer.WriteStartObject();

			string? valueOutcomeValue = value.Outcome;
			if (valueOutcomeValue != null)
			{
				writer.WriteString(PropName_outcome, valueOutcomeValue);
			}

			writer.WriteEndObject();
		}

		/// <summary>
		/// Position 0 matches the args[0] that the OutcomeAnswer creator casts to string?.
		/// </summary>
		private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] OutcomeAnswerCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
		{
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				Name = "Outcome",
				ParameterType = typeof(string),
				Position = 0,
				IsNullable = true,
				IsMemberInitializer = true,
			}
		};

		/// <summary>
		/// Caches QueueAnswer type info in _QueueAnswer on first access.
		/// </summary>
		public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.QueueAnswer> QueueAnswer
		{
			get => _QueueAnswer ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.QueueAnswer>)Options.GetTypeInfo(typeof(global::Lanmedor.Api.Wire.QueueAnswer));
		}

		/// <summary>
		/// Same pattern again with seven members. If no runtime converter applies, the creator sets
		/// DocumentId, TransmissionId, SenderParticipantId, ReceiverParticipantId, ContentSha256
		/// and AckToken from args[0] to args[5], and Withheld from args[6].
		/// </summary>
		private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.QueueAnswer> Create_QueueAnswer(global::System.Text.Json.JsonSerializerOptions options)
		{
			if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lanmedor.Api.Wire.QueueAnswer>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.QueueAnswer> jsonTypeInfo))
			{
				// Each cast in the creator depends on the slot order given by
				// QueueAnswerCtorParamInit. For example, swapping the positions of TransmissionId
				// and AckToken there would put each value in the other member, because both are
				// strings and the casts would still succeed.
				global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Lanmedor.Api.Wire.QueueAnswer> objectInfo = new()
				{
					ObjectCreator = null,
					ObjectWithParameterizedConstructorCreator = static args => new global::Lanmedor.Api.Wire.QueueAnswer() { DocumentId = (string?)args[0], TransmissionId = (string?)args[1], SenderParticipantId = (string?)args[2], ReceiverParticipantId = (string?)args[3], ContentSha256 = (string?)args[4], AckToken = (string?)args[5], Withheld = (global::Lanmedor.Api.Wire.Withheld?)args[6] },
					PropertyMetadataInitializer = _ => QueueAnswerPropInit(options),
					ConstructorParameterMetadataInitializer = QueueAnswerCtorParamInit,
					ConstructorAttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.QueueAnswer).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
					SerializeHandler = QueueAnswerSerializeHandler
				};

				// Binds QueueAnswer metadata to the options.
				jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
				jsonTypeInfo.NumberHandling = default;
			}

			// Attributes the type info to this context on either branch.
			jsonTypeInfo.OriginatingResolver = this;
			return jsonTypeInfo;
		}

		/// <summary>
		/// Builds seven property entries, one per member, in the same order as the constructor
		/// slots. The array size of 7 must stay equal to the number of entries filled in.
		/// </summary>
		private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] QueueAnswerPropInit(global::System.Text.Json.JsonSerializerOptions options)
		{
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

			// Every string member follows the same shape: the getter reads the member for writing,
			// the setter throws because the member is init-only, and the JSON name comes from
			// PropertyName through the options' naming policy.
			var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::Lanmedor.Api.Wire.QueueAnswer),
				Converter = null,
				Getter = static obj => ((global::Lanmedor.Api.Wire.QueueAnswer)obj).DocumentId,
				Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
				IgnoreCondition = default,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default,
				PropertyName = "DocumentId",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.QueueAnswer).GetProperty("DocumentId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),

			};

			// Slot indexes 0 to 6 here line up with positions 0 to 6 in QueueAnswerCtorParamInit.
			properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

			var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::Lanmedor.Api.Wire.QueueAnswer),
				Converter = null,
				Getter = static obj => ((global::Lanmedor.Api.Wire.QueueAnswer)obj).TransmissionId,
				Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
				IgnoreCondition = default,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default,
				PropertyName = "TransmissionId",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.QueueAnswer).GetProperty("TransmissionId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),

			};

			properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

			var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::Lanmedor.Api.Wire.QueueAnswer),
				Converter = null,
				Getter = static obj => ((global::Lanmedor.Api.Wire.QueueAnswer)obj).SenderParticipantId,
				Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
				IgnoreCondition = default,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default,
				PropertyName = "SenderParticipantId",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.QueueAnswer).GetProperty("SenderParticipantId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),

			};

			properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

			var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::Lanmedor.Api.Wire.QueueAnswer),
				Converter = null,
				Getter = static obj => ((global::Lanmedor.Api.Wire.QueueAnswer)obj).ReceiverParticipantId,
				Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
				IgnoreCondition = default,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default,
				PropertyName = "ReceiverParticipantId",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.QueueAnswer).GetProperty("ReceiverParticipantId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),

			};

			properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

			var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::Lanmedor.Api.Wire.QueueAnswer),
				Converter = null,
				Getter = static obj => ((global::Lanmedor.Api.Wire.QueueAnswer)obj).ContentSha256,
				Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
				IgnoreCondition = default,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default,
				PropertyName = "ContentSha256",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.QueueAnswer).GetProperty("ContentSha256", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),

			};

			properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

			var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::Lanmedor.Api.Wire.QueueAnswer),
				Converter = null,
				Getter = static obj => ((global::Lanmedor.Api.Wire.QueueAnswer)obj).AckToken,
				Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
				IgnoreCondition = default,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default,
				PropertyName = "AckToken",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.QueueAnswer).GetProperty("AckToken", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),

			};

			properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

			// The only non-string member. Its converter is left null, so the converter for
			// Withheld is resolved from the options when the metadata path is used.
			var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Lanmedor.Api.Wire.Withheld?>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::Lanmedor.Api.Wire.QueueAnswer),
				Converter = null,
				Getter = static obj => ((global::Lanmedor.Api.Wire.QueueAnswer)obj).Withheld,
				Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
				IgnoreCondition = default,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default,
				PropertyName = "Withheld",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::Lanmedor.Api.Wire.QueueAnswer).GetProperty("Withheld", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Lanmedor.Api.Wire.Withheld), global::System.Array.Empty<global::System.Type>(), null),

			};

			// Last of the seven slots, so the returned array is fully populated.
			properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

			return properties;
		}

		/// <summary>
		/// Writes a QueueAnswer member by member, in declaration order. Each member is written only
		/// when non-null, so the output holds only the members that are set. For example, an answer
		/// with just DocumentId "d1" and AckToken "t1" writes two string members, first the one
		/// named by PropName_documentId and then the one named by PropName_ackToken. A null answer
		/// writes JSON null.
		/// </summary>
		private void QueueAnswerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Lanmedor.Api.Wire.QueueAnswer? value)
		{
			if (value == null)
			{
				writer.WriteNullValue();
				return;
			}

			// The object is opened before any member, and the matching WriteEndObject runs on
			// every non-null path, because no member check returns early.
			writer.WriteStartObject();

			string? valueDocumentIdValue = value.DocumentId;
			if (valueDocumentIdValue != null)
			{
				writer.WriteString(PropName_documentId, valueDocumentIdValue);
			}
			string? valueTransmissionIdValue = value.TransmissionId;
			if (valueTransmissionIdValue != null)
			{
				writer.WriteString(PropName_transmissionId, valueTransmissionIdValue);
			}
			string? valueSenderParticipantIdValue = value.SenderParticipantId;
			if (valueSenderParticipantIdValue != null)
			{
				writer.WriteString(PropName_senderParticipantId, valueSenderParticipantIdValue);
			}
			string? valueReceiverParticipantIdValue = value.ReceiverParticipantId;
			if (valueReceiverParticipantIdValue != null)
			{
				writer.WriteString(PropName_receiverParticipantId, valueReceiverParticipantIdValue);
			}
			string? valueContentSha256Value = value.ContentSha256;
			if (valueContentSha256Value != null)
			{
				writer.WriteString(PropName_contentSha256, valueContentSha256Value);
			}
			string? valueAckTokenValue = value.AckToken;
			if (valueAckTokenValue != null)
			{
				writer.WriteString(PropName_ackToken, valueAckTokenValue);
			}
			// Withheld is a nested object, so its name is written first and
			// WithheldSerializeHandler then writes the value in place.
			global::Lanmedor.Api.Wire.Withheld? valueWithheldValue = value.Withheld;
			if (valueWithheldValue != null)
			{
				writer.WritePropertyName(PropName_withheld);
				WithheldSerializeHandler(writer, valueWithheldValue);
			}

			writer.WriteEndObject();
		}

		/// <summary>
		/// Seven entries, positions 0 to 6, each nullable because every member is a reference type.
		/// Positions must match the args indices read by the QueueAnswer creator.
		/// </summary>
		private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] QueueAnswerCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
		{
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				Name = "DocumentId",
				ParameterType = typeof(string),
				Position = 0,
				IsNullable = true,
				IsMemberInitializer = true,
			},
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				Name = "TransmissionId",
				ParameterType = typeof(string),
				Position = 1,
				IsNullable = true,
				IsMemberInitializer = true,
			},
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				Name = "SenderParticipantId",
				ParameterType = typeof(string),
				Position = 2,
				IsNullable = true,
				IsMemberInitializer = true,
			},
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				Name = "ReceiverParticipantId",
				ParameterType = typeof(string),
				Position = 3,
				IsNullable = true,
				IsMemberInitializer = true,
			},
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				Name = "ContentSha256",
				ParameterType = typeof(string),
				Position = 4,
				IsNullable = true,
				IsMemberInitializer = true,
			},
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				Name = "AckToken",
				ParameterType = typeof(string),
				Position = 5,
				IsNullable = true,
				IsMemberInitializer = true,
			},
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
			{
				Name = "Withheld",
				ParameterType = typeof(global::Lanmedor.Api.Wire.Withheld),
				Position = 6,
				IsNullable = true,
				IsMemberInitializer = true,
			}
		};

		/// <summary>
		/// Caches SubmitAnswer type info in _SubmitAnswer after one lookup through Options; the
		/// metadata itself is resolved by the options.
		/// </summary>
		public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.SubmitAnswer> SubmitAnswer
		{
			get => _SubmitAnswer ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Lanmedor.Api.Wire.SubmitAnswer>)Options.GetTypeInfo(typeof(global::Lanmedor.Api.Wire.SubmitAnswer));
		}
	}
}
