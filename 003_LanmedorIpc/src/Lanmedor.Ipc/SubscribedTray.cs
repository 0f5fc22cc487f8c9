/*
 * Value-compared record pairing a numeric session id with a user SID string.
 */
namespace Lanmedor.Ipc;

public sealed record SubscribedTray(int SessionId, string UserSid);
