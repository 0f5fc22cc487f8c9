/*
 * Lists the results of checking for an available update manifest.
 */
namespace Lanmedor.Update.Manifest;

public enum ManifestCheckOutcome
{
    Disabled,
    NotServed,
    NoRelease,
    Invalid,
    Available,
}
