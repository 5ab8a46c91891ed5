/*
 * Checks how PortforwardConfig reads a services CSV: when only name and source port are given,
 * every service gets target port 8080 and namespace "development". Each name becomes a cluster
 * with one destination on its localhost source port, sent as exact HTTP/2, plus a route matching
 * that host name. A missing file throws.
 */
using System.Net;

public class PortforwardConfigTests
{
    [Fact]
    public void MissingColumnsTakeDefaultsAndEachHostGoesToItsSourcePort()
    {
        // GetTempFileName creates an empty file, so the header written next is its first line.
        var csv = Path.GetTempFileName();
        File.WriteAllLines(csv, ["SvcName,SourcePort", "alpha,9001", "beta,9002"]);

        var config = new PortforwardConfig(csv);

        Assert.All(config.SvcPorts, s => Assert.Equal((8080, "development"), (s.TargetPort, s.Namespace)));
        var cluster = Assert.Single(config.Clusters, c => c.ClusterId == "beta");
        Assert.Equal("http://localhost:9002", Assert.Single(cluster.Destinations!).Value.Address);
        Assert.Equal(HttpVersion.Version20, cluster.HttpRequest!.Version);
        Assert.Equal(HttpVersionPolicy.RequestVersionExact, cluster.HttpRequest.VersionPolicy);
        var route = Assert.Single(config.Routes, r => r.Match.Hosts!.SequenceEqual(["beta"]));
        Assert.Equal("beta", route.ClusterId);
    }

    [Fact]
    public void MissingFileThrows()
    {
        Assert.Throws<FileNotFoundException>(() => new PortforwardConfig("/nonexistent/data.csv"));
    }
}
