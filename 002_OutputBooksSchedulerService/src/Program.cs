/*
 * Runs a generic host with SchedulerWorker as its hosted service, registered as a Windows service
 * under ServiceNames.Scheduler. Run blocks until the host shuts down.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OutputBooksCommon;
using OutputBooksSchedulerService;

internal class Program
{
    private static void Main(string[] args)
    {
        var host = Host.CreateDefaultBuilder(args)
            .UseWindowsService(options =>
            {
                options.ServiceName = ServiceNames.Scheduler;
            })
            .ConfigureServices(services =>
            {
                services.AddHostedService<SchedulerWorker>();
            })
            .Build();

        host.Run();
    }
}
