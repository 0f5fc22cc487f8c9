namespace Lanmedor.Contracts.Settings;

/// <summary>
/// Served on GET (first read) and GET (after write). Contains validated,
/// normalized values plus single CacheToken / UpdatedAt.
/// </summary>
public sealed record ResultUpdateSettingsV1
{
    public ResultUpdateSettingsV1()
    {
    }
}
