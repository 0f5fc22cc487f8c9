namespace Lanmedor.Core;

/// <summary>A hook at the named durable steps of a processor ("outbound.before-submit", …): a
/// test arms a point to stop the process there; production passes <see cref="NoCrashPoints"/>.</summary>
public interface ICrashPoints
{
    void Hit(string name);
}

/// <summary>Reports the free and total bytes of the volume holding a path.</summary>
public interface IVolumeInfo
{
    VolumeSpace GetSpace(string path);
}

/// <summary>The severity tier of an <see cref="RpAlert"/>, least to most severe.</summary>
public enum AlertSeverity
{
    /// <summary>Information only; nothing to do.</summary>
    Info,

    /// <summary>Something to watch; work goes on.</summary>
    Warning,

    /// <summary>An operator must act for the work to go on.</summary>
    Error,

    /// <summary>The installation is failing or about to.</summary>
    Critical,
}
