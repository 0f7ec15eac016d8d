// Stand-in for nopCommerce: Nop.Services.Events (IEventPublisher, EventPublisher calling the registered consumers).
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Logging;

namespace Nop.Services.Events;

public partial interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}

/// <summary>Calls every IConsumer&lt;TEvent&gt; of the container; a failing consumer is logged and the others still run (as nopCommerce).</summary>
public partial class EventPublisher : IEventPublisher
{
    private readonly IServiceProvider _serviceProvider;

    public EventPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public virtual async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>().ToList())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                try
                {
                    if (_serviceProvider.GetService<ILogger>() is { } logger)
                        await logger.ErrorAsync(exception.Message, exception);
                }
                catch
                {
                    //don't throw while logging
                }
            }
        }
    }
}
