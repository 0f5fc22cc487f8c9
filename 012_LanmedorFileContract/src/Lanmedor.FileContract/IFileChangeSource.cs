namespace Lanmedor.FileContract;

public interface IFileChangeSource : IDisposable {
    /// <summary>
    /// Plain EventHandler, so the signature itself carries no details of the change.
    /// </summary>
    event EventHandler Changed;
}
