namespace Lanmedor.Core.Domain;

/// <summary>
/// A logical sub-location of a port (ARCHITECTURE §7.5). Each <c>(module, dic)</c>
/// pair is its own stream, and every stream belongs to exactly one company
/// (INVARIANTS I-16).
/// </summary>
public sealed record Branch(ModuleId Module, string Dic);
