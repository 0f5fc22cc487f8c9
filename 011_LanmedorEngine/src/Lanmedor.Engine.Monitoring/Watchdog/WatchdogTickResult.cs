using System.Collections.Generic;


namespace Lanmedor.Engine.Monitoring.Watchdog;

/// <summary>Summary одного cycle Watchdog'а по зарегистрированным workerам.</summary>
public sealed record WatchdogTickResult(
    IReadOnlyList<string> RestartedWorkers,
    IReadOnlyList<string> ExhaustedWorkers,
    bool ExitRequested);
