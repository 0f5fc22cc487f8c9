namespace Lanmedor.Tray.Core.Access;

using Lanmedor.Core;

/// <summary>
/// One principal chosen in the native picker. The SID is the identity the agent re-verifies; the display
/// name is courtesy text the picker returned and is never trusted as an identity.
/// </summary>
public sealed record PickedAccount(string Sid, string DisplayName, LocalAccountKind Kind);
