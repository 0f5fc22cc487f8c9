namespace Lanmedor.Tray.Core.Presenters;

/// The shell's way to hand a URL to the operating system. Split out for the same reason as
/// <see cref="IProcessRunner"/>: tests must not start a browser (§10 says exercise that
/// path, it does not say open one).
/// </summary>
public interface IUrlLauncher
{
    void Open(Uri url);
}
