using TormeZo.Core;
using TormeZo.Service;

/// <summary>
/// Windows service entry point.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        var console = args.Contains("--console");

        if (console)
        {
            Log.Echo = Console.WriteLine;
        }

        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddWindowsService(o => o.ServiceName = "TormeZo");

        builder.Services.AddHostedService<Agent>();

        builder.Logging.ClearProviders();

        var host = builder.Build();

        host.Run();
    }
}
