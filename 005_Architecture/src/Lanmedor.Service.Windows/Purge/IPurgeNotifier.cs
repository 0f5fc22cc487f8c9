namespace Lanmedor.Service.Windows.Purge;

/// <summary>
/// Tells a user about a purge of their data.
/// </summary>
public interface IPurgeNotifier
{
    /// <summary>
    /// The user is named by user name; title and text form the message.
    /// </summary>
    void Notify(string userName, string title, string text);
}
