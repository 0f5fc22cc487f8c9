/*
 * Checks the outbound manifest reader and the contract schema validator against one valid
 * manifest, varied by string replacement. The reader must accept a leading byte order mark and
 * refuse a newer major schema version. It drops unknown fields only under a newer minor version
 * and refuses repeated properties and unknown module ids. The validator names the keyword that
 * failed, or utf8 for bytes it cannot decode.
 */
using System.Text;
using Lanmedor.Contracts;

namespace Lanmedor.Tests.Contracts;

public sealed class ContractTests
{
    private const string Manifest = """
        {"schemaVersion":"1.0","companyId":"C1","dic":"2020000000","moduleId":"PU","erpDocumentId":"E-1",
         "invoiceNumber":"FV-1","documentType":"invoice","xmlFileName":"FV-1.xml","createdAtUtc":"2026-01-02T03:04:05Z"}
        """;

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void Reader_accepts_a_manifest_with_a_bom()
    {
        var result = OutboundManifestReader.Read([0xEF, 0xBB, 0xBF, .. Bytes(Manifest)]);

        Assert.Equal(ManifestReadOutcome.Accepted, result.Outcome);
        Assert.Equal((ModuleId.PU, "FV-1.xml"), (result.Manifest!.ModuleId, result.Manifest.XmlFileName));
        // The creation time ends in Z, so it is read with a zero offset.
        Assert.Equal(TimeSpan.Zero, result.Manifest.CreatedAtUtc.Offset);
    }

    /// <summary>
    /// Each row replaces one fragment of the manifest. Version 2.0 is unsupported, and an extra
    /// field under 1.0 is invalid while the same field under 1.3 is accepted. An unknown module id
    /// and a repeated property are both invalid.
    /// </summary>
    [Theory]
    [InlineData("\"schemaVersion\":\"1.0\"", "\"schemaVersion\":\"2.0\"", ManifestReadOutcome.SchemaUnsupported, "manifest_schema_unsupported")]
    [InlineData("\"companyId\":\"C1\",", "\"companyId\":\"C1\",\"extra\":1,", ManifestReadOutcome.Invalid, "manifest_invalid")]
    [InlineData("\"schemaVersion\":\"1.0\"", "\"schemaVersion\":\"1.3\",\"extra\":1", ManifestReadOutcome.Accepted, null)]
    [InlineData("\"moduleId\":\"PU\"", "\"moduleId\":\"XX\"", ManifestReadOutcome.Invalid, "manifest_invalid")]
    [InlineData("\"schemaVersion\":\"1.0\"", "\"schemaVersion\":\"1.0\",\"schemaVersion\":\"1.0\"", ManifestReadOutcome.Invalid, "manifest_invalid")]
    public void Reader_drops_unknown_fields_only_of_a_newer_minor(string from, string to, ManifestReadOutcome outcome, string? reason)
    {
        var result = OutboundManifestReader.Read(Bytes(Manifest.Replace(from, to)));

        Assert.Equal((outcome, reason), (result.Outcome, result.ReasonCode));
    }

    [Fact]
    public void Validator_checks_a_document_against_the_embedded_schema()
    {
        Assert.True(ContractValidator.Validate(ContractSchema.OutboundManifestV1, Bytes(Manifest)).IsValid);

        var missing = ContractValidator.Validate(
            ContractSchema.OutboundManifestV1, Bytes(Manifest.Replace("\"dic\":\"2020000000\",", "")));
        Assert.Equal((false, "required"), (missing.IsValid, missing.FailedKeyword));

        var wrongType = ContractValidator.Validate(ContractSchema.HealthV1, Bytes("""{"schemaVersion":"1.0","queueSize":"x"}"""));
        Assert.False(wrongType.IsValid);
        // Bytes that are not valid UTF-8 fail as utf8 rather than as a schema keyword.
        Assert.Equal("utf8", ContractValidator.Validate(ContractSchema.HealthV1, [0xC3, 0x28]).FailedKeyword);
    }
}
