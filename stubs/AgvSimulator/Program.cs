// 替身 / stand-in for the vehicles: `dotnet run` starts the broker and the simulated AGVs until Ctrl+C / SIGTERM.
// Settings: appsettings.json (copied to the output as AgvSimulator.appsettings.json) section "Simulator";
// override on the command line, e.g. `dotnet run -- --Simulator:Port 1884`.
using AgvSimulation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Configuration.AddJsonFile("AgvSimulator.appsettings.json", optional: true).AddCommandLine(args);
var options = builder.Configuration.GetSection("Simulator").Get<AgvSimulatorOptions>() ?? new AgvSimulatorOptions();

await using var simulator = new AgvSimulator(options, line => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}"));
using var host = builder.Build();
await host.StartAsync();
await simulator.StartAsync();
await host.WaitForShutdownAsync();   // Ctrl+C / SIGTERM
await simulator.StopAsync();
