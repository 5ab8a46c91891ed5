/*
 * Parses --csv (default data.csv) and --port (default 8080). It then configures Kestrel to accept
 * only HTTP/2 on all interfaces. It registers one CSV-backed configuration shared by the YARP
 * provider, the hosts modifier and the port-forward hosted service. Finally it maps the reverse
 * proxy and runs.
 */
using System.CommandLine;

class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var csvOption = new Option<string>("--csv", "csv file path");
        var portOption = new Option<int?>("--port", "port");
        RootCommand rootCommand = new RootCommand("")
        {
            csvOption,portOption
        };
        var parseResult = rootCommand.Parse(args);
        var csv = parseResult.GetValueForOption(csvOption) ?? "data.csv";

        var port = parseResult.GetValueForOption(portOption) ?? 8080;
        builder.WebHost.ConfigureKestrel((context, options) =>
        {
            options.ListenAnyIP(port, listenOptions =>
            {
                // With no TLS configured, clients must speak HTTP/2 directly, and HTTP/1.1
                // requests are not served.
                listenOptions.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2;
            });
        });


        // Built eagerly here, so a missing CSV file throws before the host is built.
        builder.Services.AddSingleton(new PortforwardConfig(csv));
        builder.Services.AddSingleton<Yarp.ReverseProxy.Configuration.IProxyConfigProvider, PortforwardConfigProvider>();
        builder.Services.AddSingleton<HostsModifer>();
        builder.Services.AddReverseProxy();
        builder.Services.AddHostedService<PortforwardBackground>();
        var app = builder.Build();
        app.MapReverseProxy();
        app.Run();
    }
}
