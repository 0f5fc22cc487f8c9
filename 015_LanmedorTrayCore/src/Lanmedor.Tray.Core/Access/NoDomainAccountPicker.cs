using System.Collections.Generic;

namespace Lanmedor.Tray.Core.Access;

/// <summary>
/// The default picker. It claims it is unavailable and produces nothing.
/// </summary>
public sealed class NoDomainAccountPicker : IDomainAccountPicker
{
    public static readonly NoDomainAccountPicker Instance = new();

    private NoDomainAccountPicker()
    {
    }

    public bool IsAvailable => false;

    public IReadOnlyList<PickedAccount> Pick(bool multiSelect, bool groupsOnly) => [];
}
