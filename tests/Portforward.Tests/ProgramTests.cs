/*
 * Starts the built program as a child process with a CSV of test services and a proxy port. It
 * then checks the program's captured output, the hosts file and real sockets: a forwarding line
 * per service, hosts entries, proxying by host name to local HTTP/2 backends, and shutdown on
 * SIGTERM. Other cases leave kubectl off PATH, run the program as user nobody, or call
 * HostsModifer directly. Eventually polls so startup delays don't fail a test, and Stop cleans up
 * even after a failed assertion.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;

// Runs the built program as a user does; the tests run as root and really write /etc/hosts, so they
// use service names of their own and take those lines out again.
public class ProgramTests
{
    private const string HostsPath = "/etc/hosts";

    [Fact]
    public async Task ForwardsEachServiceAndProxiesByHostUntilStopped()
    {
        // FreePort releases each port before returning it, so each one is only likely to be free
        // when the listener binds it later.
        int proxyPort = FreePort(), sourceA = FreePort(), sourceB = FreePort(), targetA = FreePort(), targetB = FreePort();
        // Each backend answers on its target port with its own name and the request path; await
        // using stops it when the test ends.
        await using var backendA = await StartBackend("pf-test-alpha", targetA);
        await using var backendB = await StartBackend("pf-test-beta", targetB);
        var csv = WriteCsv($"pf-test-alpha,{sourceA},{targetA},ns-a", $"pf-test-beta,{sourceB},{targetB},ns-b");
        var stubs = Path.Combine(RepoRoot(), "stubs");
        // The stubs directory goes ahead of the normal PATH, so commands found there are used
        // before system ones.
        var (program, stdout, _) = StartProgram(csv, proxyPort, stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        try
        {
            // Waits for a forwarding line per service that ends with its localhost source port;
            // the whole stdout is the failure message.
            Assert.True(await Eventually(() => Task.FromResult(
                Lines(stdout).Any(l => l.StartsWith("[Forward]pf-test-alpha ") && l.EndsWith($"===> localhost:{sourceA}")) &&
                Lines(stdout).Any(l => l.StartsWith("[Forward]pf-test-beta ") && l.EndsWith($"===> localhost:{sourceB}")))), stdout.ToString());
            var hosts = File.ReadAllLines(HostsPath);
            Assert.Contains("127.0.0.1 pf-test-alpha", hosts);
            Assert.Contains("127.0.0.1 pf-test-beta", hosts);

            using var client = new HttpClient();
            foreach (var name in new[] { "pf-test-alpha", "pf-test-beta" })
            {
                string? body = null;
                Assert.True(await Eventually(async () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, $"http://{name}:{proxyPort}/some/path")
                    {
                        Version = HttpVersion.Version20,
                        VersionPolicy = HttpVersionPolicy.RequestVersionExact
                    };
                    using var response = await client.SendAsync(request);
                    body = await response.Content.ReadAsStringAsync();
                    return response.IsSuccessStatusCode;
                }), body);
                // The echoed name and path prove the route chose the right cluster and passed the
                // path through unchanged.
                Assert.Equal($"{name} /some/path", body);
            }

            // SIGTERM rather than Kill lets the program run its own shutdown, which prints
            // "Stopping....".
            Process.Start("kill", $"-TERM {program.Id}").WaitForExit();
            Assert.True(program.WaitForExit(30000));
            // Output events can still arrive after exit, so this check is polled too.
            Assert.True(await Eventually(() => Task.FromResult(Lines(stdout).Contains("Stopping...."))));
            // Once forwarding has stopped, both source ports refuse connections.
            Assert.True(await Eventually(() => Task.FromResult(Refuses(sourceA) && Refuses(sourceB))));
        }
        finally
        {
            Stop(program);
        }
    }

    [Fact]
    public async Task WithoutKubectlSaysSoAndStillProxies()
    {
        int proxyPort = FreePort();
        var csv = WriteCsv($"pf-test-nokubectl,{FreePort()},{FreePort()},development");
        // PATH holds only the temp directory, where the test expects no kubectl to be found.
        var (program, _, stderr) = StartProgram(csv, proxyPort, Path.GetTempPath());
        try
        {
            Assert.True(await Eventually(() => Task.FromResult(Lines(stderr).Contains("kubectl not found"))), stderr.ToString());
            // A connection to the proxy port succeeding shows the proxy runs without kubectl.
            Assert.True(await Eventually(() => Task.FromResult(!Refuses(proxyPort))));
        }
        finally
        {
            Stop(program);
        }
    }

    [Fact]
    public async Task WithoutRootPrintsMissingHostsLinesAndStillForwards()
    {
        var csv = WriteCsv($"pf-test-nonroot,{FreePort()},{FreePort()},development");
        // Gives others read access so the program, running as nobody, can open a file written by
        // the test.
        File.SetUnixFileMode(csv, UnixFileMode.UserRead | UnixFileMode.OtherRead);
        var stubs = Path.Combine(RepoRoot(), "stubs");
        // runuser starts the program as nobody, which cannot write /etc/hosts.
        var (program, stdout, stderr) = StartProgram(csv, FreePort(), stubs + ":" + Environment.GetEnvironmentVariable("PATH"), "nobody");
        try
        {
            // The missing hosts line is expected on stderr instead of in the file.
            Assert.True(await Eventually(() => Task.FromResult(
                Lines(stdout).Any(l => l.StartsWith("[Forward]pf-test-nonroot ")) && Lines(stderr).Contains("127.0.0.1 pf-test-nonroot"))), stderr.ToString());
            Assert.DoesNotContain("127.0.0.1 pf-test-nonroot", File.ReadAllLines(HostsPath));
        }
        finally
        {
            Stop(program);
        }
    }

    [Fact]
    public void ModifyHostsAddsOnlyMissingLinesAndKeepsTheRest()
    {
        var before = File.ReadAllLines(HostsPath);
        var hostsModifer = new HostsModifer(new PortforwardConfig(WriteCsv("pf-test-hosts,9301,9401,development")));
        try
        {
            // A second call must find the line present and add nothing, which Assert.Single
            // checks.
            hostsModifer.ModifyHosts();
            hostsModifer.ModifyHosts();
            var after = File.ReadAllLines(HostsPath);
            // Existing lines keep their place and order; new ones are only appended.
            Assert.Equal(before, after.Take(before.Length));
            Assert.Single(after, l => l == "127.0.0.1 pf-test-hosts");
        }
        finally
        {
            RemoveTestHosts();
        }
    }

    private static (Process, StringBuilder, StringBuilder) StartProgram(string csv, int port, string path, string? user = null)
    {
        var dll = typeof(PortforwardConfig).Assembly.Location;
        // Runs the assembly that holds PortforwardConfig, preferring the host path in
        // DOTNET_HOST_PATH and otherwise "dotnet".
        string[] command = [Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", dll, "--csv", csv, "--port", port.ToString()];
        if (user != null)
        {
            // runuser wraps the same command so it runs as the given user.
            command = ["runuser", "-u", user, "--", .. command];
        }
        var info = new ProcessStartInfo(command[0], command[1..])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetTempPath()
        };
        info.Environment["PATH"] = path;
        var program = Process.Start(info)!;
        StringBuilder stdout = new(), stderr = new();
        // Output events arrive on other threads, so each builder is locked here and in Lines; a
        // null Data at end of stream adds an empty line.
        program.OutputDataReceived += (_, e) => { lock (stdout) stdout.AppendLine(e.Data); };
        program.ErrorDataReceived += (_, e) => { lock (stderr) stderr.AppendLine(e.Data); };
        program.BeginOutputReadLine();
        program.BeginErrorReadLine();
        return (program, stdout, stderr);
    }

    private static void Stop(Process program)
    {
        if (!program.HasExited)
        {
            // Kill(true) ends the whole process tree, including the program under runuser.
            program.Kill(true);
        }
        RemoveTestHosts();
    }

    private static void RemoveTestHosts()
    {
        // Drops every line with the test prefix, so entries from earlier crashed runs go too.
        File.WriteAllLines(HostsPath, File.ReadAllLines(HostsPath).Where(l => !l.StartsWith("127.0.0.1 pf-test-")));
    }

    private static async Task<WebApplication> StartBackend(string name, int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port, l => l.Protocols = HttpProtocols.Http2));
        var app = builder.Build();
        app.Run(c => c.Response.WriteAsync($"{name} {c.Request.Path}"));
        await app.StartAsync();
        return app;
    }

    private static string WriteCsv(params string[] rows)
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, rows.Prepend("SvcName,SourcePort,TargetPort,Namespace"));
        return path;
    }

    private static string[] Lines(StringBuilder output)
    {
        // TrimEntries strips the trailing carriage return and spaces, so exact line comparisons
        // work.
        lock (output) return output.ToString().Split('\n', StringSplitOptions.TrimEntries);
    }

    private static async Task<bool> Eventually(Func<Task<bool>> check)
    {
        // Checks every 200 ms for up to 30 seconds; the delay in the loop step runs after each
        // failed check.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            try
            {
                // HttpRequestException counts as "not yet", since the proxy or route may still be
                // starting; other exceptions fail the test.
                if (await check()) return true;
            }
            catch (HttpRequestException)
            {
            }
        }
        return false;
    }

    private static bool Refuses(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return false;
        }
        catch (SocketException)
        {
            return true;
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose an unused loopback port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string RepoRoot()
    {
        // Walks up from the test output directory to the first folder that contains stubs.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
        {
            dir = dir.Parent!;
        }
        return dir.FullName;
    }
}
