// Stand-in for the nopCommerce host: the task scheduler, runs the enabled ScheduleTask rows every Seconds.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using ILogger = Nop.Services.Logging.ILogger;
using Nop.Services.ScheduleTasks;

namespace Nop.Web.Infrastructure;

/// <summary>Each enabled task runs every ScheduleTask.Seconds in a new scope.</summary>
public class TaskRunner(IServiceProvider serviceProvider) : BackgroundService
{
    private readonly Dictionary<int, DateTime> _lastRuns = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var started = DateTime.UtcNow;
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);

            IList<ScheduleTask> tasks;
            using (var scope = serviceProvider.CreateScope())
                tasks = await scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>().GetAllAsync(query => query.Where(task => task.Enabled));

            // Due tasks run in-process, one after another, whereas nopCommerce's scheduler starts
            // each run with an HTTP request.
            foreach (var task in tasks)
            {
                if (DateTime.UtcNow - _lastRuns.GetValueOrDefault(task.Id, started) < TimeSpan.FromSeconds(task.Seconds))
                    continue;

                _lastRuns[task.Id] = DateTime.UtcNow;
                await RunAsync(task);
            }
        }
    }

    protected virtual async Task RunAsync(ScheduleTask task)
    {
        using var scope = serviceProvider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>();
        try
        {
            var type = Type.GetType(task.Type) ?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(task.Type)).FirstOrDefault(type => type != null)
                ?? throw new InvalidOperationException($"Schedule task type {task.Type} not found");
            task.LastStartUtc = DateTime.UtcNow;
            await ((IScheduleTask)ActivatorUtilities.GetServiceOrCreateInstance(scope.ServiceProvider, type)).ExecuteAsync();
            task.LastEndUtc = task.LastSuccessUtc = DateTime.UtcNow;
        }
        catch (Exception exception)
        {
            // A failure leaves the task enabled, whereas nopCommerce disables it when StopOnError
            // is set.
            task.LastEndUtc = DateTime.UtcNow;
            await scope.ServiceProvider.GetRequiredService<ILogger>().ErrorAsync($"Error while running the '{task.Name}' schedule task. {exception.Message}", exception);
        }

        await repository.UpdateAsync(task, false);
    }
}
