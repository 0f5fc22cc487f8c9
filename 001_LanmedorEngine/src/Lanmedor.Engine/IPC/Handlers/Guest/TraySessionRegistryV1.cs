/*
 * Holds a session id and user string; both must be set at creation and cannot change afterward.
 */
namespace Lanmedor.Engine;

internal sealed record TraySessionEntryV1
{
    public required int SessionId { get; init; }
    public required string UserSid { get; init; }
}
