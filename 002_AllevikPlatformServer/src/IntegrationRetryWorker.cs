namespace Allevik.Platform.Server;

/// <summary>
/// Retries failed integration transfers, hosted for the life of the process.
/// </summary>
internal sealed class IntegrationRetryWorker : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
