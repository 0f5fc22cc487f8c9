namespace Lanmedor.Core;

/// <summary>Per-company API key custody. The key of a company is stored, read and removed by
/// company id; a company with no stored key reads as <see langword="null"/>.</summary>
public interface ISecretStore
{
    Task<SecretString?> GetAsync(string companyId, CancellationToken cancellationToken);

    /// <summary>Stores the key, replacing any key the company had.</summary>
    Task SetAsync(string companyId, SecretString secret, CancellationToken cancellationToken);

    /// <summary>Removes the company's key; removing a missing key is not an error.</summary>
    Task DeleteAsync(string companyId, CancellationToken cancellationToken);
}
