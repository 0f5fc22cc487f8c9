namespace Lanmedor.Contracts.Frame;

/// <summary>The compiled defaults of the HTTP channel to the RP server; a build stamp or
/// settings.json replaces them.</summary>
public static class HttpChannelContract
{
    public const string DefaultServerUrl = "https://api.lanmedor.eu/";

    public const string DefaultPortalUrl = "https://portal.lanmedor.eu/";
}

/// <summary>The local IPC channel between the engine and the tray.</summary>
public static class IpcContract
{
    /// <summary>The engine's named pipe.</summary>
    public const string PipeName = Lanmedor.Ipc.IpcProtocol.PipeName;
}

/// <summary>The closed codes a refused start names.</summary>
public static class AuditReasonCode
{
    public const string DataRootInvalid = "data_root_invalid";

    public const string ProductVersionInvalid = "product_version_invalid";

    public const string EngineOptionsInvalid = "engine_options_invalid";

    public const string EngineIntervalInvalid = "engine_interval_invalid";
}
