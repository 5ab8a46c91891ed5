/*
 * Loads the service list from a CSV file and exposes it to YARP as proxy configuration. Each
 * service becomes a route matching any path whose Host equals its name, and a cluster sending
 * HTTP/2 to localhost at the service's forwarded port. The same list also drives the hosts file
 * and the port-forward processes. Routes and clusters are rebuilt on every property read. The
 * change token's source is never cancelled, so the configuration stays fixed after loading.
 */
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Extensions.Primitives;
using Yarp.ReverseProxy.Configuration;
using Yarp.ReverseProxy.Forwarder;

public class PortforwardConfig : IProxyConfig
{
    public IReadOnlyList<ForwardConfig> SvcPorts => _svcPorts.AsReadOnly();
    private List<ForwardConfig> _svcPorts = new List<ForwardConfig>();
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();

    public IReadOnlyList<RouteConfig> Routes => GetRouteConfigs();

    public IReadOnlyList<ClusterConfig> Clusters => GetClusterConfigs();

    public IChangeToken ChangeToken { get; set; }

    public PortforwardConfig(string csvPath)
    {
        if (string.IsNullOrWhiteSpace(csvPath) || !File.Exists(csvPath))
        {
            throw new FileNotFoundException(csvPath);
        }
        using var reader = new StreamReader(csvPath);
        // Header validation and missing-field errors are switched off, so a CSV missing a column
        // does not throw. The final false closes the reader with the CsvReader.
        using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { HeaderValidated = null, MissingFieldFound = null }, false);
        _svcPorts = csv.GetRecords<ForwardConfig>().ToList();
        ChangeToken = new CancellationChangeToken(_cts.Token);
    }

    private IReadOnlyList<RouteConfig> GetRouteConfigs()
    {
        // RouteId and ClusterId share the service name, linking each route to its cluster; for
        // example, Host "orders" reaches cluster "orders".
        return _svcPorts.Select(s => new RouteConfig()
        {
            RouteId = s.SvcName!,
            ClusterId = s.SvcName!,
            Match = new RouteMatch { Path = "{**catch-all}", Hosts = new List<string>() { s.SvcName ?? "" }.AsReadOnly() },
        }).ToList().AsReadOnly();
    }
    private IReadOnlyList<ClusterConfig> GetClusterConfigs()
    {
        return _svcPorts.Select(s => new ClusterConfig()
        {
            ClusterId = s.SvcName!,
            HttpRequest = new ForwarderRequestConfig() { Version = System.Net.HttpVersion.Version20, VersionPolicy = System.Net.Http.HttpVersionPolicy.RequestVersionExact },
            Destinations = new Dictionary<string, DestinationConfig>() { { "defalut", new DestinationConfig() { Address = $"http://localhost:{s.SourcePort}" } } }.AsReadOnly()
        }).ToList().AsReadOnly();
    }
}
