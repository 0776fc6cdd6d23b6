/*
 * Logs a line when the host reports that it has started, is stopping and has stopped. StartAsync
 * only registers the three callbacks on the application lifetime tokens and completes at once.
 * StopAsync does nothing, so the service holds no work of its own.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace primary_service.Sample;

internal class LifetimeEventsHostedServiceSample : IHostedService
{
    private readonly IHostApplicationLifetime _appLifetime;
    private readonly ILogger _logger;

    public LifetimeEventsHostedServiceSample(
        ILogger<LifetimeEventsHostedServiceSample> logger,
        IHostApplicationLifetime appLifetime)
    {
        _logger = logger;
        _appLifetime = appLifetime;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Registration runs in StartAsync, before the host signals ApplicationStarted, so the
        // started callback still fires.
        _appLifetime.ApplicationStarted.Register(OnStarted);
        _appLifetime.ApplicationStopping.Register(OnStopping);
        _appLifetime.ApplicationStopped.Register(OnStopped);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private void OnStarted()
    {
        _logger.LogInformation("OnStarted has been called.");
    }

    private void OnStopping()
    {
        _logger.LogInformation("OnStopping has been called.");
        
    }

    private void OnStopped()
    {
        _logger.LogInformation("OnStopped has been called.");
    }
}
