using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Lanmedor.Contracts;

/// <summary>Serializes a contract document through <see cref="ContractJsonContext"/>.</summary>
public static class ContractJson
{
    /// <summary>The UTF-8 JSON of <paramref name="value"/>, a type the context knows.</summary>
    public static byte[] Serialize<T>(T value) =>
        JsonSerializer.SerializeToUtf8Bytes(value,
            (JsonTypeInfo<T>)(ContractJsonContext.Default.GetTypeInfo(typeof(T))
                ?? throw new NotSupportedException(typeof(T).Name + " is not a contract document.")));
}
