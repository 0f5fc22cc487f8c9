using Lanmedor.Core;
using Lanmedor.Core.Domain;

namespace Lanmedor.Api;

/// <summary>
/// A company's ambient credentials. The key is a <see cref="Lanmedor.Core.SecretString"/> so it
/// cannot leak into a log.
/// </summary>
public sealed record ApiCaller(string CompanyId, SecretString Key, CompanyMode Mode);
