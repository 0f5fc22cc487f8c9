using System.Text.Json;
using Lanmedor.Core;

namespace Lanmedor.FileContract;

/// <summary>
/// What is observed about the owner of a root marker: its host, whether it is active,
/// whether a takeover is possible, and its token.
/// </summary>
public sealed record RootOwnerObservation(string? Host, bool Active, bool TakeoverPossible, string? Token);
