namespace Allevik.Platform.Server;

internal sealed class WebHealthProbe
{
    /// <summary>
    /// Clears health-probe runners left behind, hosted for the life of the process.
    /// </summary>
    internal sealed class StaleRunnerCleanup : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

internal static class WebHostMetrics
{
    internal const string ClientName = "WebHostMetrics";
}
