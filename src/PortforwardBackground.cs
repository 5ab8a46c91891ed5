/*
 * Hosted service that first checks that kubectl can be launched and exits with status 0. It then
 * updates the hosts file and starts one kubectl port-forward process per configured service. Each
 * started process is kept so StopAsync can kill it on shutdown. If the kubectl check fails,
 * nothing is forwarded, but the host keeps running. A service whose process fails to start is
 * reported and skipped.
 */
using System.Diagnostics;
public class PortforwardBackground : IHostedService
{
    PortforwardConfig _config;
    private readonly HostsModifer hostsModifer;
    /// <summary>
    /// StartAsync adds only non-null processes, so the null check in StopAsync is defensive.
    /// </summary>
    List<Process?> _processes = new List<Process?>();
    public PortforwardBackground(PortforwardConfig config, HostsModifer hostsModifer)
    {
        _config = config;
        this.hostsModifer = hostsModifer;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!CheckKubectl())
        {
            Console.Error.WriteLine("kubectl not found");
            return Task.CompletedTask;
        }
        // Reached only once kubectl is confirmed to run.
        hostsModifer.ModifyHosts();

        foreach (var svcport in _config.SvcPorts)
        {
            var p = KubectlPortward(svcport.SvcName, svcport.SourcePort, svcport.Namespace, svcport.TargetPort);
            if (p != null)
            {
                _processes.Add(p);
                // The -25 alignment pads the name to a 25-character column so the arrows line up.
                Console.WriteLine($"[Forward]{svcport.SvcName,-25} ===> localhost:{svcport.SourcePort}");
            }
            else
            {
                Console.WriteLine($"[Failed Forward]{svcport.SvcName,-25}");
            }
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Console.WriteLine("Stopping....");
        foreach (var item in _processes)
        {
            item?.Kill();
        }
        return Task.CompletedTask;
    }

    private Process? KubectlPortward(string? svc, int port, string? ns = "development", int targetPort = 8080)
    {
        var info = new ProcessStartInfo("kubectl");
        info.ArgumentList.Add("port-forward");
        info.ArgumentList.Add("-n");
        info.ArgumentList.Add(ns!);
        info.ArgumentList.Add("svc/" + svc);
        // Local:remote order; for example, SourcePort 5001 and TargetPort 8080 give "5001:8080",
        // sending localhost:5001 to service port 8080. Output is not redirected, so kubectl writes
        // to this console.
        info.ArgumentList.Add($"{port}:{targetPort}");

        return Process.Start(info);
    }

    private bool CheckKubectl()
    {
        var info = new ProcessStartInfo("kubectl");
        info.ArgumentList.Add("version");
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        Process? p;
        try
        {
            // Win32Exception here means kubectl could not be launched, typically because it is
            // not on the path.
            p = Process.Start(info);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
        p!.WaitForExit();
        // Any non-zero exit from "kubectl version" is treated as kubectl being unavailable.
        return p.ExitCode == 0;
    }
}
