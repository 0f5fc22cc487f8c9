using Lanmedor.Contracts.Settings;
using Lanmedor.Core;

namespace Lanmedor.Settings;

/// <summary>
/// One company's key change. NewKey is nullable, so a change may carry no key.
/// </summary>
public sealed record KeyChange(string CompanyId, SecretString? NewKey);

/// <summary>
/// An intent to change settings.
/// </summary>
public sealed record SettingsChangeRequest(RpSettingsV1 Proposed, IReadOnlyList<KeyChange> KeyChanges);
