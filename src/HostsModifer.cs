using System.Security.Principal;

public class HostsModifer
{
    private readonly PortforwardConfig _config;
    public HostsModifer(PortforwardConfig config)
    {
        this._config = config;
    }
    public void ModifyHosts()
    {
        var hosts = ReadHosts();
        // Checked after reading, so that without rights the user can still be told exactly which
        // lines to add.
        if (!CheckAdmin())
        {
            if (_config.SvcPorts.Any(svc => !hosts.Contains(SvcToHosts(svc))))
            {
                Console.Error.WriteLine("部分服务未能自动添加到hosts文件，请以管理员身份运行程序,或手动添加一下hosts 配置");
                Console.Error.WriteLine("========================================");
                foreach (var svc in _config.SvcPorts.Where(svc => !hosts.Contains(SvcToHosts(svc))))
                {
                    Console.Error.WriteLine(this.SvcToHosts(svc));
                }
                Console.Error.WriteLine("========================================");
            }
            return;
        }
        // Append mode keeps existing entries; the writer is disposed when the method returns,
        // which flushes the new lines.
        using var w = HostsStreamWriter();
        foreach (var svc in _config.SvcPorts)
        {
            if (!hosts.Contains(SvcToHosts(svc)))
            {
                w.WriteLine(SvcToHosts(svc));
            }
        }
    }

    private string SvcToHosts(ForwardConfig forwardConfig)
    {
        return $"127.0.0.1 {forwardConfig.SvcName}";
    }

    private string[] ReadHosts()
    {
        return File.ReadAllLines(HostsFilePath());
    }
    private StreamWriter HostsStreamWriter()
    {
        return new StreamWriter(HostsFilePath(), true);
    }
    private static string HostsFilePath()
    {
        string path = "";
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            path = @"C:\Windows\System32\drivers\etc\hosts";
        }
        else if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            path = @"/etc/hosts";
        }

        // Platforms other than Windows and Unix leave the path empty.
        return path;
    }
    private bool CheckAdmin()
    {
        // Non-Windows platforms need root rights to write the hosts file.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            // On Unix this is true when the process runs as root.
            return Environment.IsPrivilegedProcess;
        }
        var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
