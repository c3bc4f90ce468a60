namespace Allevik.Platform.Server;

/// <summary>
/// The "ScheduledBackup" section.
/// </summary>
internal sealed class ScheduledBackupSettings
{
    internal const string SectionName = "ScheduledBackup";
}

/// <summary>
/// The scheduled database backup, hosted for the life of the process.
/// </summary>
internal sealed class ScheduledDatabaseBackupWorker : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    internal sealed class CrossProcessLock;
    internal sealed class NoUpdateTask;
}
