using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Lanmedor.Core;
using Lanmedor.Ipc;

namespace Lanmedor.Engine;

/// <summary>
/// Puts the tray back: the installer ends every tray while it replaces the binaries, so the running trays are recorded
/// before the install - then relaunched into the sessions they were running in. A tray that was not running is not started.
/// </summary>
internal sealed partial class UpdateTrayRelaunch
{
  private readonly IRpFileSystem _fileSystem;
  private readonly ILogger _logger;
  private readonly string _path;
  private readonly TimeProvider _time;

  /// <param name="path">Where the record sits.</param>
  public UpdateTrayRelaunch(IRpFileSystem fileSystem, string path, TimeProvider time, ILogger logger)
  {
    _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    ArgumentException.ThrowIfNullOrWhiteSpace(path);
    _path = path;
    _time = time ?? throw new ArgumentNullException(nameof(time));
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
  }

  /// <summary>
  /// Records the trays whose code the install replaces. What is recorded is what is relaunched later, in the sessions it was recorded in.
  /// </summary>
  public async Task RecordAsync(IReadOnlyList<SubscribedTray> trays, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(trays);

    try
    {
      // Nothing was open to put back later: no record.
      var payload = TraySessionsRecord.Serialize(trays, _time.GetUtcNow());
      if (payload is null)
      {
        _fileSystem.DeleteFile(_path);
        return;
      }

      // Durable and then renamed: a crash has to leave either the old record or the new one, not half of one.
      var temporary = _path + ".tmp";
      await _fileSystem.WriteDurableAsync(temporary, payload, cancellationToken).ConfigureAwait(false);
      _fileSystem.Move(temporary, _path, overwrite: true);
      LogRecorded(trays.Count);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      // The update still goes ahead; no tray is relaunched after it.
      LogRecordFailed(exception.GetType().Name);
    }
  }

  /// <summary>
  /// Removes the record after a refused launch, so nothing is relaunched from it later.
  /// </summary>
  public void Discard()
  {
    try
    {
      _fileSystem.DeleteFile(_path);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      LogDiscardFailed(exception.GetType().Name);
    }
  }

  /// <summary>
  /// Relaunches the recorded trays through the launcher, consuming the record whether or not the launches succeed.
  /// </summary>
  public async Task<int> RelaunchAsync(ISessionTrayLauncher launcher, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(launcher);

    byte[] payload;
    try
    {
      if (!_fileSystem.FileExists(_path))
        return 0;

      // Bounded: anything larger is not this record.
      payload = await _fileSystem.ReadAllBytesAsync(_path, 65536, cancellationToken).ConfigureAwait(false);
    }
    catch (FileTooLargeException)
    {
      // An oversized record is read as empty; it is still removed below.
      payload = [];
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      LogReadFailed(exception.GetType().Name);
      return 0;
    }

    // Removed before the launches: a record that cannot be removed is not used, so it is never used twice.
    try
    {
      _fileSystem.DeleteFile(_path);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      LogDeleteFailed(exception.GetType().Name);
      return 0;
    }

    var trays = TraySessionsRecord.Select(payload, _time.GetUtcNow(), out var verdict);
    if (verdict != TrayRecordVerdict.Selected)
    {
      LogRecordIgnored(verdict);
      return 0;
    }

    var launched = 0;
    foreach (var tray in trays)
    {
      var outcome = launcher.LaunchTray(tray.SessionId, tray.UserSid);
      LogRelaunch(tray.SessionId, outcome);
      if (outcome == TrayRelaunchOutcome.Launched)
        launched++;
    }

    LogRelaunchDone(launched, trays.Count);
    return launched;
  }

  [LoggerMessage(EventId = 13303,
                 Level = LogLevel.Information,
                 Message = "Update: {Count} running tray(s) recorded for the relaunch after the install")]
  private partial void LogRecorded(int count);

  [LoggerMessage(EventId = 13304,
                 Level = LogLevel.Warning,
                 Message = "Update: the tray sessions were not recorded ({ExceptionType}); no tray is relaunched after this install")]
  private partial void LogRecordFailed(string exceptionType);

  [LoggerMessage(EventId = 13305,
                 Level = LogLevel.Warning,
                 Message = "Update: the tray-session record was not removed after a refused launch ({ExceptionType})")]
  private partial void LogDiscardFailed(string exceptionType);

  [LoggerMessage(EventId = 13306,
                 Level = LogLevel.Warning,
                 Message = "Update: the tray-session record was not read ({ExceptionType}); no tray is relaunched")]
  private partial void LogReadFailed(string exceptionType);

  [LoggerMessage(EventId = 13307,
                 Level = LogLevel.Warning,
                 Message = "Update: the tray-session record was not deleted ({ExceptionType}); no tray is relaunched (single use)")]
  private partial void LogDeleteFailed(string exceptionType);

  [LoggerMessage(EventId = 13308,
                 Level = LogLevel.Information,
                 Message = "Update: the tray-session record was ignored ({Verdict})")]
  private partial void LogRecordIgnored(TrayRecordVerdict verdict);

  [LoggerMessage(EventId = 13309,
                 Level = LogLevel.Information,
                 Message = "Update: tray relaunch in session {SessionId}: {Outcome}")]
  private partial void LogRelaunch(int sessionId, TrayRelaunchOutcome outcome);

  [LoggerMessage(EventId = 13310,
                 Level = LogLevel.Information,
                 Message = "Update: {Launched} of {Recorded} recorded tray(s) relaunched")]
  private partial void LogRelaunchDone(int launched, int recorded);
}
