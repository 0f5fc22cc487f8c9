// Stand-in for the RP server: what it keeps per bearer key, in memory — mode and identity, the
// outbound documents with their phases and the changes feed, notices, and the inbound queue with
// its leases and holds.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Lanmedor.Api.Wire;
using Lanmedor.Core.Lanes;

namespace RpServer;

/// <summary>Every key the stand-in has seen; any non-empty bearer key is a key.</summary>
public sealed class RpState(TimeProvider time)
{
    private readonly ConcurrentDictionary<string, KeyState> _keys = new(StringComparer.Ordinal);

    public TimeProvider Time => time;

    public KeyState Key(string key) => _keys.GetOrAdd(key, _ => new KeyState(time.GetUtcNow()));

    public IEnumerable<KeyState> Keys => _keys.Values;
}

/// <summary>One key's state. Every member is used under <c>lock (key)</c>.</summary>
public sealed class KeyState(DateTimeOffset firstSeen)
{
    /// <summary>The outbound phases in the order a document passes them.</summary>
    public static readonly string[] Phases = ["validation", "identifiers", "duplicateCheck", "peppolDelivery", "mls"];

    private TaskCompletionSource _grew = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public string Mode { get; set; } = "live";

    public AccountIdentity Identity { get; set; } = new()
    {
        ParticipantIdentifiers = [],
        Credential = new AccountCredential { ExpiresAt = firstSeen.AddYears(1), Scopes = KeyScopeRule.ProfileScopes },
    };

    public Dictionary<string, OutboundDocument> Outbound { get; } = new(StringComparer.Ordinal);

    public List<ChangeItem> Changes { get; } = [];

    public List<NoticeItem> Notices { get; } = [];

    public List<InboundDocument> Inbound { get; } = [];

    /// <summary>Completes when the changes feed grows.</summary>
    public Task Grew => _grew.Task;

    /// <summary>How many entries the lane's feed holds, or null for a lane the stand-in has no feed for.</summary>
    public int? FeedLength(string lane) => lane switch
    {
        "changes" => Changes.Count,
        _ => null,
    };

    public OutboundDocument? ByIdempotencyKey(string idempotencyKey) =>
        Outbound.Values.FirstOrDefault(d => d.IdempotencyKey == idempotencyKey);

    public OutboundDocument? ByContent(string sha256) => Outbound.Values.FirstOrDefault(d => d.Sha256 == sha256);

    /// <summary>Stores a submitted document; its phases start pending.</summary>
    public OutboundDocument Submit(string idempotencyKey, byte[] xml, DateTimeOffset now)
    {
        var document = new OutboundDocument(Guid.NewGuid().ToString(), idempotencyKey, Hash(xml), InvoiceUuidOf(xml, out bool wellFormed))
        {
            WellFormed = wellFormed,
        };
        foreach (string phase in Phases)
        {
            document.Phases[phase] = new DocumentPhase { Status = "pending", At = now };
        }

        Outbound[document.Id] = document;
        Changed(document);
        return document;
    }

    /// <summary>
    /// Moves the document one step on: the first pending phase passes (validation fails for XML that
    /// does not parse; MLS is not needed), then the tax filing is submitted and accepted. A failed
    /// phase stops it. False when there is no step left.
    /// </summary>
    public bool Step(OutboundDocument document, DateTimeOffset now)
    {
        if (document.Phases.Values.Any(p => p.Status == "failed"))
        {
            return false;
        }

        if (Phases.FirstOrDefault(p => document.Phases[p].Status is "pending" or "in_progress") is { } next)
        {
            document.Phases[next] = next switch
            {
                "validation" when !document.WellFormed => new DocumentPhase { Status = "failed", Detail = "xml_malformed", At = now },
                "mls" => new DocumentPhase { Status = "not_applicable", At = now },
                _ => new DocumentPhase { Status = "success", At = now },
            };
        }
        else if (document.Tdd is "pending" or "submitted")
        {
            document.Tdd = document.Tdd == "pending" ? "submitted" : "accepted";
        }
        else
        {
            return false;
        }

        Changed(document);
        return true;
    }

    /// <summary>Sets one phase (or <c>tdd</c>) as a control route says.</summary>
    public void SetPhase(OutboundDocument document, string phase, string status, string? detail, DateTimeOffset now)
    {
        if (phase == "tdd")
        {
            document.Tdd = status;
        }
        else
        {
            document.Phases[phase] = new DocumentPhase { Status = status, Detail = detail, At = now };
        }

        Changed(document);
    }

    /// <summary>The document's envelope as <c>outbound/documents/{id}</c> answers it.</summary>
    public static OutboundEnvelope Envelope(OutboundDocument document)
    {
        string? failed = Phases.FirstOrDefault(p => document.Phases[p].Status == "failed");
        return new OutboundEnvelope
        {
            Invoice = document.Snapshot(),
            TddRaw = JsonSerializer.SerializeToElement(new EnvelopeTdd { Status = document.Tdd }, RpServerApp.Json),
            Errors = failed is null
                ? null
                : new EnvelopeErrors { Code = document.Phases[failed].Detail ?? failed + "_failed", Message = failed + " failed" },
            Retryable = failed is null ? null : false,
        };
    }

    /// <summary>The first waiting document (queued, or its lease run out), now leased under a new token.</summary>
    public InboundDocument? LeaseNext(DateTimeOffset now, TimeSpan lease)
    {
        var document = Inbound.FirstOrDefault(d => d.State == InboundState.Queued
            || (d.State == InboundState.Leased && d.LeaseUntil <= now));
        if (document is not null)
        {
            document.State = InboundState.Leased;
            document.AckToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            document.LeaseUntil = now + lease;
        }

        return document;
    }

    /// <summary>True when <paramref name="ackToken"/> is the live lease of the document.</summary>
    public static bool HoldsLease(InboundDocument document, string? ackToken, DateTimeOffset now) =>
        document.State == InboundState.Leased && document.LeaseUntil > now && ackToken is not null
        && CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(ackToken), System.Text.Encoding.UTF8.GetBytes(document.AckToken ?? string.Empty));

    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private void Changed(OutboundDocument document)
    {
        Changes.Add(new ChangeItem { DocumentId = document.Id, Document = document.Snapshot() });
        Signal();
    }

    private void Signal()
    {
        var grew = _grew;
        _grew = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        grew.TrySetResult();
    }

    /// <summary>The document's <c>UUID</c> element, if it parses and has one.</summary>
    private static string? InvoiceUuidOf(byte[] xml, out bool wellFormed)
    {
        try
        {
            using var stream = new MemoryStream(xml);
            var root = XDocument.Load(stream).Root;
            wellFormed = root is not null;
            return root?.Elements().FirstOrDefault(e => e.Name.LocalName == "UUID")?.Value;
        }
        catch (XmlException)
        {
            wellFormed = false;
            return null;
        }
    }
}

/// <summary>A submitted document.</summary>
public sealed class OutboundDocument(string id, string idempotencyKey, string sha256, string? invoiceUuid)
{
    public string Id => id;

    public string IdempotencyKey => idempotencyKey;

    public string Sha256 => sha256;

    public bool WellFormed { get; init; }

    public Dictionary<string, DocumentPhase> Phases { get; } = new(StringComparer.Ordinal);

    public string Tdd { get; set; } = "pending";

    public MachineDocumentStatus Snapshot() => new()
    {
        InvoiceUuid = invoiceUuid,
        Validation = Phases["validation"],
        Identifiers = Phases["identifiers"],
        DuplicateCheck = Phases["duplicateCheck"],
        PeppolDelivery = Phases["peppolDelivery"],
        Mls = Phases["mls"],
    };
}

public enum InboundState
{
    Queued,
    Leased,
    Held,
    Acked,
}

/// <summary>A document waiting in a key's inbound queue.</summary>
public sealed class InboundDocument(string sender, string receiver, byte[] xml)
{
    public string Id { get; } = Guid.NewGuid().ToString();

    public string TransmissionId { get; } = Guid.NewGuid().ToString();

    public string Sender => sender;

    public string Receiver => receiver;

    public byte[] Xml => xml;

    public string Sha256 { get; } = KeyState.Hash(xml);

    public InboundState State { get; set; }

    public string? AckToken { get; set; }

    public DateTimeOffset LeaseUntil { get; set; }

    public string? HoldReason { get; set; }
}
