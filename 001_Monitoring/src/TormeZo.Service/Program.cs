using TormeZo.Core;
using TormeZo.Service;

/// <summary>
/// Windows service entry point.
/// </summary>
class Program
{
    static void Main(string[] _args)
    {
        var _console = _args.Contains("--console");

        if (_console)
        {
            Log.Echo = Console.WriteLine;
        }

        var _builder = Host.CreateApplicationBuilder(_args);

        _builder.Services.AddWindowsService(o => o.ServiceName = @"TormeZo");

        _builder.Services.AddHostedService<Agent>();

        _builder.Logging.ClearProviders();

        var _host = _builder.Build();

        _host.Run();
    }
}
