/*
 * Lists the trust modes for updates: none, Authenticode, or release key.
 */
namespace Lanmedor.Update;

public enum UpdateTrustMode
{
    None,
    Authenticode,
    ReleaseKey,
}
