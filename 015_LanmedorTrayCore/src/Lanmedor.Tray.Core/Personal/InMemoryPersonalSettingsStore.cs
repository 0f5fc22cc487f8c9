namespace Lanmedor.Tray.Core.Personal;

/// <summary>
/// The Linux and headless default, and a test double: nothing reads the per-user store unless a real
/// one is wired in.
/// </summary>
public sealed class InMemoryPersonalSettingsStore : IPersonalSettingsStore
{
    private PersonalSettings _current = PersonalSettings.Default;

    public Task<PersonalSettings> LoadAsync(CancellationToken cancellationToken) =>
        Task.FromResult(_current);

    public Task SaveAsync(PersonalSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _current = settings;
        return Task.CompletedTask;
    }
}
